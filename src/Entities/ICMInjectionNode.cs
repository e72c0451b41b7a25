/*
 * Configures a scalar model input that injects values from an ICMNode, scaled by a ratio. The node
 * is held through an EntityReference: the public Node property reads and writes that reference's
 * Instance, while the private reference is what gets serialized under the name "Node" and
 * persisted. Validation delegates entirely to
 * InfluxConfigurationHelper.CheckEntityReferenceIsNotNull with this reference.
 */
namespace FendaVia.Influx.ICM.Entities
{
	using FendaVia.Em2s;
	using FendaVia.Em2s.Configuration;
	using FendaVia.Influx.Entities;
	using System.Collections.Generic;
	using System.Runtime.Serialization;

	[DataContract(Namespace = Consts.DataContractNamespace)]
	[LocalizableDisplayName(typeof(ICMResources), "ICMInjection")]
	public class ICMInjectionNode : ModelScalarInput, IValidatableObject
	{
		public ICMInjectionNode() 
		{
			this.UseDefaultvalue = false;
			this.Aggregation = ModelInputAggregation.None;
			this.InputDataType = ModelInputDataSamplesTypes.None; // For scalar type inputs this must be None
			// Created here so that the Node getter and setter have a reference to dereference on a
			// freshly constructed object.
			this.NodeReference = new EntityReference<ICMNode>();
			this.Ratio = 1;
		}

		public ICMNode Node
		{
			get => this.NodeReference.Instance;

			set => this.NodeReference.Instance = value;

		}

		[LocalizableDisplayName(typeof(ICMResources), "Node")]
		[DataMember(Name = "Node")]
		[ConfigurationPersistable]
		private EntityReference<ICMNode> NodeReference { get;  set; }

		[ConfigurationPersistable]
		[PositiveValue(false)]
		[DataMember]
		[LocalizableDisplayName(typeof(ICMResources), "Ratio")]
		public double Ratio { get; set; }

		[ConfigurationPersistable()]
		[DataMember]
		[LocalizableDisplayName(typeof(ICMResources), "RemoveConstantValue")]
		public bool RemoveConstantValue { get; set; }

		[ConfigurationPersistable]
		[DataMember]
		[LocalizableDisplayName(typeof(ICMResources), "UseDiscreteMode")]
		public bool UseDiscreteMode { get; set; }

		IEnumerable<ObjectValidationError> IValidatableObject.Validate()
		{
			return InfluxConfigurationHelper.CheckEntityReferenceIsNotNull(this, this.NodeReference);
		}
	}
}
