/*
 * Wraps a single ICMRunUserParameters value in a data contract so it can be serialized and shown
 * under a localized display name.
 */
namespace FendaVia.Influx.ICM.Entities
{
	using FendaVia.Em2s;
	using FendaVia.Influx.ICM.Execution;
	using System.Runtime.Serialization;

	[DataContract(Name = "EntityGeneratorHack", Namespace = Consts.DataContractNamespace)]
	public class EntityGeneratorHack
	{
		[DataMember]
		[LocalizableDisplayName(typeof(ICMResources), "HackProperty")]
		public ICMRunUserParameters ICMRunUserParameters { get; set; }
	}
}
