using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
    /// <summary>
    /// Abstract icm link which can be controlable.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/influx/icm/1.0.0")]
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.ICMDynamicControlableLink))]
    public abstract class ICMDynamicControlableLink : ICMControlableLink
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ICMDynamicControlableLink"/> class.
        /// </summary>
        public ICMDynamicControlableLink()
        {
            // UpstreamNode is normally not yet linked while the constructor runs, so this usually
            // leaves RegulationNodeId null; the save hook fills it in once the node is known.
            RegulationNodeId = UpstreamNode?.Name;
            // PID is marked Required, so every new instance starts with a default parameter set
            // rather than null.
            PID = new ICMPID();
        }

        /// <summary>
        /// Gets or sets the regulation node identifier.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [Required]
        [LocalizableDisplayName(typeof(ICMResources), nameof(RegulationNodeId))]
        public string RegulationNodeId { get; set; }


        /// <summary>
        /// Maximum actuator height
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(MaxHeight))]
        public double? MaxHeight { get; set; }

        /// <summary>
        /// Minimum actuator height
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(MinHeight))]
        public double? MinHeight { get; set; }

        /// <summary>
        /// Maximum actuator flow
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(MaxFlow))]
        public double? MaxFlow { get; set; }

        /// <summary>
        /// Minimum actuator flow 
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(MinFlow))]
        public double? MinFlow { get; set; }

        /// <summary>
        /// the flow rate control (PID parameters)
        /// Configurable only if the Sluice and hence the regulation upstream Node are user defined
        /// </summary>
        [DataMember(Name = "pID")]
        [ConfigurationPersistable]
        [Required]
        [LocalizableDisplayName(typeof(ICMResources), nameof(PID))]
        public ICMPID PID { get; set; }

        /// <inheritdoc/>
        protected override void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
        {
            // The base save runs first, so the ICMLink result series are created or deleted before
            // the regulation defaults are applied.
            base.OnSaveInfluxEntity(context);

            // An empty or null regulation node falls back to the upstream node's name at save
            // time; if there is still no upstream node, it stays null and the Required check on
            // RegulationNodeId applies.
            if (string.IsNullOrEmpty(RegulationNodeId))
            {
                RegulationNodeId = UpstreamNode?.Name;
            }

            // Deserialized data with no "pID" member can leave PID null, so a default set is
            // restored here to keep the Required property filled.
            if (PID == null)
            {
                PID = new ICMPID();
            }
        }
    }
}
