/*
 * Stores the results of a simulation run in the time series of the model's entities. SaveResults
 * matches each result to one of the model's entities by its unique identifier, then picks that
 * entity's series for the result type. FilterResult converts the sample times to UTC and, when the
 * model's forecast filter is enabled, averages the later samples. SaveToDataBase then writes the
 * samples to the series source and passes them to a compute dispatcher, which is shared by all
 * results of one call and disposed at its end. Cancellation is checked before each result, so
 * results handled before a cancel or an error stay saved.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;
using FendaVia.Em2s;
using FendaVia.Em2s.Core.Common;
using FendaVia.Em2s.Core;
using FendaVia.Em2s.TimeSeries;
using FendaVia.ICM.Results;
using FendaVia.Influx.Execution;
using Lordetro.Em2s.Application.TimeSeries;
using FendaVia.Influx.ICM.Entities;
using FendaVia.Influx.TimeSeries;

namespace FendaVia.Influx.ICM.Execution
{
    internal static class ICMRunReader
    {
        private static readonly TraceSource TraceSource = Consts.CreateTraceSource();

        #region Methods
        /// <summary>
        /// Save the simulation results
        /// </summary>
        /// <param name="context">The context of the execution</param>
        /// <param name="model">The model</param>
        /// <param name="results">The results</param>
        public static void SaveResults(IInfluxTaskExecutionContext context, ICMModel model, ObjectResult[] results, DateTime forecastTime)
        {
            // This query is deferred, so it runs again for each result. If two entities share an
            // identifier, SingleOrDefault throws.
            var entities = context.EntityStore.Entities.OfType<IICMEntity>().Where(e => e.Parent == model);

            // The dispatcher is disposed both when the loop ends and when any result throws.
            using(var dispatcher = context.ComputeDispatcherFactory.Create("ICM runreader"))
            {          
                foreach (var result in results)
                {
                    context.CancellationToken.ThrowIfCancellationRequested();

                    // find the associated entity
                    var entity = entities.SingleOrDefault(e => e.UniqueIdentifier == result.Id);

                    // An unknown identifier stops the whole save. Results handled before it have
                    // already been written.
                    if (entity == null)
                    {
                        var message = StringHelper.FormatInvariantCulture(ICMResources.ObjectNotFound, result.Id);
                        TraceSource.TraceError(message);
                        throw new NotSupportedException(message);
                    }

                    ScalarTimeSeries timeSerie = null;

                    // A result type that does not match the entity's class makes the as-cast yield
                    // null. That case goes to the trace at the else branch instead of throwing.
                    // Only result types not listed here throw.
                    switch (result.ResultType)
                    {
                        case ICMResultType.DownStreamDepth:
                            timeSerie = (entity as ICMLink)?.DsDepthTimeSeries;
                            break;

                        case ICMResultType.UpstreamDepth:
                            timeSerie = (entity as ICMLink)?.UsDepthTimeSeries;
                            break;

                        case ICMResultType.DownstreamFlow:
                            timeSerie = (entity as ICMLink)?.DsFlowTimeSeries;
                            break;

                        case ICMResultType.UpstreamFlow:
                            timeSerie = (entity as ICMLink)?.UsFlowTimeSeries;
                            break;

                        case ICMResultType.UpstreamVelocity:
                            timeSerie = (entity as ICMLink)?.UsVelocityTimeSeries;
                            break;

                        case ICMResultType.DownStreamVelocity:
                            timeSerie = (entity as ICMLink)?.DsVelocityTimeSeries;
                            break;

                        case ICMResultType.DownStreamState:
                            timeSerie = (entity as ICMLink)?.SurchargeStateTimeSeries;
                            break;

                        case ICMResultType.ConduitVolume:
                            timeSerie = (entity as ICMLink)?.VolumeTimeSeries;
                            break;

                        case ICMResultType.PumpState:
                            timeSerie = (entity as Pump)?.PumpStateTimeSeries;
                            break;

                        case ICMResultType.GatePosition:
                            // IsSluice casts the entity to ICMLink directly, so a gate-position
                            // result on a non-link entity throws InvalidCastException.
                            if (IsSluice(entity))
                            {
                                timeSerie = (entity as Sluice)?.GatePositionTimeSeries;
                            }
                            else
                            {
                                timeSerie = (entity as Weir)?.GatePositionTimeSeries;
                            }
                            break;

                        case ICMResultType.Volume:
                            timeSerie = (entity as ICMNode)?.VolumeTimeSeries;
                            break;

                        case ICMResultType.WaterLevel:
                            timeSerie = (entity as ICMNode)?.LevelTimeSeries;
                            break;

                        case ICMResultType.Inflow:
                            timeSerie = (entity as ICMNode)?.InflowTimeSeries;
                            break;

                        case ICMResultType.FloodDepth:
                            timeSerie = (entity as ICMNode)?.FloodDepthTimeSeries;
                            break;

                        case ICMResultType.FloodVolume:
                            timeSerie = (entity as ICMNode)?.FloodVolumeTimeSeries;
                            break;

                        default:
                            throw new NotSupportedException(StringHelper.FormatInvariantCulture(ICMResources.ResultTypeNotSupported, result.ResultType));
                    }

                    if (timeSerie != null)
                    {
                        // A series with no samples is skipped with a verbose trace, and nothing is
                        // written for it.
                        if (result.Samples.Count == 0)
                        {
                            ICMModule.ICMTraceSource.TraceVerbose(ICMResources.NoResultToSave, result.ResultType.ToString(), result.ResultType.ToString());
                            continue;
                        }

                        var finalSamples = FilterResult(result.Samples.ToArray(), forecastTime, model);
                        SaveToDataBase(dispatcher, timeSerie, result.ResultType, finalSamples, forecastTime);
                    }
                    else
                    {
                        TraceSource.TraceInformation(StringHelper.FormatInvariantCulture(ICMResources.NoSerieFound, entity.UniqueIdentifier, result.ResultType));
                    }
                }
            }
        }

        /// <summary>
        /// Splits the samples by period offsets from forecastTime. Example: with inputs (1h,
        /// frequency 2) and (3h, frequency 4), samples before forecastTime+1h stay as they are.
        /// Samples in [+1h, +3h) are averaged in groups of 2, and samples from +3h on are averaged
        /// in groups of 4.
        /// </summary>
        internal static ResultLine[] FilterResult(ResultLine[] values, DateTime forecastTime, ICMModel model)
        {
            var finalSamples = new List<ResultLine>();

            var samples = new List<ResultLine>(values);

            // DateTime.ToUniversalTime leaves Utc values alone and treats Unspecified values as
            // local time.
            samples.ForEach(v => v.DateTime = v.DateTime.ToUniversalTime());

            // If the filter is null, disabled or has no inputs, the samples come back with only
            // their times converted.
            if (model.ForecastFilter != null && model.ForecastFilter.Enable && model.ForecastFilter.Inputs.Count > 0)
            {
                // Each input's Period is used as a TimeSpan offset from forecastTime. Sorting puts
                // the windows in time order, so each one ends where the next begins.
                var inputs = model.ForecastFilter.Inputs.OrderBy(e => e.Period).ToList();
                var previousInput = inputs.First();
                var previousPeriod = forecastTime.Add(previousInput.Period);

                // This includes all hindcast samples before forecastTime, since they also fall
                // before the first offset.
                var firstSamples = samples.Where(e => e.DateTime < previousPeriod).ToList();

                foreach (var input in inputs.Skip(1))
                {
                    var startPeriod = forecastTime.Add(previousInput.Period);
                    var endPeriod = forecastTime.Add(input.Period);

                    // A window takes the frequency of the input that opens it, not the one that
                    // closes it.
                    var computedSamples = ComputeMeanSamples(samples.Where(e => e.DateTime >= startPeriod && e.DateTime < endPeriod),
                        previousInput.Frequency);

                    firstSamples.AddRange(computedSamples);

                    previousInput = input;
                }

                // The last input's window has no end, so every sample from its offset onward is
                // averaged with its frequency.
                var lastSamples = ComputeMeanSamples(samples.Where(e => e.DateTime >= forecastTime.Add(previousInput.Period)),
                    previousInput.Frequency);

                firstSamples.AddRange(lastSamples);

                samples = firstSamples;
            }

            finalSamples.AddRange(samples);

            return finalSamples.ToArray();
        }

        private static void SaveToDataBase(IComputeDispatcher dispatcher, ScalarTimeSeries timeSerie, ICMResultType seriesType, ResultLine[] icmResults, DateTime forecastTime)
        {

            // Each line becomes a raw double sample that keeps its UTC time.
            var samples = icmResults.Select(e => InfluxDataSampleHelper.CreateRaw<double>(e.DateTime, e.Value)).ToReadOnlyCollection();

            // The samples are stored on the series source first, and only then passed to the
            // dispatcher for computation for the same forecast time.
            timeSerie.Source.SaveDataSamples(samples, forecastTime);

            dispatcher.AppendObservedAndForecastCompute(samples, forecastTime, timeSerie);
        }

        /// <summary>
        /// Returns a result frequently by average values
        /// </summary>
        /// <param name="samples"></param>
        /// <param name="frequency"></param>
        /// <returns></returns>
        private static List<ResultLine> ComputeMeanSamples(IEnumerable<ResultLine> samples, int frequency)
        {
            // Groups samples by count, in the order they are enumerated, not by time span. Each
            // group is stamped with its first sample's time. Example: 5 samples with frequency 2
            // give groups at i = 0, 2 and 4 of sizes 2, 2 and 1. The last mean covers only one
            // value.
            var results = new List<ResultLine>();

            for (var i = 0; i < samples.Count(); i += frequency)
            {
                var taken = samples.Skip(i).Take(frequency);

                if (taken.Any())
                {
                    var time = taken.First().DateTime;
                    var value = taken.Select(e => e.Value).Average();

                    results.Add(new ResultLine { DateTime = time, Value = value });
                }
            }

            return results;
        }

        /// <summary>
        /// Returns true only for the SLUICE, RSGATE, VRGATE and VSGATE link types. Other link types
        /// give false, which sends gate-position results to the Weir series.
        /// </summary>
        private static bool IsSluice(IICMEntity entity)
        {
            var result = false;
            // This is a direct cast, so it throws for any entity that is not an ICMLink.
            switch (((ICMLink)entity).Type)
            {
                case TypeLink.SLUICE:
                    result = true;
                    break;
                case TypeLink.RSGATE:
                    result = true;
                    break;
                case TypeLink.VRGATE:
                    result = true;
                    break;
                case TypeLink.VSGATE:
                    result = true;
                    break;
            }
            return result;
        }
        #endregion
    }
}
