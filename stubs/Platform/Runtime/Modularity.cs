// Stand-in for the platform's module building blocks: dependencies, import-service and client-module registries.
namespace Lordetro.Em2s.Application.BuildingBlocks.Modularity;

/// <summary>
/// Declares a module that must be started before the module carrying the attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class ModuleDependencyAttribute : Attribute
{
    public ModuleDependencyAttribute(Type moduleType)
    {
        ModuleType = moduleType;
    }

    public Type ModuleType { get; }
}

/// <summary>
/// Handed to InfluxModule.Initialize.
/// </summary>
public class EntityApplicationModuleInitializationContext
{
    internal EntityApplicationModuleInitializationContext()
    {
    }
}

/// <summary>
/// Process-wide registry of import services by key; a later registration of a key replaces the earlier one.
/// </summary>
public static class EntityApplicationModuleInitializationContextExtension
{
    private static readonly Dictionary<string, Type> ImportServices = new Dictionary<string, Type>();

    public static void RegisterImportService<TImportService>(string key)
    {
        ImportServices[key] = typeof(TImportService);
    }

    /// <summary>
    /// The import service type registered under the key.
    /// </summary>
    public static Type GetImportServiceType(string key) => ImportServices[key];
}

/// <summary>
/// Process-wide registry of the module names the client side locates modules by.
/// </summary>
public static class ModuleRegistrationMediator
{
    private static readonly List<string> Names = new List<string>();

    public static void RegisterClientModuleName(string moduleName)
    {
        if (!Names.Contains(moduleName))
        {
            Names.Add(moduleName);
        }
    }

    public static IReadOnlyList<string> ClientModuleNames => Names;
}
