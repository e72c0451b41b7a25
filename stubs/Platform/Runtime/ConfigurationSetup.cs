// Stand-in for the platform's configuration-side module setup.
namespace FendaVia.Em2s.Configuration;

/// <summary>
/// Handed to InfluxModule.Setup(ConfigurationApplicationModuleSetup); a registered service goes into the store's
/// services and is created there, with its parameterless constructor (public or not), when first resolved.
/// </summary>
public class ConfigurationApplicationModuleSetup
{
    private readonly ServiceRegistry services;

    internal ConfigurationApplicationModuleSetup(ServiceRegistry services)
    {
        this.services = services;
    }

    public void RegisterService<TService, TImplementation>() where TImplementation : TService
    {
        services.Register(typeof(TService), _ => Activator.CreateInstance(typeof(TImplementation), nonPublic: true));
    }
}
