/*
 * Concrete scalar input with no members of its own beyond ICMScalarInput. PumpRule requires this
 * type for both its hindcast and its forecast input.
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
	[LocalizableDisplayName(typeof(ICMResources), "DynamicInputTimeSeries")]
	public class DynamicInputTimeSeries : ICMScalarInput
	{
	}
}
