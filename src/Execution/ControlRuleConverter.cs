/*
 * Converts control rules in both directions between dynamic rule inputs and the ICM RTC model.
 * ConvertIcmControlRuleIntoHydraulicModelControlRule reads each active rule's hindcast and
 * forecast scalar series and cuts them into consecutive per-interval ControlRuleBase values.
 * ConvertControlRuleIntoRTCRegulator groups ControlRuleBase values by link and splits each group
 * into external equipment-constraint rules and dynamic rules. It builds constant or PID RTC inputs
 * from each part and wraps them in one regulator per link. The conversion context supplies links,
 * rule entities and the hindcast/forecast filters, and the class keeps no state of its own between
 * calls.
 */
#region Usings

using Newtonsoft.Json;
using FendaVia.Em2s;
using FendaVia.Em2s.Core.Common;
using FendaVia.Em2s.TimeSeries;
using FendaVia.ICM;
using FendaVia.ICM.Execution;
using FendaVia.ICM.Execution.RTC;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Extensions.Helpers;
using FendaVia.Influx.ICM.Entities;
using FendaVia.Influx.Model.Hydraulic;
using System;
using System.Collections.Generic;
using System.Linq;

#endregion

namespace FendaVia.Influx.ICM.Execution
{
    /// <summary>
    /// Implements conversion between control rules defined in influx domain into RTC that can be intepretened by ICM simulation engine.
    /// </summary>
    public class ControlRuleConverter : IControlRuleConverter
    {
        /// <summary>
        /// Narrows the input's activity window to the span of the rules, but only when the latest
        /// rule end falls before the simulation end; otherwise Start and End keep whatever they
        /// held. Example: rules 01:00–03:00 and 02:00–05:00 with the simulation ending at 06:00
        /// give Start 01:00 and End 05:00, while a simulation ending at 04:00 leaves both
        /// untouched. rules must not be empty, because LINQ Max and Min over an empty DateTime
        /// sequence throw.
        /// </summary>
        public static RTCPIDInput SetStartAndEnd(RTCPIDInput input, IEnumerable<ControlRuleBase> rules, DateTime simulationEndTime)
        {
            DateTime endTime = rules.Max(r => r.EndTime);
            DateTime startTime = rules.Min(r => r.StartTime);

            if (endTime < simulationEndTime)
            {
                input.Start = startTime;
                input.End = endTime;
            }

            return input;
        }

        /// <summary>
        /// Applies the same window rule to a plain RTCInput. When the argument is statically an
        /// RTCPIDInput, overload resolution picks the other overload, so the PID type is kept in
        /// the return value.
        /// </summary>
        public static RTCInput SetStartAndEnd(RTCInput input, IEnumerable<ControlRuleBase> rules, DateTime simulationEndTime)
        {
            DateTime endTime = rules.Max(r => r.EndTime);
            DateTime startTime = rules.Min(r => r.StartTime);

            if (endTime < simulationEndTime)
            {
                input.Start = startTime;
                input.End = endTime;
            }

            return input;
        }

