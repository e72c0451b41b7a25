using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;

// ReSharper disable once CheckNamespace
namespace FendaVia.Influx.ICM.Entities
{
    /// <summary>
    /// Single ICM link.
    /// </summary>
    [DataContract(Namespace = "http://schemas.example/influx/icm/1.0.0")]
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.ICMLink))]
    public abstract class ICMLink : NetworkLink, IICMEntity
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ICMLink"/> class.
        /// </summary>
        public ICMLink()
        {
            // Every result reference is created eagerly, so the getters and setters below never
            // dereference null; only the embedded series behind each reference may be absent.
            DsDepthTimeSeriesReference = new ScalarTimeSeriesReference(true);
            UsDepthTimeSeriesReference = new ScalarTimeSeriesReference(true);
            DsFlowTimeSeriesReference = new ScalarTimeSeriesReference(true);
            UsFlowTimeSeriesReference = new ScalarTimeSeriesReference(true);
            DsVelocityTimeSeriesReference = new ScalarTimeSeriesReference(true);
            UsVelocityTimeSeriesReference = new ScalarTimeSeriesReference(true);
            VolumeTimeSeriesReference = new ScalarTimeSeriesReference(true);
            SurchargeStateTimeSeriesReference = new ScalarTimeSeriesReference(true);
        }

        /// <summary>
        /// Gets or sets the time series reference.
        /// </summary>
        /// <value>The time series reference.</value>
        [DataMember(Name = "DsFlowTimeSeries")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.DsFlowTimeSeries))]
        [StandardInfluxQuantity(StandardQuantities.Flow)]
        private ScalarTimeSeriesReference DsFlowTimeSeriesReference { get; set; }

        /// <summary>
        /// Gets the ds flow time series if any.
        /// </summary>
        /// <value>The ds flow time series.</value>
        public ScalarTimeSeries DsFlowTimeSeries
        {
            // The getter returns whatever the reference holds, which may be null until a save with
            // SaveDsFlowResults set creates the series.
            get => DsFlowTimeSeriesReference.Instance;
            // A series assigned here can still be removed at the next save if SaveDsFlowResults is
            // false, because the save hook follows the flag.
            set => DsFlowTimeSeriesReference.Instance = value;
        }

        /// <summary>
        /// Gets or sets the time series reference.
        /// </summary>
        /// <value>The time series reference.</value>
        [DataMember(Name = "UsFlowTimeSeries")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.UsFlowTimeSeries))]
        [StandardInfluxQuantity(StandardQuantities.Flow)]
        private ScalarTimeSeriesReference UsFlowTimeSeriesReference { get; set; }

        /// <summary>
        /// Gets the us flow time series if any.
        /// </summary>
        /// <value>The us flow time series.</value>
        public ScalarTimeSeries UsFlowTimeSeries
        {
            // The series may be null until SaveUsFlowResults is set and the entity is saved.
            get => UsFlowTimeSeriesReference.Instance;
            set => UsFlowTimeSeriesReference.Instance = value;
        }

        /// <summary>
        /// Gets or sets the time series reference.
        /// </summary>
        /// <value>The time series reference.</value>
        [DataMember(Name = "UsDepthTimeSeries")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.UsDepthTimeSeries))]
        [StandardInfluxQuantity(StandardQuantities.WaterLevel)]
        private ScalarTimeSeriesReference UsDepthTimeSeriesReference { get; set; }

        /// <summary>
        /// Gets the us depth time series if any.
        /// </summary>
        /// <value>The us depth time series.</value>
        public ScalarTimeSeries UsDepthTimeSeries
        {
            // The series may be null until SaveUsDepthResults is set and the entity is saved.
            get => UsDepthTimeSeriesReference.Instance;
            set => UsDepthTimeSeriesReference.Instance = value;
        }

        /// <summary>
        /// Gets or sets the time series reference.
        /// </summary>
        /// <value>The time series reference.</value>
        [DataMember(Name = "DsDepthTimeSeries")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.DsDepthTimeSeries))]
        [StandardInfluxQuantity(StandardQuantities.WaterLevel)]
        private ScalarTimeSeriesReference DsDepthTimeSeriesReference { get; set; }

        /// <summary>
        /// Gets the ds depth time series if any.
        /// </summary>
        /// <value>The ds depth time series.</value>
        public ScalarTimeSeries DsDepthTimeSeries
        {
            // The series may be null until SaveDsDepthResults is set and the entity is saved.
            get => DsDepthTimeSeriesReference.Instance;
            set => DsDepthTimeSeriesReference.Instance = value;
        }

        /// <summary>
        /// Gets or sets the time series reference.
        /// </summary>
        /// <value>The time series reference.</value>
        [DataMember(Name = "UsVelocityTimeSeries")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.UsVelocityTimeSeries))]
        [StandardInfluxQuantity(StandardQuantities.Velocity)]
        private ScalarTimeSeriesReference UsVelocityTimeSeriesReference { get; set; }

        /// <summary>
        /// Gets the us velocity time series if any.
        /// </summary>
        /// <value>The us velocity time series.</value>
        public ScalarTimeSeries UsVelocityTimeSeries
        {
            // The series may be null until SaveUsVelocityResults is set and the entity is saved.
            get => UsVelocityTimeSeriesReference.Instance;
            set => UsVelocityTimeSeriesReference.Instance = value;
        }

        /// <summary>
        /// Gets or sets the time series reference.
        /// </summary>
        /// <value>The time series reference.</value>
        [DataMember(Name = "DsVelocityTimeSeries")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.DsVelocityTimeSeries))]
        [StandardInfluxQuantity(StandardQuantities.Velocity)]
        private ScalarTimeSeriesReference DsVelocityTimeSeriesReference { get; set; }

        /// <summary>
        /// Gets the ds velocity time series if any.
        /// </summary>
        /// <value>The ds velocity time series.</value>
        public ScalarTimeSeries DsVelocityTimeSeries
        {
            // The series may be null until SaveDsVelocityResults is set and the entity is saved.
            get => DsVelocityTimeSeriesReference.Instance;
            set => DsVelocityTimeSeriesReference.Instance = value;
        }

        /// <summary>
        /// Gets or sets the time series reference.
        /// </summary>
        /// <value>The time series reference.</value>
        [DataMember(Name = "VolumeTimeSeries")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.LinkVolumeTimeSeries))]
        [StandardInfluxQuantity(StandardQuantities.Volume)]
        private ScalarTimeSeriesReference VolumeTimeSeriesReference { get; set; }

        /// <summary>
        /// Gets the volume time series if any.
        /// </summary>
        /// <value>The volume time series.</value>
        public ScalarTimeSeries VolumeTimeSeries
        {
            // The series may be null until SaveVolumeResults is set and the entity is saved.
            get => VolumeTimeSeriesReference.Instance;
            set => VolumeTimeSeriesReference.Instance = value;
        }

        /// <summary>
        /// Gets or sets the time series reference.
        /// </summary>
        /// <value>The time series reference.</value>
        [DataMember(Name = "SurchargeStateTimeSeries")]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.SurchargeStateTimeSeries))]
        private ScalarTimeSeriesReference SurchargeStateTimeSeriesReference { get; set; }

        /// <summary>
        /// Gets the surcharge state time series if any.
        /// </summary>
        /// <value>The surcharge state time series.</value>
        public ScalarTimeSeries SurchargeStateTimeSeries
        {
            // The series may be null until SaveSurchargeState is set and the entity is saved.
            get => SurchargeStateTimeSeriesReference.Instance;
            set => SurchargeStateTimeSeriesReference.Instance = value;
        }

        /// <summary>
        /// Gets or sets the unique identifier.
        /// </summary>
        /// <value>The unique identifier.</value>
        [ConfigurationPersistable]
        public string UniqueIdentifier { get; set; }

        /// <summary>
        /// Gets the type.
        /// </summary>
        /// <value>The type.</value>
        [ConfigurationPersistable]
        public TypeLink Type { get; internal set; }

        /// <summary>
        /// Gets the upstream node name.
        /// </summary>
        /// <value>The name of the upstream node.</value>
        [ConfigurationPersistable]
        public string UpstreamNodeName { get; set; }

        /// <summary>
        /// Gets the downstream node name.
        /// </summary>
        /// <value>The name of the downstream node.</value>
        [ConfigurationPersistable]
        public string DownstreamNodeName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether save us flow results.
        /// </summary>
        /// <value><c>true</c> if save us flow results; otherwise, <c>false</c>.</value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(SaveUsFlowResults))]
        public bool SaveUsFlowResults { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether save ds flow values or not.
        /// </summary>
        /// <value><c>true</c> if save ds flow results; otherwise, <c>false</c>.</value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(SaveDsFlowResults))]
        public bool SaveDsFlowResults { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether save results or not.
        /// </summary>
        /// <value><c>true</c> if save us depth results; otherwise, <c>false</c>.</value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(SaveUsDepthResults))]
        public bool SaveUsDepthResults { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether save results or not.
        /// </summary>
        /// <value><c>true</c> if save ds depth results; otherwise, <c>false</c>.</value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(SaveDsDepthResults))]
        public bool SaveDsDepthResults { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether save results or not.
        /// </summary>
        /// <value><c>true</c> if save ds velocity results; otherwise, <c>false</c>.</value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(SaveDsVelocityResults))]
        public bool SaveDsVelocityResults { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether save results or not.
        /// </summary>
        /// <value><c>true</c> if save us velocity results; otherwise, <c>false</c>.</value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(SaveUsVelocityResults))]
        public bool SaveUsVelocityResults { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether save results or not.
        /// </summary>
        /// <value><c>true</c> if save volume results; otherwise, <c>false</c>.</value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.SaveVolume))]
        public bool SaveVolumeResults { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether save results or not.
        /// </summary>
        /// <value><c>true</c> if save surcharge state results; otherwise, <c>false</c>.</value>
        [DataMember]
        [ConfigurationPersistable]
        [LocalizableDisplayName(typeof(ICMResources), nameof(SaveSurchargeState))]
        public bool SaveSurchargeState { get; set; }

        /// <inheritdoc/>
        public bool RequireResult => SaveDsDepthResults || SaveDsFlowResults || SaveUsDepthResults || SaveUsFlowResults
            || SaveUsVelocityResults || SaveDsVelocityResults || SaveSurchargeState || SaveVolumeResults || RequireSpecificResult;
        /// <inheritdoc/>
        public virtual bool RequireSpecificResult { get; }

        /// <inheritdoc/>
        protected override void OnValidate(System.Collections.Generic.ICollection<ObjectValidationError> errors)
        {
            // Only base validation runs; the link adds no rules of its own here.
            base.OnValidate(errors);
        }

        /// <inheritdoc/>
        protected override void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
        {
            // The base save runs before the series are synchronised, so any state it prepares is
            // in place first.
            base.OnSaveInfluxEntity(context);
            // Each Save flag decides whether its embedded series exists after the save. When the
            // flag is true, the series is created under the given resource name if absent; when
            // false, it is deleted. For example, clearing SaveDsDepthResults and saving drops
            // DsDepthTimeSeries, so DsDepthTimeSeries then returns null.
            DsDepthTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(ICMResources.DsDepthTimeSeries, SaveDsDepthResults);
            DsFlowTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(ICMResources.DsFlowTimeSeries, SaveDsFlowResults);
            UsDepthTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(ICMResources.UsDepthTimeSeries, SaveUsDepthResults);
            UsFlowTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(ICMResources.UsFlowTimeSeries, SaveUsFlowResults);
            DsVelocityTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(ICMResources.DsVelocityTimeSeries, SaveDsVelocityResults);
            UsVelocityTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(ICMResources.UsVelocityTimeSeries, SaveUsVelocityResults);
            // The volume series is created under the VolumeTimeSeries resource name, while its
            // display name uses LinkVolumeTimeSeries.
            VolumeTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(ICMResources.VolumeTimeSeries, SaveVolumeResults);
            // The surcharge series carries no StandardInfluxQuantity, unlike the other result
            // series.
            SurchargeStateTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(ICMResources.SurchargeStateTimeSeries, SaveSurchargeState);
        }
    }
}
