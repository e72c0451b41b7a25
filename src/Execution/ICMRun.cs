/*
 * Runs one hydraulic simulation through the IICMWebApi session service and returns its object
 * results. Execute opens a session through Initialize, which sends injection-node flows and
 * levels, catchment rainfall and real-time-control regulators in batches. Execute then starts the
 * run and, on a clean finish, reads each result selection in chunks sized from the model's result
 * limit. The session identifier returned by PrepareSession is the only state passed between these
 * steps. The session is cancelled on every exit path once it exists: by Initialize if sending
 * fails, otherwise by Execute's finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using FendaVia.ICM;
using FendaVia.ICM.Execution;
using FendaVia.ICM.Results;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.ICM.Entities;
using FendaVia.Influx.Model.Hydraulic;
using FendaVia.Influx.TimeSeries;
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.Core.Common;
using FendaVia.Em2s.Runtime.Abstractions;
using FendaVia.Influx.EquipmentConstraint;

namespace FendaVia.Influx.ICM.Execution
{
    public class ICMRun
    {
        /// <summary>
        /// Batch threshold shared by both senders: PrepareAndSendInputs compares it to the summed
        /// sample count, while PrepareAndSendRTC compares it to the number of regulators.
        /// </summary>
        private const int MaxSampleLimitForApi = 500;

        private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

        /// <summary>
        /// Stays null when the three-argument constructor is used; it is passed to control-rule
        /// conversion and equipment-constraint filtering.
        /// </summary>
        private readonly DateTime? forecastTime;

        private readonly DateTime startTime;

        private readonly DateTime endTime;

        private readonly ICMModel model;

        /// <summary>
        /// Builds a run without a forecast time, so forecastTime keeps its default of null.
        /// </summary>
        public ICMRun(ICMModel model, DateTime startTime, DateTime endTime)
        {
            this.model = model;
            this.startTime = startTime;
            this.endTime = endTime;
        }

        public ICMRun(ICMModel model, DateTime startTime, DateTime endTime, DateTime forecastTime)
            : this(model, startTime, endTime)
        {
            this.forecastTime = forecastTime;
        }

        /// <summary>
        /// Progress moves through fixed marks: 10 before setup, 15–30 while sending inputs and
        /// regulators, 30 while running, and 70–90 while reading results. Initialize is called
        /// before the try block, so a setup failure never reaches the finally below; Initialize
        /// cancels its own session in that case.
        /// </summary>
        public ObjectResult[] Execute(IInfluxTaskExecutionContext context, TaskProgress progress, string runName, RunParameters parameters, ResultSelection[] selections)
        {
            var api = context.ServiceProvider.GetService<IICMWebApi>();
            var allResults = new List<ObjectResult>();

            progress.ReportProgress(10, string.Format(CultureInfo.CurrentCulture, ICMResources.Initialization));
            string sessionIdentifier = this.Initialize(context, progress, runName);

            TraceSource.TraceInformation(ICMResources.ICMRunRunning.FormatInvariantCulture());
            progress.ReportProgress(30, string.Format(CultureInfo.CurrentCulture, ICMResources.ICMRunRunning));
            try
            {
                // Blocks until the remote run reports a final status, and passes the cancellation
                // token to the API.
                var status = api.ExecuteRun(sessionIdentifier, parameters, context.CancellationToken);
                progress.ReportProgress(70, string.Format(CultureInfo.CurrentCulture, ICMResources.ICMRunEndRun));
                // Results are read only for a clean finish; every other status throws, so callers
                // never receive partial results.
                if (status == ICMSimStatus.ICMSimEndedSimulationNoErrors)
                {
                    TraceSource.TraceInformation(ICMResources.ICMRunSucceedAndReadResult.FormatInvariantCulture());
                    foreach (var selection in selections)
                    {
                        // Each selection restarts the 70–90 progress band inside ReadResult.
                        var result = this.ReadResult(context, progress, sessionIdentifier, selection);
                        allResults.AddRange(result);
                    }
                }
                else if (status == ICMSimStatus.ICMSimCanceled)
                {
                    throw new NotSupportedException(ICMResources.ICMRunCancelled.FormatInvariantCulture(status.ToString()));
                }
                else
                {
                    // The session log is traced before the exception is thrown, because the
                    // exception only carries the status name.
                    string log = api.ReadLog(sessionIdentifier);
                    TraceSource.TraceError(ICMResources.ICMRunLog.FormatInvariantCulture(log));
                    throw new NotSupportedException(ICMResources.ICMRunFailed.FormatInvariantCulture(status.ToString()));
                }
            }
            catch (Exception e)
            {
                // Logs the full exception, including the cancellation and failure exceptions
                // thrown above, then rethrows it unchanged.
                TraceSource.TraceError(e.ToString());
                throw;
            }
            finally
            {
                // a session was created into the API, this is the last operation it must be destroyed
                api.Cancel(sessionIdentifier);
            }

            // Reached only when the status was ICMSimEndedSimulationNoErrors; it holds the results
            // of all selections in selection order.
            return allResults.ToArray();
        }

        /// <summary>
        /// Read result of a simulation
        /// </summary>
        public List<ObjectResult> ReadResult(IInfluxTaskExecutionContext context, TaskProgress progress, string sessionIdentifier, ResultSelection selection)
        {
            var allResults = new List<ObjectResult>();
            var api = context.ServiceProvider.GetService<IICMWebApi>();

            // The number of objects per request is derived from how many result values one object
            // produces over the simulated period.
            double totalSimulationSeconds = (this.endTime - this.startTime).TotalSeconds;
            // Example: TimeStep 60 s and ResultTimeStepMultiplier 5 give a 300 s result step, so
            // 86400 s of simulation yields 288 values per object.
            double resultTimeStepInSeconds = (this.model.ResultTimeStepMultiplier * this.model.TimeStep.TotalSeconds);
            double numberOfResultsPerSelection = totalSimulationSeconds / resultTimeStepInSeconds;

            // With MaxLimitResult 10000 and 288 values per object, 10000 / 288 ≈ 34.7 rounds up to
            // 35 objects per request.
            var maxResults = (int)Math.Ceiling(this.model.MaxLimitResult / numberOfResultsPerSelection);
            // A selection of 100 objects then needs ceil(100 / 35) = 3 requests of 35, 35 and 30
            // objects. An empty selection makes zero requests and returns an empty list.
            int totalRequests = (int)Math.Ceiling((double)selection.Selection.Count / maxResults);

            for (int i = 0; i < totalRequests; i++)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                // Progress rises from 70 toward 90 as requests complete.
                progress.ReportProgress(70 + 20 * (i / (double)totalRequests));
                // Each request keeps the original result type and takes the next slice of the
                // selection, so results come back in selection order.
                var selectionRequest = new ResultSelection()
                {
                    ResultType = selection.ResultType,
                    Selection = selection.Selection.Skip(i * maxResults).Take(maxResults).ToList(),
                };

                var result = api.ReadResult(sessionIdentifier, selectionRequest);
                allResults.AddRange(result);
            }

            return allResults;
        }

        internal void PrepareAndSendInputs(IInfluxTaskExecutionContext context, TaskProgress progress, string sessionIdentifier)
        {
            var api = context.ServiceProvider.GetService<IICMWebApi>();
            // Flows are gathered first, then levels, then rainfall; batches are cut in that order.
            var nodeFlowSamples = this.ConvertToObjectSample(this.model.InjectionNodesFlows, InputType.IwQTM);
            var nodeElevationSamples = this.ConvertToObjectSample(this.model.InjectionNodesLevels, InputType.IwZTM);
            var rainfallInputs = this.InitializeRainInput(context.EntityStore);

            List<ObjectSample> allSamples = new List<ObjectSample>();
            allSamples.AddRange(nodeFlowSamples);
            allSamples.AddRange(nodeElevationSamples);
            allSamples.AddRange(rainfallInputs);

            List<ObjectSample> batch = new List<ObjectSample>();
            int batchSamplesCount = 0;

            int i = 0;
            // A batch is flushed as soon as its summed sample count reaches the limit. The limit
            // can be exceeded by the last object added: objects with 200, 200 and 150 samples are
            // sent together as 550. Objects are never split across calls.
            foreach (var sample in allSamples)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                // Maps this loop onto the 15–25 progress band.
                progress.ReportProgress(15 + 10 * (i++ / (double)allSamples.Count));

                batchSamplesCount += sample.Samples.Length;
                batch.Add(sample);
                if (batchSamplesCount >= MaxSampleLimitForApi)
                {
                    api.BuildInputs(sessionIdentifier, batch.ToArray());
                    batch = new List<ObjectSample>();
                    batchSamplesCount = 0;
                }
            }

            // Sends the remainder that never reached the threshold, including a single small batch
            // when all inputs fit under the limit.
            if (batch.Count > 0)
            {
                api.BuildInputs(sessionIdentifier, batch.ToArray());
            }
        }

        internal void PrepareAndSendRTC(IInfluxTaskExecutionContext context, TaskProgress progress, string sessionIdentifier)
        {
            var api = context.ServiceProvider.GetService<IICMWebApi>();
            var converter = new ControlRuleConverter();
            // Dynamic rules and rules derived from equipment constraints arrive already merged.
            var controlRules = this.MergeRulesWithEquipmentConstraints(context, converter);

            // The conversion context gets the entity store, forecast time and model. The end time
            // is set afterwards through SimulationEndTime.
            var controlRuleConversionContext = new ControlRuleToRtcRegulatorConversionContext(context.EntityStore, forecastTime, this.model);
            if (controlRules.Any())
            {
                controlRuleConversionContext.ControlRules.AddRange(controlRules);
            }

            controlRuleConversionContext.SimulationEndTime = this.endTime;
            var regulators = converter.ConvertControlRuleIntoRTCRegulator(controlRuleConversionContext);

            List<RTCRegulator> batch = new List<RTCRegulator>();
            int batchSamplesCount = 0;

            int i = 0;
            foreach (RTCRegulator regulator in regulators)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                // Maps this loop onto the 25–30 progress band.
                progress.ReportProgress(25 + 5 * (i++ / (double)regulators.Count()));

                batch.Add(regulator);
                // Counts regulators, not time samples, so each call carries at most 500
                // regulators.
                batchSamplesCount++;

                // we limit the batch size to send in order to not send huge amount of data
                if (batchSamplesCount >= MaxSampleLimitForApi)
                {
                    api.BuildRTCInputs(sessionIdentifier, batch.ToArray());
                    batch = new List<RTCRegulator>();
                    batchSamplesCount = 0;
                }
            }

            if (batch.Count > 0)
            {
                api.BuildRTCInputs(sessionIdentifier, batch.ToArray());
            }
        }

        /// <summary>
        /// Returns an empty array without error when the model has no catchment. When a catchment
        /// is set, it throws unless at least one descendant catchment has a rain series. A series
        /// whose samples are all invalid still counts and is sent with an empty sample array.
        /// </summary>
        internal ObjectSample[] InitializeRainInput(IExecutionEntityStore entityStore)
        {
            List<ObjectSample> rainfallInputs = new List<ObjectSample>();

            if (this.model.Catchment == null)
            {
                return rainfallInputs.ToArray();
            }

            var catchments = entityStore.FindDescendant<Catchment>(this.model.Catchment);

            foreach (var catchment in catchments)
            {
                // A null series means the catchment has no series attached under the chosen name;
                // it is logged as a warning and skipped.
                var rainTimeSerie = this.GetRainTimeSerieDependingOnNetRainFlag(catchment);

                if (rainTimeSerie == null)
                {
                    TraceSource.TraceWarning(ICMResources.NoRainInputFound.FormatInvariantCulture(catchment.Name));
                    continue;
                }

                var rainfall = new ObjectSample()
                {
                    Id = catchment.Name,
                    CodeIW = InputType.IwGlobQTM,
                };

                // Keeps only valid, non-missing points in the start–end window and copies their
                // time and value unchanged.
                rainfall.Samples = rainTimeSerie.GetBestDataSamples(this.startTime, this.endTime, false)
                                                .Where(e => e.IsValidAndNotMissing())
                                                .Select(p => new Sample
                                                {
                                                    Time = p.Time,
                                                    Value = p.Value,
                                                })
                                                .ToArray();
                rainfallInputs.Add(rainfall);
            }

            if (rainfallInputs.Count <= 0)
            {
                throw new InvalidOperationException(ICMResources.RainfallModelMustHaveConfiguredOutputs);
            }

            return rainfallInputs.ToArray();
        }

        /// <summary>
        /// UseNetRain selects the series attached as "NetRain"; otherwise the series attached as
        /// "Raw Rain" is used. Either lookup can return null, which the caller handles.
        /// </summary>
        private Em2s.TimeSeries.ScalarTimeSeries GetRainTimeSerieDependingOnNetRainFlag(Catchment catchment)
        {
            if (this.model.UseNetRain)
            {
                return catchment.GetAttachedScalarTimeSeries("NetRain");
            }

            return catchment.GetAttachedScalarTimeSeries("Raw Rain");
        }

        /// <summary>
        /// Gathers dynamic control rules whose parent is this model and converts them. When the
        /// model has equipment-constraint mappings, it adds rules converted from constraints active
        /// in the run window. Everything goes through the merge service as one list.
        /// </summary>
        private IEnumerable<ControlRuleBase> MergeRulesWithEquipmentConstraints(IInfluxTaskExecutionContext context, ControlRuleConverter controlRuleConverter)
        {
            var controlRules = new List<ControlRuleBase>();
            var dynamicRules = context.EntityStore.Entities.Where(r => r.Parent?.Id == this.model.Id).OfType<DynamicControlRule>();
            var hydraulicCtrlRules = controlRuleConverter.ConvertIcmControlRuleIntoHydraulicModelControlRule(this.forecastTime, this.startTime, this.endTime, dynamicRules);
            controlRules.AddRange(hydraulicCtrlRules);

            var equipConstraints = context.EntityStore.Entities.OfType<Influx.Model.Hydraulic.EquipmentConstraints>()
                .Where(e => e.ModelId == this.model.Id)
                .ToArray();
            var eqConstraintToSingleRuleMappings = equipConstraints.SelectMany(c => c.EquipmentConstraintHydraulicSingleElementRulesMapping);
            var eqConstraintToPgRuleMappings = equipConstraints.SelectMany(c => c.EquipmentConstraintPumpGroupControlRulesMapping);

            // The constraint manager is queried only when this model has at least one
            // single-element or pump-group mapping.
            if (eqConstraintToSingleRuleMappings.Any() || eqConstraintToPgRuleMappings.Any())
            {
                var equipmentConstraintManager = context.EntityStore.GetService<IEquipmentConstraintManager>();
                var equipConstraintConverterService = context.ServiceProvider.GetService<IEquipmentConstraintControlRuleConverterService>();
                var equipmentConstraintQuery = new EquipmentConstraintQuery()
                {
                    StartDate = this.startTime,
                    EndDate = this.endTime,
                };

                var equipConstraintsWithBounds = equipmentConstraintManager.Get(equipmentConstraintQuery);
                // Constraints that the helper marks as skipped for their priority, forecast time
                // and end time are dropped before conversion.
                var equipConstraintsToUse = equipConstraintsWithBounds.Where(w => !EquipmentConstraintFilteringHelper.IsEquipmentConstraintToSkip(w.Priority, this.forecastTime, this.endTime));
                if (equipConstraintsToUse.Any())
                {
                    var eqConstraintsConversionContext = new EquipmentConstraintControlRuleConversionContext(context.EntityStore, this.model, this.forecastTime, this.startTime, this.endTime);
                    // Both kinds of mapping go into the same
                    // EquipmentConstraintHydraulicModelMapping list of the conversion context.
                    eqConstraintsConversionContext.EquipmentConstraintHydraulicModelMapping.AddRange(eqConstraintToSingleRuleMappings);
                    eqConstraintsConversionContext.EquipmentConstraintHydraulicModelMapping.AddRange(eqConstraintToPgRuleMappings);
                    eqConstraintsConversionContext.EquipmentConstraints.AddRange(equipConstraintsToUse);

                    controlRules.AddRange(equipConstraintConverterService.ConvertEquipmentConstraintToControlRule(eqConstraintsConversionContext));
                }
            }

            // to prevent situations where we have one rule to activate a node and one to deactivate it
            return context.ServiceProvider.GetService<IControlRuleMergeService>().Merge(controlRules);
        }

        /// <summary>
        /// Initialize a ICM Run simulation
        /// </summary>
        private string Initialize(IInfluxTaskExecutionContext context, TaskProgress progress, string runName)
        {
            // The session uses the model's TimeStep for simulation and InputTimeStep for inputs,
            // matching the step used when querying injection data.
            var api = context.ServiceProvider.GetService<IICMWebApi>();
            TraceSource.TraceInformation(ICMResources.PrepareSession.FormatInvariantCulture(runName, this.startTime, this.endTime, this.model.TimeStep));
            string sessionIdentifier = api.PrepareSession(runName, this.startTime, this.endTime, this.model.TimeStep, this.model.InputTimeStep);
            try
            {
                TraceSource.TraceInformation(ICMResources.PrepareInputs.FormatInvariantCulture());
                progress.ReportProgress(15, string.Format(CultureInfo.CurrentCulture, ICMResources.PrepareInputs));
                // Inputs are sent before regulators; the 15 and 25 progress marks follow that
                // order.
                this.PrepareAndSendInputs(context, progress, sessionIdentifier);
                TraceSource.TraceInformation(ICMResources.PrepareRTC.FormatInvariantCulture());
                progress.ReportProgress(25, string.Format(CultureInfo.CurrentCulture, ICMResources.PrepareRTC));
                this.PrepareAndSendRTC(context, progress, sessionIdentifier);
            }
            catch
            {
                // The session is closed here, since Execute only closes the sessions it is given.
                api.Cancel(sessionIdentifier);
                // The rethrow keeps the original exception, so Execute's caller sees the setup
                // failure itself rather than one from the cancel call.
                throw;
            }

            return sessionIdentifier;
        }

        /// <summary>
        /// Builds one ObjectSample per injection node, keyed by the node's unique identifier. A
        /// node with no valid samples still produces an entry with an empty array.
        /// </summary>
        private ObjectSample[] ConvertToObjectSample(System.Collections.ObjectModel.Collection<ICMInjectionNode> injectionNodes, InputType inputFileType)
        {
            var objectSamples = new List<ObjectSample>();
            // One query object is reused for every node, so the per-node flags below must be
            // reassigned on each pass or they would carry over from the previous node.
            var queryInput = new ModelInputDataQuery(this.startTime, this.endTime, this.model.InputTimeStep, false);
            foreach (var node in injectionNodes)
            {
                var ratio = node.Ratio;
                queryInput.RemoveConstantValues = node.RemoveConstantValue;
                queryInput.UseDiscreteMode = node.UseDiscreteMode;

                var osample = new ObjectSample()
                {
                    Id = node.Node.UniqueIdentifier,
                    CodeIW = inputFileType,
                };

                // Each kept value is scaled by the node's ratio: a ratio of 0.5 turns a value of
                // 12 into 6, while times stay unchanged.
                var samples = node.GetScalarDataSamples(queryInput)
                    .Where(e => e.IsValidAndNotMissing())
                    .Select(p => new Sample()
                    {
                        Time = p.Time,
                        Value = p.Value * ratio,
                    }).ToList();
                osample.Samples = samples.ToArray();
                objectSamples.Add(osample);
            }

            return objectSamples.ToArray();
        }
    }
}