        /// <summary>
        /// Requires UTC start and end times, with end after start, and a non-null rule sequence
        /// with no null items; the result is the flat list of interval rules from all qualifying
        /// rules.
        /// </summary>
        public IEnumerable<ControlRuleBase> ConvertIcmControlRuleIntoHydraulicModelControlRule(
            DateTime? forecastTime,
            DateTime startTime,
            DateTime endTime,
            IEnumerable<DynamicControlRule> dynamicControlRules)
        {
            ValidationHelper.IsUtcDateTime(startTime);
            ValidationHelper.IsUtcDateTime(endTime);
            ValidationHelper.IsGreaterThan(endTime, startTime);
            ValidationHelper.IsNotNull(dynamicControlRules);
            ValidationHelper.AllItemsAreNotNull(dynamicControlRules);

            // The hindcast covers startTime up to forecastTime, or up to endTime when no forecast
            // time is given. Example: start 00:00, forecast 10:00, end 12:00 gives a hindcast
            // window of 00:00–10:00 and a forecast window of 10:00–12:00.
            DateTime hindcastEnd = forecastTime ?? endTime;

            var controlRules = new List<ControlRuleBase>();

            // Only rules whose condition holds at the hindcast end contribute; the others produce
            // nothing at all.
            foreach (DynamicControlRule controlRule in dynamicControlRules.Where(r => r.ConditionIsVerified(hindcastEnd)))
            {
                DataSample<double>[] hindcastSamples = null;

                if (controlRule.HindcastInput != null)
                {
                    var hindcastQuery = new ModelInputDataQuery(startTime, hindcastEnd, controlRule.HindcastInput.AggregationPeriod, true);
                    
                    hindcastSamples = controlRule.HindcastInput.GetScalarDataSamples(hindcastQuery);

                    // The last hindcast interval is stretched to hindcastEnd, so the hindcast
                    // series covers its window up to that time.
                    controlRules.AddRange(ConvertSamplesToControlRules(controlRule.HindcastInput, controlRule, hindcastEnd, hindcastSamples));
                }

                // A forecast is read only if the rule has a forecast input, a forecast time was
                // given, and that time is strictly before endTime.
                if (controlRule.ForecastInput != null && forecastTime != null && forecastTime < endTime)
                {
                    var forecastQuery = new ModelInputDataQuery(forecastTime.Value, endTime, controlRule.ForecastInput.AggregationPeriod);
                    // Samples the source returns past endTime are discarded, so no interval starts
                    // after the simulation window.
                    IEnumerable<DataSample<double>> forecastSamples = controlRule.ForecastInput.GetScalarDataSamples(forecastQuery)
                                                                                 .Where(t => t.Time <= endTime);

                    // When the hindcast yielded at least one sample, forecast samples at or before
                    // forecastTime are dropped, so forecast intervals begin strictly after the
                    // hindcast end. A non-null but empty hindcast array keeps the sample at
                    // forecastTime.
                    if (hindcastSamples != null && hindcastSamples.Any())
                    {
                        forecastSamples = forecastSamples.Where(t => t.Time > forecastTime);
                    }

                    // The last forecast interval is stretched to endTime.
                    controlRules.AddRange(ConvertSamplesToControlRules(controlRule.ForecastInput, controlRule, endTime, forecastSamples.ToArray()));
                }
            }

            return controlRules;
        }

        /// <summary>
        /// Each distinct LinkId yields at most one regulator, and only when some RTC input was
        /// produced for it.
        /// </summary>
        public IEnumerable<RTCRegulator> ConvertControlRuleIntoRTCRegulator(ControlRuleToRtcRegulatorConversionContext context)
        {
            ValidationHelper.IsNotNull(context, nameof(context));

            var result = new List<RTCRegulator>();

            foreach (var controlRules in context.ControlRules.GroupBy(r => r.LinkId))
            {
                // The link resolved from the context decides the regulator type and later the
                // input shapes (pump, gate, PID-capable link).
                ICMControlableLink link = context.GetLink(controlRules.Key);
                RegulatorType ruleType = ICMControlRuleHelper.GetControlRuleType(link);
                var rtcInputs = new List<RTCInput>();

                // External rules are treated as equipment constraints; these are lazy queries,
                // re-evaluated by each Any and enumeration below.
                var equipmentConstraintsRules = controlRules.Where(r => r.IsExternal());

                if (equipmentConstraintsRules.Any())
                {
                    rtcInputs.AddRange(ConvertEquipmentConstraintsIntoRtcInput(context, link, equipmentConstraintsRules, context.SimulationEndTime));
                }

                var dynamicControlRules = controlRules.Where(r => !r.IsExternal());

                if (dynamicControlRules.Any())
                {
                    // All dynamic rules on this link are converted with the single rule entity
                    // found from the first rule's ControlRuleId.
                    DynamicControlRule dynamicRule = context.GetControlRuleEntity(dynamicControlRules.First().ControlRuleId.Value);
                    rtcInputs.AddRange(ConvertControlRulesIntoRtcInput(context, dynamicRule, dynamicControlRules));
                }

                if (rtcInputs.Any())
                {
                    // Inputs with no samples are dropped, and the rest are sorted by their
                    // earliest sample time. Example: a hindcast input starting 00:00 is placed
                    // before a forecast input starting 10:00. If every input is empty, a regulator
                    // is still created with an empty array.
                    RTCInput[] orderedInputs = rtcInputs.Where(r => r.Samples.Any()).OrderBy(r => r.Samples.Min(s => s.Time)).ToArray();

                    result.Add(ICMControlRuleHelper.CreateRtcRegulator(link, ruleType, orderedInputs));
                }
            }

            return result;
        }

