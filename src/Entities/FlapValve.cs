using FendaVia.Em2s;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
    /// <summary>
    /// ICM flap valve.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/influx/icm/1.0.0")]
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.FlapValve))]
    public class FlapValve : ICMLink
    {
    }
}
