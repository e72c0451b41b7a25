/*
 * Settings of a PID controller as stored with an input rule. These are the measurement interval,
 * the filter coefficient, and the proportional, integral and differential terms.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Entities;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
    [DataContract(Namespace = "http://schemas.fendavia.example/influx/icm/1.0.0")]
    [LocalizableDisplayName(typeof(ICMResources), "PID")]
    public class ICMPID
    {
        /// <summary>
        /// Default values for the constructor. Only the proportional term (-20) and the measurement
        /// interval (60) start non-zero.
        /// </summary>
        private const double DefaultDifferentialValue = 0;
        private const double DefaultFilterCoefficientValue = 0;
        private const double DefaultIntegralValue = 0;
        private const int DefaultMeasurementIntervalValue = 60;
        private const double DefaultProportionalValue = -20;

        /// <summary>
        /// Every field is set from the defaults above. A new ICMPID therefore starts with a
        /// proportional term of -20 and integral, differential and filter coefficient of 0.
        /// </summary>
        public ICMPID()
        {
            Differential = DefaultDifferentialValue;
            FilterCoefficient = DefaultFilterCoefficientValue;
            Integral = DefaultIntegralValue;
            MeasurementInterval = DefaultMeasurementIntervalValue;
            Proportional = DefaultProportionalValue;
        }

        /// <summary>
        /// Stored as a whole number, unlike the other settings, which are doubles.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), "MeasurementInterval")]
        public int MeasurementInterval { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), "FilterCoefficient")]
        public double FilterCoefficient { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), "Proportional")]
        public double Proportional { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), "Integral")]
        public double Integral { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), "Differential")]
        public double Differential { get; set; }
    }
}
