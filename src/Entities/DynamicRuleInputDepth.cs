/*
 * PID input that regulates at a node. It stores the node as a serialized entity reference and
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
    [LocalizableDisplayName(typeof(ICMResources), "DepthRegulationInput")]
    public class DynamicRuleInputDepth : DynamicPIDInput
    {
        public DynamicRuleInputDepth()
        {
            // Node reads and writes Instance on this reference, so the reference must exist before
            // any access.
            NodeReference = new EntityReference<ICMNode>();
        }

        [DataMember(Name = "Node")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), "ICMNode")]
        private EntityReference<ICMNode> NodeReference { get; set; }

        public ICMNode Node
        { get { return NodeReference.Instance; } set { NodeReference.Instance = value; } }

        /// <summary>
        /// Returns the same object as Node. This is null whenever the reference has no instance.
        /// </summary>
        public override IICMEntity Entity
        {
            get { return Node; }
        }
    }
}
