// Stand-in for the platform configurator's registration options.
namespace Lordetro.Em2s.Application.Configurator;

using System.Reflection;
using FendaVia.Em2s;
using FendaVia.Em2s.Runtime;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;

/// <summary>
/// What modules register with the configurator: the object types it edits and the builders of its forms and tree.
/// Each list keeps registration order and holds a type once.
/// </summary>
public class ConfiguratorOptions
{
    private readonly List<Type> objectTypes = new List<Type>();
    private readonly List<Type> formMetadataBuilders = new List<Type>();
    private readonly List<Type> treeBuilders = new List<Type>();

    public IReadOnlyList<Type> ObjectTypes => objectTypes;

    public IReadOnlyList<Type> FormMetadataBuilders => formMetadataBuilders;

    public IReadOnlyList<Type> TreeBuilders => treeBuilders;

    /// <summary>
    /// Registers the assembly's concrete entity types: non-abstract, non-generic classes deriving from EntityBase.
    /// </summary>
    public void RegisterObjectEntitiesFromAssembly(Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract && !t.ContainsGenericParameters && typeof(EntityBase).IsAssignableFrom(t)))
        {
            AddOnce(objectTypes, type);
        }
    }

    public void RegisterObject<T>()
    {
        AddOnce(objectTypes, typeof(T));
    }

    public void RegisterConfiguratorFormMetadataBuilder<T>() where T : IFormMetadataBuilder
    {
        AddOnce(formMetadataBuilders, typeof(T));
    }

    public void RegisterConfiguratorTreeBuilder<T>() where T : IConfigurationTreeServiceBuilder
    {
        AddOnce(treeBuilders, typeof(T));
    }

    private static void AddOnce(List<Type> list, Type type)
    {
        if (!list.Contains(type))
        {
            list.Add(type);
        }
    }
}

public static class ConfiguratorFeatureExtensions
{
    public static void Configurator(this RuntimeFeatures features, Action<ConfiguratorOptions> configure)
    {
        configure(features.ConfiguratorOptions);
    }
}
