// Stand-in for the platform's module base classes: the lifecycle hooks a module overrides.
namespace FendaVia.Influx.Module;

using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.Execution;
using FendaVia.Em2s.Runtime;
using Lordetro.Em2s.Application.BuildingBlocks.Modularity;

/// <summary>
/// A platform module. PlatformRuntime calls the hooks in the order Initialize, Setup(configuration),
/// Setup(execution), OnInitialize, Starting, Started; each does nothing here.
/// </summary>
public abstract class InfluxModule
{
    public virtual void Initialize(EntityApplicationModuleInitializationContext context)
    {
    }

    public virtual void Setup(ConfigurationApplicationModuleSetup setup)
    {
    }

    public virtual void Setup(ExecutionApplicationModuleSetup setup)
    {
    }

    protected virtual void OnInitialize(RuntimeInitializationContext context)
    {
    }

    public virtual void Starting(IExecutionApplicationModuleStartingContext context)
    {
    }

    public virtual void Started(IExecutionApplicationModuleStartedContext context)
    {
    }

    internal void RunOnInitialize(RuntimeInitializationContext context)
    {
        OnInitialize(context);
    }
}

/// <summary>
/// The platform's core module, which other modules declare as a dependency.
/// </summary>
public class InfluxCoreModule : InfluxModule
{
}
