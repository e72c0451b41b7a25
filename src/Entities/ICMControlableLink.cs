using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
    /// <summary>
    /// Abstract icm link which can be controlable.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/influx/icm/1.0.0")]
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.ICMControlableLink))]
    public abstract class ICMControlableLink : ICMLink, IControlableNetworkElement
    {
        /// <summary>
        /// Gets or sets the initial value.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(InitialValue))]
        public double InitialValue { get; set; }

        /// <summary>
        /// Gets or sets the threshold value.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(ThresholdValue))]
        public double ThresholdValue { get; set; }

        /// <summary>
        /// Gets or sets the positive rate of change.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(RatesChangePositive))]
        public double RatesChangePositive { get; set; }

        /// <summary>
        /// Gets or sets the negative rate of change.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(RatesChangeNegative))]
        public double RatesChangeNegative { get; set; }
    }
}
