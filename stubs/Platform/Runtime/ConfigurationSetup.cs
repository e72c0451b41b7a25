// Stand-in for the platform's configuration-side module setup.
namespace FendaVia.Em2s.Configuration;

/// <summary>
/// Handed to InfluxModule.Setup(ConfigurationApplicationModuleSetup); a registered service is created anew, with
/// its parameterless constructor (public or not), each time it is resolved.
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