        /// <summary>
        /// Turns a sample series into step intervals in which each value holds until the next
        /// sample's time and the last value holds until endTime. Example: samples 00:00=1 and
        /// 01:00=2 with end 03:00 give [00:00,01:00]=1 and [01:00,03:00]=2. Samples are paired in
        /// the order given, so they are expected in time order, and an empty array yields no rules.
        /// </summary>
        private static IEnumerable<ControlRuleBase> ConvertSamplesToControlRules(
            ICMScalarInput input,
            DynamicControlRule controlRule,
            DateTime endTime,
            DataSample<double>[] samples)
        {
            ValidationHelper.IsNotNull(input, nameof(input));
            ValidationHelper.IsNotNull(controlRule, nameof(controlRule));
            ValidationHelper.IsUtcDateTime(endTime, nameof(endTime));
            ValidationHelper.IsNotNull(samples, nameof(samples));
            ValidationHelper.AllItemsAreNotNull(samples, nameof(samples));

            var controlRules = new List<ControlRuleBase>();
            
            if (samples.Length != 0)
            {
                DataSample<double> lastSample = samples[0];

                foreach (DataSample<double> sample in samples.Skip(1))
                {
                    controlRules.Add(ICMControlRuleHelper.CreateControlRule(input, controlRule, new InfluxPeriodInterval(lastSample.Time, sample.Time), lastSample.Value));

                    lastSample = sample;
                }

                controlRules.Add(ICMControlRuleHelper.CreateControlRule(input, controlRule, new InfluxPeriodInterval(lastSample.Time, endTime), lastSample.Value));
            }

            return controlRules;
        }

        /// <summary>
        /// The first rule's patrimonial entity is used for every rule in the group. Hindcast and
        /// forecast subsets are converted separately, with hindcast inputs added first.
        /// </summary>
        private static RTCInput[] ConvertEquipmentConstraintsIntoRtcInput(
            ControlRuleToRtcRegulatorConversionContext context,
            ICMControlableLink link,
            IEnumerable<ControlRuleBase> controlRules,
            DateTime simulationEndTime)
        {
            ValidationHelper.IsNotNull(context, nameof(context));
            ValidationHelper.IsNotNull(link, nameof(link));
            ValidationHelper.IsNotNull(controlRules, nameof(controlRules));
            ValidationHelper.AllItemsAreNotNull(controlRules, nameof(controlRules));

            var inputs = new List<RTCInput>();

            if (controlRules.Any())
            {
                var patrimonialEntity = controlRules.First().EquipmentConstraintPatrimonialEntity;

                IEnumerable<RTCInput> hindcastInputs = GetEquipmentConstraintRtcInput(patrimonialEntity, link, context.FilterHindcastRules(controlRules), simulationEndTime);

                inputs.AddRange(hindcastInputs);

                IEnumerable<RTCInput> forecastInputs = GetEquipmentConstraintRtcInput(patrimonialEntity, link, context.FilterForecastRules(controlRules), simulationEndTime);

                inputs.AddRange(forecastInputs);
            }

            return inputs.ToArray();
        }

