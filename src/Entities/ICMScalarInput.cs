/*
 * Abstract base for the model's scalar inputs, adding an aggregation period to ModelScalarInput.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Influx.Entities;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
	[DataContract(Name = "ICMScalarInput", Namespace = "http://schemas.fendavia.example/influx/icm/1.0.0")]
	[LocalizableDisplayName(typeof(ICMResources), "ICMScalarInput")]
	public abstract class ICMScalarInput : ModelScalarInput
	{
		public ICMScalarInput()
		{
			// Every input starts with a one-minute aggregation period until it is configured
			// otherwise.
			AggregationPeriod = TimeSpan.FromMinutes(1);
		}

		[DataMember]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "AggregationPeriod")]
		public TimeSpan AggregationPeriod { get; set; }
	}
}
