// Stand-in for the platform host: starts module instances and keeps what they register.
namespace FendaVia.Em2s.Runtime;

using System.Reflection;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.Module;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Configurator;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;
using Microsoft.Extensions.Configuration;

/// <summary>
/// The runtime's optional features, configured by modules in OnInitialize.
/// </summary>
public class RuntimeFeatures
{
    internal ConfiguratorOptions ConfiguratorOptions { get; } = new ConfiguratorOptions();
}

/// <summary>
/// Handed to InfluxModule.OnInitialize.
/// </summary>
public class RuntimeInitializationContext
{
    internal RuntimeInitializationContext(RuntimeFeatures features, IConfiguration configuration)
    {
        Features = features;
        Configuration = configuration;
    }

    public RuntimeFeatures Features { get; }

    public IConfiguration Configuration { get; }
}

/// <summary>
/// Starts modules the way a host does, over one entity store: every lifecycle phase runs for all modules (dependencies
/// first, a missing dependency created with its parameterless constructor) before the next phase begins. Services that
/// modules register go into Store.Services; the starting and started contexts give the runtime's own services. Once the modules have started, the registered form metadata and tree builders run against a
/// fresh FormMetadata and ConfigurationTree.
/// </summary>
public class PlatformRuntime
{
    private readonly RuntimeFeatures features = new RuntimeFeatures();
    private readonly List<InfluxModule> modules = new List<InfluxModule>();

    public PlatformRuntime(IConfiguration configuration, EntityStore store)
    {
        Configuration = configuration;
        Store = store;
    }

    public IConfiguration Configuration { get; }

    public EntityStore Store { get; }

    public ConfiguratorOptions Configurator => features.ConfiguratorOptions;

    public HierarchyGroupProvider HierarchyGroups { get; } = new HierarchyGroupProvider();

    public HierarchyService Hierarchies { get; } = new HierarchyService();

    public FormMetadataService FormMetadata { get; private set; }

    public ConfigurationTreeService ConfigurationTree { get; private set; }

    public IReadOnlyList<string> ClientModuleNames => ModuleRegistrationMediator.ClientModuleNames;

    /// <summary>
    /// A new instance of the import service registered under the key.
    /// </summary>
    public object GetImportService(string key)
    {
        return Activator.CreateInstance(EntityApplicationModuleInitializationContextExtension.GetImportServiceType(key), nonPublic: true);
    }

    public void Start(params InfluxModule[] startModules)
    {
        foreach (var module in startModules)
        {
            AddWithDependencies(module, startModules);
        }

        var initialization = new EntityApplicationModuleInitializationContext();
        var configurationSetup = new ConfigurationApplicationModuleSetup(Store.Services);
        var executionSetup = new ExecutionApplicationModuleSetup(Store.Services);
        var runtimeContext = new RuntimeInitializationContext(features, Configuration);
        var context = new ModuleContext(this);

        modules.ForEach(m => m.Initialize(initialization));
        modules.ForEach(m => m.Setup(configurationSetup));
        modules.ForEach(m => m.Setup(executionSetup));
        modules.ForEach(m => m.RunOnInitialize(runtimeContext));
        modules.ForEach(m => m.Starting(context));
        modules.ForEach(m => m.Started(context));

        FormMetadata = new FormMetadataService();
        foreach (var type in Configurator.FormMetadataBuilders)
        {
            ((IFormMetadataBuilder)Activator.CreateInstance(type, nonPublic: true)).Configure(FormMetadata);
        }

        ConfigurationTree = new ConfigurationTreeService();
        foreach (var type in Configurator.TreeBuilders)
        {
            ((IConfigurationTreeServiceBuilder)Activator.CreateInstance(type, nonPublic: true)).Configure(ConfigurationTree);
        }
    }

    /// <summary>
    /// The runtime's own services: the hierarchy group provider and the hierarchy service.
    /// </summary>
    private object GetService(Type serviceType) => serviceType == typeof(IHierarchyGroupProvider) ? HierarchyGroups : Hierarchies;

    private void AddWithDependencies(InfluxModule module, InfluxModule[] given)
    {
        var type = module.GetType();
        if (modules.Any(m => m.GetType() == type))
        {
            return;
        }

        foreach (var dependency in type.GetCustomAttributes<ModuleDependencyAttribute>())
        {
            var instance = given.FirstOrDefault(m => m.GetType() == dependency.ModuleType)
                ?? (InfluxModule)Activator.CreateInstance(dependency.ModuleType, nonPublic: true);
            AddWithDependencies(instance, given);
        }

        modules.Add(module);
    }

    private sealed class ModuleContext : IExecutionApplicationModuleStartingContext, IExecutionApplicationModuleStartedContext
    {
        private readonly PlatformRuntime runtime;

        public ModuleContext(PlatformRuntime runtime)
        {
            this.runtime = runtime;
        }

        public IEntityStore EntityStore => runtime.Store;

        public T GetService<T>()
        {
            return (T)runtime.GetService(typeof(T));
        }
    }
}
