/*
 * Converts dynamic control rules into hydraulic model control rules over a start-to-end window,
 * with an optional forecast time, and converts control rules into RTC regulators.
 */
namespace FendaVia.Influx.ICM.Execution
{
    using System;
    using System.Collections.Generic;
    using FendaVia.ICM.Execution;
    using FendaVia.Influx.Model.Hydraulic;

    public interface IControlRuleConverter
    {
        IEnumerable<ControlRuleBase> ConvertIcmControlRuleIntoHydraulicModelControlRule(
            DateTime? forecastTime,
            DateTime startTime,
            DateTime endTime,
            IEnumerable<ICM.Entities.DynamicControlRule> dynamicControlRules);

        IEnumerable<RTCRegulator> ConvertControlRuleIntoRTCRegulator(ControlRuleToRtcRegulatorConversionContext context);
    }
}
