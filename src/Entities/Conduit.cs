using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
    /// <summary>
    /// ICM conduit.
    /// </summary>
    [DataContract(Name = "ICMConduit", Namespace = "http://schemas.example/influx/icm/1.0.0")]
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.Conduit))]
    public class Conduit : ICMLink
    {
        /// <summary>
        /// Gets or sets the conduit height.
        /// </summary>
        /// <value>The conduit height.</value>
        [DataMember]
        [ConfigurationPersistable]
        public double Height { get; set; }

        /// <summary>
        /// Gets or sets the upstream invert levels.
        /// </summary>
        /// <value>The upstream invert level.</value>
        [DataMember]
        [ConfigurationPersistable]
        public double UpStreamInvertLevel { get; set; }

        /// <summary>
        /// Gets or sets the downstream invert level.
        /// </summary>
        /// <value>The downstream invert level.</value>
        [DataMember]
        [ConfigurationPersistable]
        public double DownStreamInvertLevel { get; set; }
    }
}
