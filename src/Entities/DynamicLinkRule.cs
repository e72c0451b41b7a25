/*
 * Generic base for control rules tied to one link of type TICMEntity. It stores the link as a
 * serialized entity reference and exposes it typed, and as plain ICMLink through IDynamicLinkRule.
 * On save it sets the rule's Parent to the parent of its link. Validation in the version context
 * reports a rule whose Parent is still null.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
	[DataContract(Name = "DynamicLinkRule{0}", Namespace = "http://schemas.fendavia.example/influx/icm/1.0.0")]
	[LocalizableDisplayName(typeof(ICMResources), "DynamicLinkRule")]
	public abstract class DynamicLinkRule<TICMEntity> : DynamicControlRule, IDynamicLinkRule where TICMEntity : ICMLink
	{
		public DynamicLinkRule()
		{
			// Link reads and writes Instance on this reference, so the reference must exist before
			// any access.
			LinkReference = new EntityReference<TICMEntity>();
		}

		/// <summary>
		/// Gives callers that only know IDynamicLinkRule the typed link, viewed as ICMLink.
		/// </summary>
		ICMLink IDynamicLinkRule.ICMLink
		{
			get
			{
				return Link;
			}
		}

		[RequiredEntityReference]
		[DataMember(Name = "Link")]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "ICMLink")]
		protected EntityReference<TICMEntity> LinkReference { get; set; }
		public TICMEntity Link
		{ get { return LinkReference.Instance; } set { LinkReference.Instance = value; } }

		/// <summary>
		/// Each concrete rule returns its own fixed rule kind, for example GATE, PUMP or WEIR.
		/// </summary>
		public abstract RTCRuleType RTCRuleType { get; }

		protected override void OnValidateVersionContext(ReadOnlyCollection<IEntityBase> entities, ICollection<ObjectValidationError> errors)
		{
			base.OnValidateVersionContext(entities, errors);
			if (Parent == null)
			{
				var errorMessage = string.Format(CultureInfo.InvariantCulture, ICMResources.ParentIsNull);
				errors.Add(new ObjectValidationError(ObjectValidationErrorType.Error, errorMessage));
			}
		}

		protected override void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
		{
			base.OnSaveInfluxEntity(context);

			var repo = context.Repository;
			// Parent is set only when the reference has an Id, the repository returns that link,
			// and the link has a parent. Otherwise Parent keeps its previous value.
			if (LinkReference != null)
			{
				if (LinkReference.Id.HasValue)
				{
					var link = repo.Get<ICMLink>(LinkReference.Id.Value);
					if (link != null)
					{
						var parent = repo.GetParent<InfluxEntity>(link);
						if (parent != null)
						{
							Parent = parent;
						}
					}
				}
			}
		}
	}
}
