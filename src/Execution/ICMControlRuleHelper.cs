/*
 * Static helpers that map ICM entities onto RTC regulator data. CreateControlRule chooses a
 * concrete rule class from the kind of scalar input. Every rule gets the same priority and the
 * link's identifier, and is tagged with the control rule entity's Id. CreateRtcRegulator copies a
 * controllable link's settings into a regulator and adds fixed defaults. GetControlRuleType and
 * ConvertType map link classes and rule types onto the same three regulator types, so a GATE rule
 * and a Sluice link both give OrificeRadialGate. ConvertGatePosition adjusts positions only for
 * weirs.
 */
using System;
using FendaVia.Em2s;
using FendaVia.ICM;
using FendaVia.Influx.ICM.Entities;
using FendaVia.ICM.Execution;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Model.Hydraulic;

namespace FendaVia.Influx.ICM.Execution
{
    public static class ICMControlRuleHelper
    {
        /// <summary>
        /// These defaults are applied to every regulator built by CreateRtcRegulator.
        /// </summary>
        internal const bool OverrideOtherControlDefault = true;
        internal const double DistanceDownStreamDefault = 0;

        public static ControlRuleBase CreateControlRule(ICMScalarInput input,
                                                        DynamicControlRule controlRule,
                                                        InfluxPeriodInterval interval,
                                                        double value)
        {
            input.IsNotNull(nameof(input));
            controlRule.IsNotNull(nameof(controlRule));

            // pid is null unless the input is a DynamicPIDInput. Only the depth branch reads it,
            // taking its entity's unique identifier as the rule's extra argument.
            var pid = input as DynamicPIDInput;
            // This cast throws InvalidCastException when the control rule does not implement
            // IDynamicLinkRule.
            var linkId = ((IDynamicLinkRule)controlRule).ICMLink.UniqueIdentifier;

            // Input types that match none of the three cases raise NotSupportedException, with the
            // input formatted into the message.
            switch (input)
            {
                case DynamicRuleInputFlow _:
                    return new FlowControlRule(
                        linkId,
                        interval,
                        Consts.AquadvancedControlRulePriority,
                        value).WithControlRuleEntityId(controlRule.Id);
                case DynamicRuleInputDepth _:
                    return new WaterLevelControlRule(
                        linkId,
                        interval,
                        Consts.AquadvancedControlRulePriority,
                        value,
                        pid.Entity.UniqueIdentifier).WithControlRuleEntityId(controlRule.Id);
                case DynamicInputTimeSeries _:
                    return new TimeControlRule(
                        linkId,
                        interval,
                        Consts.AquadvancedControlRulePriority,
                        value).WithControlRuleEntityId(controlRule.Id);
                default:
                    throw new NotSupportedException(StringHelper.FormatInvariantCulture(ICMResources.RTCRuleTypeNotSupported,
                        input));
            }
        }

        /// <summary>
        /// The rules array must be non-null and free of null items. It is stored as the regulator's
        /// Inputs, and the regulator's Id is the link's unique identifier.
        /// </summary>
        public static RTCRegulator CreateRtcRegulator(ICMControlableLink link,
                                                      RegulatorType type,
                                                      RTCInput[] rules)
        {
            link.IsNotNull(nameof(link));
            rules.IsNotNull(nameof(rules));
            rules.AllItemsAreNotNull(nameof(rules));

            return new RTCRegulator
            {
                Id = link.UniqueIdentifier,
                OverrideOtherControl = OverrideOtherControlDefault,
                InitialValue = link.InitialValue,
                ThresholdValue = link.ThresholdValue,
                RatesChangePositive = link.RatesChangePositive,
                RatesChangeNegative = link.RatesChangeNegative,
                DistanceDownStream = DistanceDownStreamDefault,
                Type = type,
                Inputs = rules
            };
        }

        /// <summary>
        /// Weir maps to WeirSillLevel, Sluice to OrificeRadialGate and the entities' Pump to
        /// PumpStationSetpoint. Any other controllable link raises InvalidOperationException naming
        /// its identifier and type.
        /// </summary>
        public static RegulatorType GetControlRuleType(ICMControlableLink link)
        {
            link.IsNotNull(nameof(link));

            switch (link)
            {
                case Weir _:
                    return RegulatorType.WeirSillLevel;
                case Sluice _:
                    return RegulatorType.OrificeRadialGate;
                case FendaVia.Influx.ICM.Entities.Pump _:
                    return RegulatorType.PumpStationSetpoint;
                default:
                    throw new InvalidOperationException(
                        $"Unexpected link '{link.UniqueIdentifier}' type '{link.GetType().FullName}'");
            }
        }

        /// <summary>
        /// Rule types other than GATE, WEIR and PUMP raise NotSupportedException with the type name
        /// in general format.
        /// </summary>
        public static RegulatorType ConvertType(RTCRuleType type)
        {
            switch (type)
            {
                case RTCRuleType.GATE:
                    return RegulatorType.OrificeRadialGate;
                case RTCRuleType.WEIR:
                    return RegulatorType.WeirSillLevel;
                case RTCRuleType.PUMP:
                    return RegulatorType.PumpStationSetpoint;
                default:
                    throw new NotSupportedException(
                        StringHelper.FormatInvariantCulture(
                        ICMResources.RTCRuleTypeNotSupported,
                        type.ToString("G")));
            }
        }

        /// <summary>
        /// Only weirs are converted, and gate is read only in that case. For a TopSeuil opening, a
        /// value in meter NGF is kept. Otherwise the weir's MinPosition is added: value 0.5 with
        /// MinPosition 10 gives 10.5. For any other opening, a value in meter NGF has the gate's
        /// LowInvert subtracted: 12 with LowInvert 10 gives 2. A value not in meter NGF is kept.
        /// </summary>
        public static double ConvertGatePosition(double value,
                                                 ICMControlableLink link,
                                                 Gate gate,
                                                 bool isPatrimonialGatePositionInMeterNgf)
        {
            if (!(link is Weir weir))
                return value;

            if (gate.OpeningDirection == OpeningDirectionEnum.TopSeuil)
            {
                if (isPatrimonialGatePositionInMeterNgf)
                    return value;

                // Will convert to bottom.
                return value + weir.MinPosition;
            }

            if (isPatrimonialGatePositionInMeterNgf)
                return value - gate.LowInvert;

            return value;
        }
    }
}
