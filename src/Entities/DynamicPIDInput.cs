/*
 * Abstract scalar input driven by a PID controller on a network entity. It carries the PID
 * settings and optional lower and upper limits. Each subclass supplies the entity it regulates.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
    [DataContract(Name = "DynamicPIDInput", Namespace = "http://schemas.fendavia.example/influx/icm/1.0.0")]
    [LocalizableDisplayName(typeof(ICMResources), "PIDRule")]
    public abstract class DynamicPIDInput : ICMScalarInput
    {
        protected DynamicPIDInput()
        {
            // Every instance starts with an ICMPID holding its default gains, which satisfies the
            // Required attribute on PID.
            PID = new ICMPID();
        }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), "PID")]
        [Required]
        public ICMPID PID { get; set; }

        /// <summary>
        /// Null means no lower limit is set. Max works the same way for the upper limit.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), "Min")]
        public double? Min { get; set; }

        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), "Max")]
        public double? Max { get; set; }

        /// <summary>
        /// Returns the node or link that a concrete subclass holds through its own reference.
        /// </summary>
        public abstract IICMEntity Entity { get; }
    }
}