        /// <summary>
        /// Picks the input shape for one rule-type group. Any rule group on a pump becomes a
        /// constant input regardless of its type, gate position rules become converted constant
        /// inputs, and level or flow rules become PID inputs. Any other type throws
        /// NotSupportedException, and each result is narrowed by SetStartAndEnd.
        /// </summary>
        private static RTCInput GetRtcInputFromControlRule(
            IGrouping<Type, ControlRuleBase> controlRulesByType,
            EntityBase patrimonialEntity,
            Type ruleType,
            ICMControlableLink link,
            DateTime simulationEndTime)
        {
            if (link is Pump)
            {
                return SetStartAndEnd(GetEquipmentConstraintPumpPositionRegulationInput(controlRulesByType), controlRulesByType, simulationEndTime);
            }
            else if (ruleType == typeof(GatePositionControlRule))
            {
                return SetStartAndEnd(GetEquipmentConstraintGatePositionRegulationInput(patrimonialEntity, link, controlRulesByType, ruleType), controlRulesByType, simulationEndTime);
            }
            else if (ruleType == typeof(WaterLevelControlRule) || ruleType == typeof(FlowControlRule))
            {
                return SetStartAndEnd(GetEquipmentConstraintDynamicPidRegulationInput(link, controlRulesByType, ruleType), controlRulesByType, simulationEndTime);
            }

            throw new NotSupportedException("Not supported equipment constraint control rule type " + ruleType.FullName + ".");
        }

        private static IEnumerable<RTCInput> GetEquipmentConstraintRtcInput(
            EntityBase patrimonialEntity,
            ICMControlableLink link,
            IEnumerable<ControlRuleBase> controlRules,
            DateTime simulationEndTime)
        {
            ValidationHelper.IsNotNull(link, nameof(link));
            ValidationHelper.IsNotNull(controlRules, nameof(controlRules));
            ValidationHelper.AllItemsAreNotNull(controlRules, nameof(controlRules));

            var result = new List<RTCInput>();

            // For a pump, a pump state rule becomes a flow rule with value 0 over the same period
            // and priority. It then groups with the other flow rules and takes the PID flow path,
            // unless the link is a pump, where GetRtcInputFromControlRule catches it first.
            var controlRulesByType = controlRules.Select(r => r.GetType() == typeof(PumpStateControlRule) && link is Pump
                                                               ? new FlowControlRule(r.LinkId, new InfluxPeriodInterval(r.StartTime, r.EndTime), r.Priority, 0)
                                                               : r)
                                                  .GroupBy(r => r.GetType());

            // Grouping by runtime type gives one RTC input per rule type present in the subset.
            foreach (var rulesByType in controlRulesByType)
            {
                result.Add(GetRtcInputFromControlRule(rulesByType, patrimonialEntity, rulesByType.Key, link, simulationEndTime));
            }

            return result;
        }

        /// <summary>
        /// Each rule adds one constant step at its start time; rule end times only affect the
        /// window set later by SetStartAndEnd.
        /// </summary>
        private static RTCInput GetEquipmentConstraintPumpPositionRegulationInput(IEnumerable<ControlRuleBase> controlRules)
        {
            return new RTCInput
            {
                RangeType = RangeType.Constant,
                Samples = controlRules.Select(r => new Sample
                                                    {
                                                        Time = r.StartTime,
                                                        Value = r.Value
                                                    }).ToArray()
            };
        }

        private static RTCInput GetEquipmentConstraintGatePositionRegulationInput(
            EntityBase patrimonialEntity,
            ICMControlableLink link,
            IEnumerable<ControlRuleBase> controlRules,
            Type ruleType)
        {
            // The as cast yields null for a non-gate entity, and the check that follows turns that
            // into an InvalidOperationException.
            Gate patrimonialGate = patrimonialEntity as Gate;

            // This runs before any sample is built, so an invalid gate fails the whole conversion
            // instead of failing per sample.
            bool isPatrimonialGatePositionInMeterNgf = IsPatrimonialGatePositionInMeterNgf(patrimonialGate);

            return new RTCInput
            {
                RangeType = RangeType.Constant,
                Samples = controlRules.Select(r => new Sample
                {
                    Time = r.StartTime,
                    Value = ICMControlRuleHelper.ConvertGatePosition(r.Value,
                                                                     link,
                                                                     patrimonialGate,
                                                                     isPatrimonialGatePositionInMeterNgf)
                }).ToArray()
            };
        }

