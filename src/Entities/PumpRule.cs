/*
 * Link rule for pumps. Besides the base checks, validation requires both the hindcast and the
 * forecast input to be DynamicInputTimeSeries.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
	[DataContract(Namespace = "http://schemas.fendavia.example/influx/icm/1.0.0")]
	[LocalizableDisplayName(typeof(ICMResources), "PumpRule")]
	public class PumpRule : DynamicLinkRule<Pump>
	{
		public override RTCRuleType RTCRuleType { get { return RTCRuleType.PUMP; } }

		protected override void OnValidate(IObjectValidationContext context)
		{
			base.OnValidate(context);

			// A null input also fails the is test. A rule with a missing input therefore gets this
			// error in addition to the base EmptyHindcast or EmptyForecast error.
			if (!(HindcastInput is DynamicInputTimeSeries)
				|| !(ForecastInput is DynamicInputTimeSeries))
			{
				string errorMessage = string.Format(ICMResources.InvalidPumpRuleInput, ICMResources.DynamicInputTimeSeries);
				context.AddError(new ObjectValidationError(ObjectValidationErrorType.Error, errorMessage));
			}
		}
	}
}
