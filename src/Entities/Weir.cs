using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
    /// <summary>
    /// ICM weir.
    /// </summary>
    [DataContract(Name = "ICMWeir", Namespace = "http://schemas.example/influx/icm/1.0.0")]
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.Weir))]
    public class Weir : ICMDynamicControlableLink
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Weir"/> class.
        /// </summary>
        public Weir()
        {
            // The reference is created eagerly, so GatePositionTimeSeries can be read safely
            // before the first save and simply returns null.
            GatePositionTimeSeriesReference = new ScalarTimeSeriesReference(true);
            // Gate position is off by default; through RequireSpecificResult this flag is the
            // weir's only extra input to RequireResult.
            SaveGatePositionResults = false;
        }

        /// <summary>
        /// Gets or sets the max position.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(MaxPosition))]
        public double MaxPosition { get; set; }

        /// <summary>
        /// Gets or sets the min position.
        /// </summary>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(Weir.MinPosition))]
        public double MinPosition { get; set; }
        /// <summary>
        /// Gets or sets the crest position.
        /// </summary>
        /// <value>The crest position.</value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(Crest))]
        public double Crest { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether save gate position or not.
        /// </summary>
        /// <value><c>true</c> if save gate position results; otherwise, <c>false</c>.</value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(SaveGatePositionResults))]
        public bool SaveGatePositionResults { get; set; }
        /// <inheritdoc/>
        public override bool RequireSpecificResult => SaveGatePositionResults;

        /// <summary>
        /// Gets or sets the time series reference.
        /// </summary>
        /// <value>The time series reference.</value>
        [DataMember(Name = "GatePositionTimeSeries")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(GatePositionTimeSeries))]
        [StandardInfluxQuantity(StandardQuantities.Position)]
        private ScalarTimeSeriesReference GatePositionTimeSeriesReference { get; set; }

        /// <summary>
        /// Gets the gate position time series if any.
        /// </summary>
        /// <value>The gate position time series.</value>
        public ScalarTimeSeries GatePositionTimeSeries
        {
            // This may return null until SaveGatePositionResults is set and the weir is saved.
            get => GatePositionTimeSeriesReference.Instance;
            set => GatePositionTimeSeriesReference.Instance = value;
        }

        /// <inheritdoc/>
        protected override void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
        {
            // The base chain runs first, filling in the regulation node and PID and syncing the
            // link series, before the gate position series is handled.
            base.OnSaveInfluxEntity(context);
            // The gate position series is created when SaveGatePositionResults is true and deleted
            // when it is false, so a series assigned by hand does not survive a save with the flag
            // cleared.
            GatePositionTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(ICMResources.GatePositionTimeSeries, SaveGatePositionResults);
        }
    }
}