        /// <summary>
        /// Uses the link's MinHeight and MaxHeight as the bounds for level rules and its MinFlow and
        /// MaxFlow for flow rules. The link must be dynamic-controllable and have a PID defined.
        /// </summary>
        private static RTCPIDInput GetEquipmentConstraintDynamicPidRegulationInput(
            ICMControlableLink link,
            IEnumerable<ControlRuleBase> controlRules,
            Type ruleType)
        {
            // Only links that are ICMDynamicControlableLink and have a PID can carry a PID
            // equipment constraint; anything else throws InvalidOperationException.
            ICMDynamicControlableLink dynamicLink = link as ICMDynamicControlableLink;

            if (dynamicLink == null)
            {
                throw new InvalidOperationException($"{link.Type} does not support PID regulation.");
            }

            if (dynamicLink.PID == null)
            {
                throw new InvalidOperationException("PID is not defined for link " + dynamicLink.Name + ".");
            }

            // The PID settings are copied field by field into a new RTCPID, and the bounds come
            // from the link (see the summary above) rather than from the rules.
            var rtcInput = new RTCPIDInput
            {
                Min = ruleType == typeof(FlowControlRule) ? dynamicLink.MinFlow : dynamicLink.MinHeight,
                Max = ruleType == typeof(FlowControlRule) ? dynamicLink.MaxFlow : dynamicLink.MaxHeight,
                PID = new RTCPID
                {
                    MeasurementInterval = dynamicLink.PID.MeasurementInterval,
                    FilterCoefficient = dynamicLink.PID.FilterCoefficient,
                    Proportional = dynamicLink.PID.Proportional,
                    Integral = dynamicLink.PID.Integral,
                    Differential = dynamicLink.PID.Differential
                },
                Samples = controlRules.Select(p => new Sample
                {
                    Time = p.StartTime,
                    Value = p.Value
                }).ToArray()
            };

            // Level regulation is measured at the link's regulation node, while flow regulation is
            // measured on the link itself.
            if (ruleType == typeof(WaterLevelControlRule))
            {
                rtcInput.RangeType = RangeType.Water_Level;
                rtcInput.ObjectId = dynamicLink.RegulationNodeId;
            }
            else if (ruleType == typeof(FlowControlRule))
            {
                rtcInput.RangeType = RangeType.Flow;
                rtcInput.ObjectId = link.UniqueIdentifier;
            }
            else
            {
                throw new InvalidOperationException("Unexpected control rule type " + ruleType.FullName);
            }

            return rtcInput;
        }

        /// <summary>
        /// Checks that the entity is a gate with a position time series and a defined quantity,
        /// throwing InvalidOperationException at the first failure, and then reports whether the
        /// gate's positions are absolute.
        /// </summary>
        private static bool IsPatrimonialGatePositionInMeterNgf(Gate patrimonialGate)
        {
            if (patrimonialGate == null)
            {
                throw new InvalidOperationException("Equipment constraint rule patrimonial entity must be a gate.");
            }

            if (patrimonialGate.GatePositionTimeSeries == null)
            {
                throw new InvalidOperationException($"Gate '{patrimonialGate.Id}' position time series is not defined.");
            }

            if (patrimonialGate.GatePositionTimeSeries.Quantity == null)
            {
                throw new InvalidOperationException($"Gate '{patrimonialGate.Id}' position time series quantity is not defined.");
            }

            return patrimonialGate.HasAbsoluteGatePosition;
        }

