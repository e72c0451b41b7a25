using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
    /// <summary>
    /// ICM pump.
    /// </summary>
    [DataContract(Name = "ICMPump", Namespace = "http://schemas.example/influx/icm/1.0.0")]
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.Pump))]
    public class Pump : ICMControlableLink
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Pump"/> class.
        /// </summary>
        public Pump()
        {
            // The reference is created eagerly so that PumpStateTimeSeries never dereferences
            // null, even before the first save.
            PumpStateTimeSeriesReference = new ScalarTimeSeriesReference(true);
            // Pump state is not recorded by default, so a new pump does not add to RequireResult
            // unless this flag is turned on.
            SavePumpStateResults = false;
        }

        /// <summary>
        /// Gets or sets a value indicating whether save pump state results or not.
        /// </summary>
        /// <value><c>true</c> if save pump state results; otherwise, <c>false</c>.</value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(SavePumpStateResults))]
        public bool SavePumpStateResults { get; set; }
        /// <inheritdoc/>
        public override bool RequireSpecificResult => SavePumpStateResults;

        /// <summary>
        /// Gets or sets the time series reference.
        /// </summary>
        /// <value>The time series reference.</value>
        [DataMember(Name = "PumpStateTimeSeries")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(PumpStateTimeSeries))]
        [StandardInfluxQuantity(StandardQuantities.PumpState)]
        private ScalarTimeSeriesReference PumpStateTimeSeriesReference { get; set; }

        /// <summary>
        /// Gets the pump state time series if any.
        /// </summary>
        /// <value>The pump state time series.</value>
        public ScalarTimeSeries PumpStateTimeSeries
        {
            // This may return null until SavePumpStateResults is set and the pump is saved.
            get => PumpStateTimeSeriesReference.Instance;
            set => PumpStateTimeSeriesReference.Instance = value;
        }

        /// <inheritdoc/>
        protected override void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
        {
            // The base save runs first, so the ICMLink series and defaults are handled before the
            // pump-specific series.
            base.OnSaveInfluxEntity(context);
            // This follows the same rule as the link series: the pump state series is created when
            // the flag is true and deleted when it is false.
            PumpStateTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(ICMResources.PumpStateTimeSeries, SavePumpStateResults);
        }
    }
}
