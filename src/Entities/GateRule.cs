/*
 * Link rule for sluices. Besides the base checks, version validation requires the sluice's
 * regulator type to be VSGATE.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Entities;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
    [DataContract(Name = "ICMGateRule", Namespace = "http://schemas.fendavia.example/influx/icm/1.0.0")]
    [LocalizableDisplayName(typeof(ICMResources), "GateRule")]
    public class GateRule : DynamicLinkRule<Sluice>
	{
        public override RTCRuleType RTCRuleType { get { return RTCRuleType.GATE; } }

		/// <summary>
		/// The type check runs only when a Sluice with the referenced Id is among the given
		/// entities. If two entities share that Id, SingleOrDefault throws.
		/// </summary>
		protected override void OnValidateVersionContext(ReadOnlyCollection<IEntityBase> entities, ICollection<ObjectValidationError> errors)
		{
			base.OnValidateVersionContext(entities, errors);

			if (LinkReference != null)
			{
				//Sluice associated with the rule
				var sluice = entities.OfType<Sluice>().SingleOrDefault(e => e.Id == LinkReference.Id);
				if (sluice != null)
				{
					//Regulator of the sluice
					if (Link.Type != TypeLink.VSGATE)
					{
						// The required type name VSGATE is passed as the format argument of the
						// localized message.
						string errorMessage = string.Format(CultureInfo.InvariantCulture, ICMResources.RegulatorNotValide, "VSGATE");
						errors.Add(new ObjectValidationError(ObjectValidationErrorType.Error, errorMessage));
					}
				}
			}
		}
	}
}
