using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities;

/// <summary>
/// Represents an ICM model.
/// </summary>
[DataContract(Namespace = "http://schemas.influx.example/influx/icm/1.0.0")]
[LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.ICMModel))]
public class ICMModel : NetworkModel, IScheduledTask, ITaskWithUserOptions, ISewerModel, IHydraulicModelNetworkElementResolver, IOfflineSimulationTask, IAssetSynchronizationEntity
{
    private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

    /// <summary>
    /// Initializes a new instance of the <see cref="ICMModel"/> class.
    /// </summary>
    public ICMModel()
    {
        ProjectionReference = new EntityReference<ProjectionSystem>();
        InfluxScheduler = new InfluxSchedulerConfiguration
        {
            Period = new PeriodSpan(5, PeriodSpanUnit.Minute)
        };
        InjectionNodesFlows = [];
        InjectionNodesLevels = [];
        CatchmentReference = new EntityReference<CatchmentCollection>();

        // Default values
        RunHistoryToKeep = TimeSpan.FromDays(2);
        Initialization = TimeSpan.FromHours(6);
        HindCastOffset = TimeSpan.FromMinutes(30);
        Forecast = TimeSpan.FromHours(3);
        TimeStep = TimeSpan.FromSeconds(10);
        InputTimeStep = TimeSpan.FromMinutes(5);
        ResultTimeStepMultiplier = 6;
        ForecastFilter = new ForecastFilter();
        ReportStep = TimeSpan.FromMinutes(5);
        Timeout = TimeSpan.FromMinutes(10);
    }

    /// <summary>
    /// Gets a value indicating whether the task requires input.
    /// </summary>
    public bool RequiresInput => true;

