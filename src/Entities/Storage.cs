/*
 * Node subtype that adds a storage table as a rectangular two-dimensional array. Only this class
 * or subclasses can set it.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.ICM.Entities
{
	[DataContract(Namespace = "http://schemas.fendavia.example/influx/icm/1.0.0")]
	[LocalizableDisplayName(typeof(ICMResources), "Storage")]
	public class Storage : ICMNode
	{
		/// <summary>
		/// Persisted with the configuration but not a data member of the contract.
		/// </summary>
		[ConfigurationPersistable]
		public double[,] StorageArray { get; protected set; }
	}
}
