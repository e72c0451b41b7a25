/*
 * Holds the shared state for turning control rules into RTC regulators for one ICM model: the
 * entity store, the model, an optional UTC forecast time, a list of collected rules and a
 * simulation end time that is set after construction. GetLink resolves a link identifier against
 * the model's child links and accepts only controllable links. The two filter methods split rules
 * around the forecast time, so together they cover every rule exactly once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Influx.Execution;
using FendaVia.Influx.ICM.Entities;
using FendaVia.Influx.Model.Hydraulic;

namespace FendaVia.Influx.ICM.Execution
{
    public class ControlRuleToRtcRegulatorConversionContext
    {
        private readonly IExecutionEntityStore entityStore;
        private readonly ICMModel model;

        public ControlRuleToRtcRegulatorConversionContext(
            IExecutionEntityStore entityStore,
            DateTime? forecastTime,
            ICMModel model)
        {
            entityStore.IsNotNull();

            // The forecast time is optional, and it is checked to be UTC only when it is given.
            if (forecastTime != null)
            {
                forecastTime.IsUtcDateTime();
            }

            ForecastTime = forecastTime;
            this.entityStore = entityStore;
            this.model = model;
            ControlRules = new List<ControlRuleBase>();
        }

        public DateTime? ForecastTime { get; }

        public IList<ControlRuleBase> ControlRules { get; }

        /// <summary>
        /// The simulation end time. This time cannot be provided using constructor because it will be know before to create the file.
        /// </summary>
        public DateTime SimulationEndTime { get; set; }

        /// <summary>
        /// Finds the model's child link with this unique identifier. SingleOrDefault throws if two
        /// links share the identifier. A missing link and a link that is not an ICMControlableLink
        /// each raise InvalidOperationException.
        /// </summary>
        public ICMControlableLink GetLink(string linkId)
        {
            linkId.IsNotNullOrWhiteSpace(nameof(linkId));

            var link = entityStore
                .GetChildren<ICMLink>(model)
                .SingleOrDefault(l => l.UniqueIdentifier == linkId);

            if (link == null)
                throw new InvalidOperationException($"Link '{linkId}' was not found in the model.");

            if (!(link is ICMControlableLink controlableLink))
                throw new InvalidOperationException($"Link '{linkId}' of type '{link.GetType().FullName}' cannot be regulated.");

            return controlableLink;
        }

        public DynamicControlRule GetControlRuleEntity(Guid entityId)
        {
            return entityStore.GetEntity<DynamicControlRule>(entityId);
        }

        /// <summary>
        /// Without a forecast time, no rule counts as forecast. Otherwise a rule is forecast only
        /// if it ends strictly after the forecast time. For example, with a forecast time of 12:00,
        /// a rule ending at 12:01 is forecast.
        /// </summary>
        public IEnumerable<ControlRuleBase> FilterForecastRules(IEnumerable<ControlRuleBase> rules)
        {
            if (ForecastTime == null)
                return Array.Empty<ControlRuleBase>();

            return rules
                .Where(r => r.EndTime > ForecastTime.Value);
        }

        /// <summary>
        /// This is the complement of FilterForecastRules. Without a forecast time every rule is
        /// hindcast, and a rule ending exactly at the forecast time, such as 12:00, is hindcast.
        /// </summary>
        public IEnumerable<ControlRuleBase> FilterHindcastRules(IEnumerable<ControlRuleBase> rules)
        {
            if (ForecastTime == null)
                return rules;

            return rules
                .Where(r => r.EndTime <= ForecastTime.Value);
        }
    }
}
