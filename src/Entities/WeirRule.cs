/*
 * Link rule for weirs. Besides the base checks, validation requires the weir's regulator type to
 * be VCWEIR or VWWEIR. Any exception raised while checking is turned into a validation error.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
	[DataContract(Name = "ICMWeirRule", Namespace = "http://schemas.fendavia.example/influx/icm/1.0.0")]
	[LocalizableDisplayName(typeof(ICMResources), "WeirRule")]
	public class WeirRule : DynamicLinkRule<Weir>
	{
        public override RTCRuleType RTCRuleType { get { return RTCRuleType.WEIR; } }

		/// <summary>
		/// Looks up the weir with the referenced Id in the entity store. If several weirs share
		/// that Id, SingleOrDefault throws, and that exception is caught below.
		/// </summary>
		protected override void OnValidate(IConfigurationVersionObjectValidationContext context)
		{
			base.OnValidate(context);

			try
			{
				if (LinkReference != null)
				{
					//Weir associated with the rule
					var weir = context.EntityStore.OfType<Weir>().SingleOrDefault(e => e.Id == LinkReference.Id);
					// No weir with that Id in the store means no type check.
					if (weir != null)
					{
						//Regulator of the weir
						TypeLink regulatorType = weir.Type;
						// A weir of any other type gets one error, whose message lists both
						// allowed type names.
						if (regulatorType != TypeLink.VCWEIR && regulatorType != TypeLink.VWWEIR)
						{
							string errorMessage = string.Format(CultureInfo.InvariantCulture, ICMResources.RegulatorNotValide, "VCWEIR,VWWEIR");
							context.AddError(new ObjectValidationError(ObjectValidationErrorType.Error, errorMessage));
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The exception becomes a validation error for this rule instead of ending the
				// validation.
				context.AddValidationExceptionError(this, ex);
			}
		}
	}
}