    /// <summary>
    /// Gets or sets the scheduler.
    /// </summary>
    /// <value>
    /// The scheduler.
    /// </value>
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.Scheduler))]
    [DataMember]
    [ConfigurationPersistable]
    [Required]
    public InfluxSchedulerConfiguration InfluxScheduler { get; set; }

    /// <summary>
    /// Gets or sets the initialization period.
    /// </summary>
    /// <value>
    /// The initialization period.
    /// </value>
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.Initialization))]
    [DataMember]
    [ConfigurationPersistable]
    [PositiveValue(allowZero: false)]
    public TimeSpan Initialization { get; set; }

    /// <summary>
    /// Gets or sets the hind cast offset.
    /// </summary>
    /// <remarks>
    /// The hind cast offset is the delta time between the scheduling of the run and the start of the hind cast period.
    /// It is typically used to manage the loading of data.
    /// </remarks>
    /// <value>
    /// The hind cast offset.
    /// </value>
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.HindCastOffset))]
    [DataMember]
    [ConfigurationPersistable]
    [Required]
    [PositiveValue(allowZero: true)]
    public TimeSpan HindCastOffset { get; set; }

    /// <summary>
    /// Gets or sets the forecast.
    /// </summary>
    /// <value>
    /// The forecast.
    /// </value>
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.Forecast))]
    [DataMember]
    [ConfigurationPersistable]
    [Required]
    [PositiveValue(allowZero: true)]
    public TimeSpan Forecast { get; set; }

    /// <summary>
    /// Gets or sets the model integration time step.
    /// </summary>
    /// <value>
    /// The model integration time step.
    /// </value>
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.TimeStep))]
    [DataMember]
    [ConfigurationPersistable]
    [PositiveValue(allowZero: false)]
    public TimeSpan TimeStep { get; set; }

    /// <summary>
    /// Gets or sets the the model input time step.
    /// </summary>
    /// <value>
    /// The the model input time step.
    /// </value>
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.InputTimeStep))]
    [DataMember]
    [ConfigurationPersistable]
    [PositiveValue(allowZero: false)]
    public TimeSpan InputTimeStep { get; set; }

    /// <summary>
    /// Gets or sets the the model result multiplier for time step.
    /// </summary>
    /// <value>
    /// The model result multiplier for time step.
    /// </value>
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.ResultTimeStepMulplier))]
    [DataMember]
    [ConfigurationPersistable]
    [PositiveValue(allowZero: false)]
    public int ResultTimeStepMultiplier { get; set; }

    /// <summary>
    /// Gets or sets the model group.
    /// </summary>
    /// <value>
    /// The model group.
    /// </value>
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.ModelGroup))]
    [DataMember]
    [ConfigurationPersistable]
    [Required]
    public string ModelGroup { get; set; }

    /// <summary>
    /// Gets or sets the model network.
    /// </summary>
    /// <value>
    /// The model network.
    /// </value>
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.ModelNetwork))]
    [DataMember]
    [ConfigurationPersistable]
    [Required]
    public string ModelNetwork { get; set; }

    /// <summary>
    /// Gets or sets the settings for wastewater.
    /// </summary>
    /// <value>
    /// The settings for wastewater.
    /// </value>
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.WasteWater))]
    [DataMember]
    [ConfigurationPersistable]
    public string WasteWater { get; set; }

    /// <summary>
    /// Gets or sets the duration of scenario and output files to keep.
    /// </summary>
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.RunHistoryToKeep))]
    [DataMember]
    [ConfigurationPersistable]
    [PositiveValue(allowZero: false)]
    public TimeSpan RunHistoryToKeep { get; set; }

    /// <summary>
    /// Gets the model file.
    /// </summary>
    /// <value>
    /// The model file.
    /// </value>
    [ConfigurationPersistable]
    public byte[] FileContent { get; set; }

    /// <summary>
    /// Gets the injection node flow ids.
    /// </summary>
    /// <value>
    /// The injection node flow ids.
    /// </value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.InjectionNodesFlows))]
    public Collection<ICMInjectionNode> InjectionNodesFlows { get; set; }

    /// <summary>
    /// Gets the injection node level ids.
    /// </summary>
    /// <value>
    /// The injection node level ids.
    /// </value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.InjectionNodesLevels))]
    public Collection<ICMInjectionNode> InjectionNodesLevels { get; set; }

    /// <summary>
    /// Gets or sets the projection.
    /// </summary>
    /// <value>
    /// The projection.
    /// </value>
    public ProjectionSystem Projection
    {
        get => ProjectionReference.Instance;
        set => ProjectionReference.Instance = value;
    }

    /// <summary>
    /// Gets or sets the catchment.
    /// </summary>
    /// <value>
    /// The catchment.
    /// </value>
    public CatchmentCollection Catchment
    {
        get => CatchmentReference.Instance;
        set => CatchmentReference.Instance = value;
    }

    /// <summary>
    /// Gets or sets a value indicating whether to use net rain or rain.
    /// </summary>
    /// <value>
    ///   <c>true</c> to use net rain; otherwise, rain.
    /// </value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.UseNetRain))]
    [PositiveValue(allowZero: false)]
    public bool UseNetRain { get; set; }

    /// <summary>
    /// The max limit of results used to control simulation memory footprint.
    /// </summary>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.ResultLimitNumber))]
    [PositiveValue(allowZero: false)]
    public int MaxLimitResult { get; set; }

    /// <summary>
    /// Gets or sets the forecast filter.
    /// </summary>
    /// <value>
    /// The forecast filter.
    /// </value>
    [DataMember]
    [ConfigurationPersistable]
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.ForecastFilter))]
    public ForecastFilter ForecastFilter { get; set; }

    /// <summary>
    /// Report result time series with a specific time step.
    /// </summary>
    public TimeSpan ReportStep { get; set; }

    /// <summary>
    /// The filter related to forecast has been applied.
    /// </summary>
    [ConfigurationPersistable]
    public bool FilterApplied { get; set; }

    /// <summary>
    /// Gets or sets the duration of the model's execution until it times out.
    /// </summary>
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.Timeout))]
    [DataMember]
    [ConfigurationPersistable]
    [PositiveValue(allowZero: false)]
    public TimeSpan Timeout { get; set; }

    /// <summary>
    /// Gets or sets the catchment.
    /// </summary>
    /// <value>
    /// The catchment.
    /// </value>
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.Catchment))]
    [DataMember(Name = nameof(Catchment))]
    [ConfigurationPersistable]
    private EntityReference<CatchmentCollection> CatchmentReference { get; set; }

    /// <summary>
    /// Gets or sets the projection.
    /// </summary>
    /// <value>
    /// The projection.
    /// </value>
    [LocalizableDisplayName(typeof(ICMResources), nameof(ICMResources.Projection))]
    [DataMember(Name = nameof(Projection))]
    [ConfigurationPersistable]
    [RequiredEntityReference]
    private EntityReference<ProjectionSystem> ProjectionReference { get; set; }

    /// <summary>
    /// Gets the model links.
    /// </summary>
    public override NetworkLink[] GetLinks(IEnumerable<IEntityBase> entities) => entities.OfType<ICMLink>()
        .Where(o => o.Parent != null && o.Parent.Id == Id)
        .ToArray();

    /// <summary>
    /// Gets the model nodes.
    /// </summary>
    public override NetworkNode[] GetNodes(IEnumerable<IEntityBase> entities) => entities.OfType<ICMNode>()
        .Where(o => o.Parent != null && o.Parent.Id == Id)
        .ToArray();

    /// <summary>
    /// Executes this task.
    /// </summary>
    /// <param name="context"></param>
    public void Execute(IInfluxTaskExecutionContext context)
    {
        var task = new ICMTask(this);

        task.Execute(context);
    }

    /// <summary>
    /// Executes this task in the context of an offline simulation.
    /// </summary>
    /// <param name="context">The offline simulation context.</param>
    public void ExecuteOffline(IOfflineSimulationExecutionContext context)
    {
        var task = new ICMTask(this);

        task.ExecuteOffline(context);
    }

    /// <summary>
    /// Converts to sewer items from network links.
    /// </summary>
    /// <param name="links">The links.</param>
    /// <param name="time">The time.</param>
    /// <param name="dataSampleConverter">The data sample converter.</param>
    /// <returns></returns>
    /// <exception cref="System.NotSupportedException">
    /// Exceptions thrown if link are not supported.
    /// </exception>
    [SuppressMessage("Design", "MA0018:Do not catch System.Exception when it can be a more specific exception type", Justification = "To keep")]
    public SewerSection[] ConvertToSewerItems(NetworkLink[] links, DateTime time, IFormattedDataSampleConverter dataSampleConverter)
    {
        var resultItems = new List<SewerSection>();
        SewerSection item;
        ICMNode previousDownstreamNode = null;
        // Running sum of conduit lengths seen so far; each gate produced later takes this value as
        // its distance along the profile, so a gate's position depends on the conduits that come
        // before it in the input order.
        double totalLength = 0;
        foreach (var icmLink in links.OfType<ICMLink>())
        {
            // Links must form one continuous chain: each link must start at the node where the
            // previous one ended. A link with no upstream node skips this check here, and
            // CheckLinkForSewerProfile then rejects it.
            if (icmLink.UpstreamNode != null && previousDownstreamNode != null && icmLink.UpstreamNode != previousDownstreamNode)
            {
                throw new NotSupportedException(ICMResources.InvalidSewerConfiguration.FormatInvariantCulture(icmLink.Name));
            }

            // Runs before any section is built, so the first invalid link throws and no partial
            // profile is returned.
            CheckLinkForSewerProfile(icmLink);

            var upstreamNode = icmLink.UpstreamNode as ICMNode;
            var downstreamNode = icmLink.DownstreamNode as ICMNode;

            // Updated before the type switch, so links of unsupported types still count as chain
            // members even though they add no section.
            previousDownstreamNode = downstreamNode;

            switch (icmLink)
            {
                case Conduit conduit:
                    var sewerConduit = BuildSewerConduit(time, dataSampleConverter, conduit, upstreamNode, downstreamNode);
                    // Only conduits add to the distance; gates have no length of their own and sit
                    // at the running total.
                    totalLength += sewerConduit.Length;
                    item = sewerConduit;
                    break;
                case Weir weir:
                    item = BuildSewerGateFromWeir(time, totalLength, weir);
                    break;
                case Sluice sluice:
                    item = BuildSewerGateFromSluice(time, totalLength, sluice);
                    break;
                case Orifice orifice:
                    item = BuildSewerGateFromOrifice(totalLength, orifice);
                    break;
                // Other link types add no section, yet they have already passed the chain and
                // profile checks above.
                default:
                    continue;
            }

            resultItems.Add(item);
        }

        // Sections come out in the same order as the input links, which the chain check requires
        // to run from upstream to downstream.
        return [.. resultItems];
    }

    /// <summary>
    /// Gets the user parameters of a task run.
    /// </summary>
    public TaskUserParameters GetUserRunDefaultOptions()
    {
        // round current date to period
        var timeOfForecast = DateTimeExtensions.RoundDate(DateTime.UtcNow, InfluxScheduler.Period.TimeSpan);

        // Defaults used when no earlier run is found: hindcast of Initialization (6 hours by
        // default, so 360 minutes) and the configured forecast length.
        var userParameters = new ICMRunUserParameters
        {
            TimeOfForecast = timeOfForecast,
            HindcastMinutes = (int)Initialization.TotalMinutes,
            ForecastMinutes = (int)Forecast.TotalMinutes,
            ColdStart = false
        };

        // Looks only at runs with a forecast time in the last ten days before this forecast,
        // ending one second before it, so a run at the same forecast time is not taken as the
        // previous one.
        var criteria = new ModelExecutionCriteria(this, timeOfForecast.AddDays(-10d), timeOfForecast.AddSeconds(-1d), true);
        var lastICMSuccessfulExecution = ServiceProvider.GetService<IModelExecutionRepository>().GetModelExecution<ICMModelExecution>(criteria).LastOrDefault();
        if (lastICMSuccessfulExecution != null)
        {
            // Calculate last forecast time in order to estimate the number of minutes to replay since last execution
            userParameters.HindcastMinutes = Convert.ToInt32(Math.Ceiling((userParameters.TimeOfForecast - lastICMSuccessfulExecution.ForecastTime).TotalMinutes));
        }
        else
        {
            // No previous run, first execution will use a cold start = consider that current flow and level values are null.
            userParameters.ColdStart = true;
        }

        // The suggested hindcast also becomes the minimum, so a user cannot shorten the replay
        // below the gap since the last run.
        userParameters.MinimalHindcastMinutes = userParameters.HindcastMinutes;

        return userParameters;
    }

    /// <summary>
    /// Validates the sewer configuration of the model.
    /// </summary>
    /// <param name="entities">The entities.</param>
    /// <param name="errors">The errors.</param>
    /// <exception cref="System.NotSupportedException">
    /// Exceptions thrown if link are not supported.
    /// </exception>
    public void ValidateSewerConfiguration(IEntityBase[] entities, ICollection<ObjectValidationError> errors)
    {
        // Every ICM link among the given entities is checked, not only this model's links, and the
        // first failure throws rather than being added to errors.
        foreach (var icmLink in entities.OfType<ICMLink>())
        {
            CheckLinkForSewerProfile(icmLink);
        }
    }

    /// <inheritdoc/>
    public string GetLinkUpstreamNodeId(string linkId, IEnumerable<IEntityBase> entities)
    {
        // Throws on a blank id before the lookup; GetLink throws in its turn if no link or more
        // than one link matches.
        ValidationHelper.IsNotNullOrWhiteSpace(linkId);
        return GetLink(linkId, entities).UpstreamNodeName;
    }

    /// <inheritdoc/>
    public string GetLinkDownstreamNodeId(string linkId, IEnumerable<IEntityBase> entities)
    {
        ValidationHelper.IsNotNullOrWhiteSpace(linkId);
        return GetLink(linkId, entities).DownstreamNodeName;
    }

    /// <summary>
    /// Gets collection of output of the entity.
    /// This collection corresponds to the time series which may be consumed by capacity assessment process.
    /// </summary>
    public override IReadOnlyList<ITimeSeriesBase> GetOutputTimeSeries(IExecutionEntityStore entityStore) => new List<ITimeSeriesBase>();

    /// <inheritdoc/>
    [ExcludeFromCodeCoverage]
    public async Task<AssetProviderSynchronizationResult> SynchronizeAsync(AssetConnectorContext context)
    {
        // According to the formats, a model can evolves and ID can be refreshed (because form old version format, some entity have not valid GUID)
        // So, import ovewrite all.
        var importContext = new ImportContext(ServiceProvider.GetService<IConfigurationApplication>());
        var service = ServiceProvider.GetService<IICMImportService>();
        // Update replaces the whole asset set from the file content, and the import context
        // records what was added, updated and deleted, which is then reported back below.
        service.Update(importContext, Id, context.AssetConnectorFileContent);

        var addedEntities = importContext.GetAddedEntities();
        var updatedEntities = importContext.GetUpdatedEntities();
        var deletedEntities = importContext.GetDeletedEntities();

        return AssetProviderSynchronizationResultBuilder.Create()
                     .WithAddedEntities(addedEntities)
                     .WithUpdatedEntities(updatedEntities)
                     .WithDeletedEntities(deletedEntities)
                     .Build();
    }

    /// <summary>
    /// Called on validation.
    /// Can be used to add custom validation rules or to categorize
    /// </summary>
    /// <param name="context">The validation context.</param>
    protected override void OnValidate(IObjectValidationContext context)
    {
        base.OnValidate(context);

        // A run history shorter than the initialization period is rejected, because the kept
        // history must at least cover one initialization window.
        if (RunHistoryToKeep < Initialization)
        {
            context.AddError(new ObjectValidationError(ObjectValidationErrorType.Error, ICMResources.RunHistoryLesserThanInitialization));
        }

        // Guards the input step separately, since a zero step would give no input intervals.
        if (InputTimeStep == TimeSpan.Zero)
        {
            context.AddError(new ObjectValidationError(ObjectValidationErrorType.Error, ICMResources.TimeStepForInputNotValide));
        }
    }

    /// <summary>
    /// Called on validation.
    /// Can be used to add custom validation rules or to categorize
    /// </summary>
    /// <param name="context">The validation context.</param>
    protected override void OnValidate(IConfigurationVersionObjectValidationContext context)
    {
        base.OnValidate(context);

        // Check if model identifier in hydraulic constraint configuration is valid

        var constraintsConfig = context.EntityStore.GetAll<EquipmentConstraints>().Where(e => e.ModelId == Id);  // Get constraint config for current ICM Model

        // The cast relies on GetLinks producing an ICMLink array, which holds because it filters
        // with OfType<ICMLink> before ToArray.
        var icmLinks = (GetLinks(context.EntityStore) as ICMLink[])!;  // Get links of ICM Model

        foreach (var currentModelElementConfig in constraintsConfig)  // For each constraint config
        {
            var invalidIdentifiers = new List<string>();

            // Identifier or mnemonic omitted in a mapping
            if (currentModelElementConfig.EquipmentConstraintHydraulicSingleElementRulesMapping.Any(m => string.IsNullOrEmpty(m.ModelEntityIdentifier) || string.IsNullOrEmpty(m.PlantEntityMnemonic)))
            {
                context.AddError(new ObjectValidationError(ObjectValidationErrorType.Error, ICMResources.IdentifierOrMnemonicOmitted));
            }

            // Set all identifiers of links to check check
            var identifiersToCheck = currentModelElementConfig.EquipmentConstraintHydraulicSingleElementRulesMapping.SelectNonNull(l => l.ModelEntityIdentifier).ToList();
            // Pump group identifiers are added without the null filter used for single element
            // rules, so a null entry here is reported as invalid.
            identifiersToCheck.AddRange(currentModelElementConfig.EquipmentConstraintPumpGroupControlRulesMapping.SelectMany(m => m.EquipmentConstraintPumpGroupElements.Select(o => o.ModelEntityIdentifier)));

            // Get invalid identifiers
            foreach (var identifier in identifiersToCheck)  // For each identifier to check
            {
                // Each identifier is matched against link UniqueIdentifier values; identifiers
                // that refer to nodes do not match here.
                if (!icmLinks.Any(l => l.UniqueIdentifier == identifier))  // If link not in ICM model links => Invalid identifier
                {
                    invalidIdentifiers.Add(identifier);
                }
            }

            // If at least one invalid identifier
            if (invalidIdentifiers.Count > 0)
            {
                // Each configuration reports only its own invalid identifiers.
                context.AddError(new ObjectValidationError(ObjectValidationErrorType.Error, string.Format(ICMResources.InvalidModelIdentifier, string.Join(", ", invalidIdentifiers))));
            }
        }
    }

    /// <summary>
    /// Called when the task is saved
    /// </summary>
    /// <param name="context">The context.</param>
    protected override void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
    {
        base.OnSaveInfluxEntity(context);

        // Bumping Model Version enables ICM Format Adaptation for old ICM Model configurations
        ModelVersion = DateTime.UtcNow.ToString(CultureInfo.CurrentCulture);
    }

    [SuppressMessage("Design", "MA0051:Method is too long", Justification = "Required")]
    private static void CheckLinkForSewerProfile(ICMLink link)
    {
        // Each check throws NotSupportedException naming the link. The order is fixed: upstream
        // depth, then downstream depth, then gate position, then the end nodes. Only the first
        // problem found is reported.
        if (!link.SaveUsDepthResults)
        {
            throw new NotSupportedException(ICMResources.UsDepthResultsNotSaved.FormatInvariantCulture(link.Name));
        }

        if (link.UsDepthTimeSeries == null)
        {
            throw new NotSupportedException(ICMResources.UsDepthTimeSeriesMissing.FormatInvariantCulture(link.Name));
        }

        if (!link.SaveDsDepthResults)
        {
            throw new NotSupportedException(ICMResources.DsDepthResultsNotSaved.FormatInvariantCulture(link.Name));
        }

        if (link.DsDepthTimeSeries == null)
        {
            throw new NotSupportedException(ICMResources.DsDepthTimeSeriesMissing.FormatInvariantCulture(link.Name));
        }

        // Gate position data is required only for weirs and sluices; other link types pass this
        // check.
        ValidateICMLink(link);

        var upstreamNode = link.UpstreamNode as ICMNode;
        if (upstreamNode == null)
        {
            throw new NotSupportedException(ICMResources.NoUpstreamNode.FormatInvariantCulture(link.Name));
        }

        var downstreamNode = link.DownstreamNode as ICMNode;
        if (downstreamNode == null)
        {
            throw new NotSupportedException(ICMResources.NoDownstreamNode.FormatInvariantCulture(link.Name));
        }
    }

    private static void ValidateICMLink(ICMLink link)
    {
        // Defaults of true let link types other than weir and sluice pass both checks.
        var saveGatePositionResults = true;
        var gatePositionTimeSeriesIsNotNull = true;
        switch (link)
        {
            case Weir weir:
                saveGatePositionResults = weir.SaveGatePositionResults;
                gatePositionTimeSeriesIsNotNull = weir.GatePositionTimeSeries != null;
                break;
            case Sluice sluice:
                saveGatePositionResults = sluice.SaveGatePositionResults;
                gatePositionTimeSeriesIsNotNull = sluice.GatePositionTimeSeries != null;
                break;
        }

        if (!saveGatePositionResults)
        {
            throw new NotSupportedException(ICMResources.GatePositionResultsNotSaved.FormatInvariantCulture(link.Name));
        }

        if (!gatePositionTimeSeriesIsNotNull)
        {
            throw new NotSupportedException(ICMResources.GatePositionTimeSeriesMissing.FormatInvariantCulture(link.Name));
        }
    }

    private static SewerGate BuildSewerGateFromOrifice(double totalLength, ICMLink link)
    {
        // Callers pass only orifices here, so the cast always succeeds.
        Orifice orifice = link as Orifice;
        return new SewerGate
        {
            Name = orifice.Name,
            Length = totalLength,
            Height = orifice.Diameter,
            Invert = orifice.InvertLevel
        };
    }

    private static SewerGate BuildSewerGateFromSluice(DateTime time, double totalLength, ICMLink link)
    {
        Sluice sluice = link as Sluice;
        var sewerGate = new SewerGate
        {
            Name = sluice.Name,
            Length = totalLength,
            InvertedInvert = false,
            Height = sluice.MaxOpening,
            Invert = sluice.InvertLevel
        };
        var sluicePosition = sluice.GatePositionTimeSeries.GetDataSample(time);
        // Position stays unset when the sample at this time is absent, invalid or missing.
        if (sluicePosition != null && sluicePosition.IsValidAndNotMissing())
        {
            sewerGate.Position = sluicePosition.Value;
        }

        return sewerGate;
    }

    private static SewerGate BuildSewerGateFromWeir(DateTime time, double totalLength, ICMLink link)
    {
        Weir weir = link as Weir;
        var sewerGate = new SewerGate
        {
            Name = weir.Name,
            Length = totalLength,
            InvertedInvert = true,
            Height = weir.MaxPosition - weir.MinPosition,
            Invert = weir.Crest,
        };
        var weirPosition = weir.GatePositionTimeSeries.GetDataSample(time);
        if (weirPosition != null && weirPosition.IsValidAndNotMissing())
        {
            sewerGate.Position = weirPosition.Value;
        }

        return sewerGate;
    }

    private static SewerConduit BuildSewerConduit(DateTime time, IFormattedDataSampleConverter dataSampleConverter, ICMLink link, ICMNode upstreamNode, ICMNode downstreamNode)
    {
        Conduit conduit = link as Conduit;
        var sewerConduit = new SewerConduit
        {
            Name = conduit.Name,
            Length = conduit.Length
        };

        // For example, a conduit with a height of 1200 mm gives 1.2, so the roof is 1.2 above each
        // invert level.
        var height = conduit.Height / 1000d; // Converted from mm to m

        sewerConduit.Length = conduit.Length;
        sewerConduit.DownstreamGround = downstreamNode.FloodLevel;
        sewerConduit.UpstreamGround = upstreamNode.FloodLevel;
        sewerConduit.DownstreamInvert = conduit.DownStreamInvertLevel;
        sewerConduit.UpstreamInvert = conduit.UpStreamInvertLevel;
        sewerConduit.UpstreamRoof = conduit.UpStreamInvertLevel + height;
        sewerConduit.DownstreamRoof = conduit.DownStreamInvertLevel + height;

        var downstreamDataSample = link.DsDepthTimeSeries.GetDataSample(time);
        var upstreamDataSample = link.UsDepthTimeSeries.GetDataSample(time);
        // Levels are set only when both ends have a non-missing sample; if either end lacks data,
        // both levels are left empty so the profile never shows one end alone.
        if (downstreamDataSample != null && upstreamDataSample != null && downstreamDataSample.IsNotMissing() && upstreamDataSample.IsNotMissing())
        {
            // Depths are converted to levels by adding each end's invert level. For example, a
            // depth of 0.4 over an invert of 12.0 gives a level of 12.4.
            downstreamDataSample = downstreamDataSample.DuplicateWithValue(downstreamDataSample.Value + conduit.DownStreamInvertLevel);
            upstreamDataSample = upstreamDataSample.DuplicateWithValue(upstreamDataSample.Value + conduit.UpStreamInvertLevel);
            var downstreamFormattedDataSample = dataSampleConverter.GetFormattedDataSample(link.DsDepthTimeSeries, downstreamDataSample);
            var upstreamFormattedDataSample = dataSampleConverter.GetFormattedDataSample(link.UsDepthTimeSeries, upstreamDataSample);
            sewerConduit.DownstreamLevel = new ClientInstantValue(downstreamFormattedDataSample);
            sewerConduit.UpstreamLevel = new ClientInstantValue(upstreamFormattedDataSample);
        }
        else
        {
            // An empty value keeps the sample's time when one exists, and otherwise falls back to
            // the requested time.
            sewerConduit.DownstreamLevel = ClientInstantValue.CreateEmptyWithTime(downstreamDataSample?.Time ?? time);
            sewerConduit.UpstreamLevel = ClientInstantValue.CreateEmptyWithTime(upstreamDataSample?.Time ?? time);
        }

        return sewerConduit;
    }

    private ICMLink GetLink(string linkId, IEnumerable<IEntityBase> entities)
    {
        // SingleOrDefault throws if two links share the same identifier; when no link matches, the
        // code below throws with the link id.
        var link = GetLinks(entities).SingleOrDefault(l => ((ICMLink)l).UniqueIdentifier == linkId);
        if (link == null)
        {
            throw new InvalidOperationException($"Invalid link id {linkId}.");
        }

        return link as ICMLink;
    }
}