        /// <summary>
        /// Hindcast rules use the entity's HindcastInput and forecast rules use its ForecastInput.
        /// A null result, from an unrecognised input type, is skipped, so the returned array can
        /// hold zero, one or two inputs.
        /// </summary>
        private static RTCInput[] ConvertControlRulesIntoRtcInput(
            ControlRuleToRtcRegulatorConversionContext context,
            DynamicControlRule entity, IEnumerable<ControlRuleBase> controlRuleBases)
        {
            ValidationHelper.IsNotNull(context, nameof(context));
            ValidationHelper.IsNotNull(entity, nameof(entity));
            ValidationHelper.IsNotNull(controlRuleBases, nameof(controlRuleBases));
            ValidationHelper.AllItemsAreNotNull(controlRuleBases, nameof(controlRuleBases));

            var rtcInputs = new List<RTCInput>();

            // The explicit cast throws InvalidCastException if the entity does not implement
            // IDynamicLinkRule.
            ICMLink link = ((IDynamicLinkRule)entity).ICMLink;

            IEnumerable<ControlRuleBase> hindcastRules = context.FilterHindcastRules(controlRuleBases);
            if (hindcastRules.Any())
            {
                RTCInput hindcastRtcInput = ConvertControlRulesIntoRtcInput(link, entity.HindcastInput, hindcastRules);

                if (hindcastRtcInput != null)
                {
                    rtcInputs.Add(hindcastRtcInput);
                }
            }

            IEnumerable<ControlRuleBase> forecastRules = context.FilterForecastRules(controlRuleBases);
            if (forecastRules.Any())
            {
                RTCInput forecastRtcInput = ConvertControlRulesIntoRtcInput(link, entity.ForecastInput, forecastRules);

                if (forecastRtcInput != null)
                {
                    rtcInputs.Add(forecastRtcInput);
                }
            }

            return rtcInputs.ToArray();
        }

        /// <summary>
        /// Has three outcomes: a time-series input becomes a constant input, a PID input becomes an
        /// RTCPIDInput, and any other input kind returns null, which the caller drops.
        /// </summary>
        private static RTCInput ConvertControlRulesIntoRtcInput(
            ICMLink link,
            ICMScalarInput scalarInput,
            IEnumerable<ControlRuleBase> controlRules)
        {
            ValidationHelper.IsNotNull(scalarInput, nameof(scalarInput));
            ValidationHelper.IsNotNull(controlRules, nameof(controlRules));
            ValidationHelper.AllItemsAreNotNull(controlRules, nameof(controlRules));

            if (scalarInput is DynamicInputTimeSeries)
            {
                return new RTCInput
                {
                    RangeType = RangeType.Constant,
                    Samples = controlRules.Select(p => new Sample
                    {
                        Time = p.StartTime,
                        Value = p.Value
                    }).ToArray()
                };
            }
            else if (scalarInput is DynamicPIDInput dynamicPIDInput)
            {
                // Dynamic PID regulation is accepted only on weirs and sluices; other link types
                // throw NotSupportedException.
                if (!(link is Weir) && !(link is Entities.Sluice))
                {
                    throw new NotSupportedException("Link of type " + link.GetType().FullName + " does not support dynamic pid regulation.");
                }

                var pidParameter = new RTCPID
                {
                    MeasurementInterval = dynamicPIDInput.PID.MeasurementInterval,
                    FilterCoefficient = dynamicPIDInput.PID.FilterCoefficient,
                    Proportional = dynamicPIDInput.PID.Proportional,
                    Integral = dynamicPIDInput.PID.Integral,
                    Differential = dynamicPIDInput.PID.Differential
                };

                // Here ObjectId is the entity measured by the PID input, unlike the
                // equipment-constraint path, which uses the regulation node or the link.
                var rtcInput = new RTCPIDInput
                {
                    ObjectId = dynamicPIDInput.Entity.UniqueIdentifier,
                    PID = pidParameter,
                    Samples = controlRules.Select(p => new Sample
                    {
                        Time = p.StartTime,
                        Value = p.Value
                    }).ToArray()
                };

                // This validates the input type and the bounds before RangeType is set. Inputs
                // that are neither depth nor flow therefore throw here, and never reach the
                // branches below with RangeType unset.
                SetRTCPIDInputMinAndMaxValueIfDefined(link, rtcInput, dynamicPIDInput);

                if (dynamicPIDInput is DynamicRuleInputDepth)
                {
                    rtcInput.RangeType = RangeType.Water_Level;
                }
                else if (dynamicPIDInput is DynamicRuleInputFlow)
                {
                    rtcInput.RangeType = RangeType.Flow;
                }

                return rtcInput;
            }

            return null;
        }

