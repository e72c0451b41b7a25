// Stand-in for the platform's service container: services by type, each made once on first use.
namespace FendaVia.Em2s;

public sealed class ServiceRegistry : IServiceProvider
{
    private readonly Dictionary<Type, Func<IServiceProvider, object>> factories = new Dictionary<Type, Func<IServiceProvider, object>>();
    private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

    /// <summary>Registers the factory of a service type; a later registration replaces the earlier.</summary>
    public void Register(Type serviceType, Func<IServiceProvider, object> factory)
    {
        factories[serviceType] = factory;
        instances.Remove(serviceType);
    }

    /// <summary>The service's instance (the factory runs on the first request only), or null when not registered.</summary>
    public object GetService(Type serviceType)
    {
        if (!instances.TryGetValue(serviceType, out var instance) && factories.TryGetValue(serviceType, out var factory))
        {
            instance = factory(this);
            instances[serviceType] = instance;
        }

        return instance;
    }
}
