/*
 * Plugs the ICM module into the application lifecycle. Configuration setup registers the import
 * service, and execution setup registers the web API and the client module name. Initialization
 * registers entities and the configurator form and tree builders, then loads the ICM URL from
 * configuration. Once execution starts, the module adds a hierarchy group for ICM models and
 * extends the system hierarchy.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using FendaVia.Em2s;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx.ICM.Configuration;
using FendaVia.Influx.ICM.Entities;
using FendaVia.Influx.ICM.Execution;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Hierarchies;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Configuration;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;
using Lordetro.Em2s.Application.Configurator;
using FendaVia.Influx.Module;
using FendaVia.Influx.Model.Hydraulic;

namespace FendaVia.Influx.ICM;

[ExcludeFromCodeCoverage]
[ModuleDependency(typeof(InfluxCoreModule))]
public class ICMModule : InfluxModule
{
    /// <summary>
    /// Declared internal, so other types in this assembly can write to the same trace source.
    /// </summary>
    internal static readonly TraceSource ICMTraceSource = Consts.CreateTraceSource();

    public override void Initialize(EntityApplicationModuleInitializationContext context)
    {
        // Every override calls its base method first, before the module's own registrations.
        base.Initialize(context);
        EntityApplicationModuleInitializationContextExtension.RegisterImportService<ICMImportService>("ICM");
    }

    public override void Setup(ConfigurationApplicationModuleSetup setup)
    {
        base.Setup(setup);

        // The import service is exposed here through its interface, while execution setup
        // registers the web API instead.
        setup.RegisterService<IICMImportService, ICMImportService>();
    }

    public override void Setup(ExecutionApplicationModuleSetup setup)
    {
        base.Setup(setup);

        ModuleRegistrationMediator.RegisterClientModuleName("ICMModule");

        setup.RegisterEntityStoreService<IICMWebApi, ICMWebApi>();
    }

    protected override void OnInitialize(RuntimeInitializationContext context)
    {
        base.OnInitialize(context);

        context.Features.Configurator(options =>
        {
            // The assembly scan comes before the individual RegisterObject calls for the types
            // listed below.
            options.RegisterObjectEntitiesFromAssembly(GetType().Assembly);

            options.RegisterObject<ICMPID>();
            options.RegisterObject<ICMScalarInput>();
            options.RegisterObject<DynamicInputTimeSeries>();
            options.RegisterObject<DynamicRuleInputDepth>();
            options.RegisterObject<DynamicRuleInputFlow>();

            options.RegisterConfiguratorFormMetadataBuilder<ICMConfigurationFormBuilder>();
            options.RegisterConfiguratorTreeBuilder<ICMConfigurationTreeBuilder>();
        });

        // Until this line runs, ICMEnvironment.Url keeps its default value.
        ICMEnvironment.InitializeEnvironment(context.Configuration);
    }

    public override void Starting(IExecutionApplicationModuleStartingContext context)
    {
        base.Starting(context);

        context.GetService<IHierarchyGroupProvider>().RegisterGroup(LocalizableString.FromResource(typeof(ICMResources), nameof(ICMResources.ICMModel)), typeof(ICMModel));
    }

    public override void Started(IExecutionApplicationModuleStartedContext context)
    {
        base.Started(context);

        var service = context.GetService<IHierarchyService>();

        // The builder is given the context's entity store and is attached to the System standard
        // hierarchy.
        service.RegisterHierarchyExtender(StandardHierarchies.System, new HierarchyBuilder(context.EntityStore));
    }
}