        /// <summary>
        /// Explicit Min and Max on the PID input take precedence, and each missing one falls back
        /// independently to the link's height bounds for depth or flow bounds for flow. Example:
        /// Min 1.0 given and Max unset on a depth input with MaxHeight 0.5 gives max 0.5 and
        /// throws, because the maximum must be strictly greater; equal bounds also throw. If either
        /// bound is null, no comparison is made.
        /// </summary>
        private static void SetRTCPIDInputMinAndMaxValueIfDefined(ICMLink link, RTCPIDInput pidInput, DynamicPIDInput dynamicPIDInput)
        {
            if (link == null)
                throw new InvalidOperationException("Control rule link cannot be null.");

            if (!(dynamicPIDInput is DynamicRuleInputDepth || dynamicPIDInput is DynamicRuleInputFlow))
            {
                throw new InvalidOperationException("Unexpected control rule input type '" + dynamicPIDInput.GetType().FullName + "'.");
            }
            else if (!(link is ICMDynamicControlableLink))
                throw new InvalidOperationException("Control rule input has an unexpected regulated entity '" + dynamicPIDInput.Entity.Name + "'.");

            var dynamicControlableLink = link as ICMDynamicControlableLink;

            double? minimumValue = dynamicPIDInput.Min ?? GetMinimumValueFromModelEntity(dynamicPIDInput, dynamicControlableLink);
            double? maximumValue = dynamicPIDInput.Max ?? GetMaximumValueFromModelEntity(dynamicPIDInput, dynamicControlableLink);

            if (minimumValue != null && maximumValue != null && maximumValue <= minimumValue)
                throw new InvalidOperationException($"Invalid Min/Max '{minimumValue.Value}/{maximumValue.Value}' : maximum value must be greater than minimum value.");

            pidInput.Min = minimumValue;
            pidInput.Max = maximumValue;
        }

        /// <summary>
        /// Returns the link's MaxHeight for depth inputs, MaxFlow for flow inputs, and null for any
        /// other input kind.
        /// </summary>
        private static double? GetMaximumValueFromModelEntity(DynamicPIDInput dynamicPIDInput, ICMDynamicControlableLink dynamicControlableLink)
        {
            double? maximumValue = null;

            if (dynamicPIDInput is DynamicRuleInputDepth)
            {
                maximumValue = dynamicControlableLink.MaxHeight;
            }
            if (dynamicPIDInput is DynamicRuleInputFlow)
            {
                maximumValue = dynamicControlableLink.MaxFlow;
            }

            return maximumValue;
        }

        /// <summary>
        /// Returns the link's MinHeight for depth inputs, MinFlow for flow inputs, and null for any
        /// other input kind.
        /// </summary>
        private static double? GetMinimumValueFromModelEntity(DynamicPIDInput dynamicPIDInput, ICMDynamicControlableLink dynamicControlableLink)
        {
            double? minimumValue = null;
            if (dynamicPIDInput is DynamicRuleInputDepth)
            {
                minimumValue = dynamicControlableLink.MinHeight;
            }
            if (dynamicPIDInput is DynamicRuleInputFlow)
            {
                minimumValue = dynamicControlableLink.MinFlow;
            }

            return minimumValue;
        }
    }
}
