// Stand-in for the platform's execution-side module setup and the contexts of the Starting and Started hooks.
namespace FendaVia.Em2s.Execution;

/// <summary>
/// Handed to InfluxModule.Setup(ExecutionApplicationModuleSetup); an entity-store service is created once per
/// store, with its parameterless constructor (public or not), when it is first resolved.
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
        var instance = new Lazy<object>(() => Activator.CreateInstance(typeof(TImplementation), nonPublic: true));
        services.Register(typeof(TService), _ => instance.Value);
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
