/*
 * PID input that regulates on a link. It stores the link as a serialized entity reference and
 * returns it as the Entity used by DynamicPIDInput.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
    [DataContract(Namespace = "http://schemas.fendavia.example/influx/icm/1.0.0")]
    [LocalizableDisplayName(typeof(ICMResources), "FlowRegulationInput")]
    public class DynamicRuleInputFlow : DynamicPIDInput
    {
        public DynamicRuleInputFlow()
        {
            // Link reads and writes Instance on this reference, so the reference must exist before
            // any access.
            LinkReference = new EntityReference<ICMLink>();
        }

        [DataMember(Name = "Link")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), "ICMLink")]
        private EntityReference<ICMLink> LinkReference { get; set; }

        public ICMLink Link
        { get { return LinkReference.Instance; } set { LinkReference.Instance = value; } }

        /// <summary>
        /// Returns the same object as Link. This is null whenever the reference has no instance.
        /// </summary>
        public override IICMEntity Entity
        {
            get { return Link; }
        }
    }
}
