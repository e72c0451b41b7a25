/*
 * Reads the ICM section of the application configuration and keeps its Url in static state.
 */
using Microsoft.Extensions.Configuration;

namespace FendaVia.Influx.ICM;
internal static class ICMEnvironment
{
    public static string Url { get; private set; }
    public static void InitializeEnvironment(IConfiguration configuration)
    {
        var settings = configuration.GetSection("ICM").Get<ICMSettings>();
        Url = settings.Url;
    }
}
