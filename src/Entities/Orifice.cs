using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
    /// <summary>
    /// ICM orifice.
    /// </summary>
    [DataContract(Name = "ICMOrifice", Namespace = "http://schemas.example/influx/icm/1.0.0")]
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.Orifice))]
    public class Orifice : ICMLink
    {
        /// <summary>
        /// Gets or sets the diameter.
        /// </summary>
        /// <value>The diameter.</value>
        [DataMember]
        [ConfigurationPersistable]
        public double Diameter { get; set; }

        /// <summary>
        /// Gets or sets the invert level.
        /// </summary>
        /// <value>The invert level.</value>
        [DataMember]
        [ConfigurationPersistable]
        public double InvertLevel { get; set; }
    }
}
