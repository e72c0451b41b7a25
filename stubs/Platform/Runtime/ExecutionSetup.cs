// Stand-in for the platform's execution-side module setup and the contexts of the Starting and Started hooks.
namespace FendaVia.Em2s.Execution;

/// <summary>
/// Handed to InfluxModule.Setup(ExecutionApplicationModuleSetup); an entity-store service goes into the store's
/// services and is created there, with its parameterless constructor (public or not), when first resolved.
/// </summary>
public class ExecutionApplicationModuleSetup
{
    private readonly ServiceRegistry services;

    internal ExecutionApplicationModuleSetup(ServiceRegistry services)
    {
        this.services = services;
    }

    public void RegisterEntityStoreService<TService, TImplementation>() where TImplementation : TService
    {
        services.Register(typeof(TService), _ => Activator.CreateInstance(typeof(TImplementation), nonPublic: true));
    }
}

public interface IExecutionApplicationModuleStartingContext
{
    T GetService<T>();
}

public interface IExecutionApplicationModuleStartedContext
{
    T GetService<T>();

    IEntityStore EntityStore { get; }
}
