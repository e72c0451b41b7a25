/*
 * Node subtype with no members beyond ICMNode, so it has ICMNode's series, flags and save
 * behaviour.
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
	[LocalizableDisplayName(typeof(ICMResources), "Outfall")]
	public class Outfall : ICMNode
	{
	
	}
}
