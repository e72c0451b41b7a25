/*
 * One forecast filter entry, pairing a TimeSpan period with an integer frequency; both values are
 * persisted, serialized and marked for positive-value checking.
 */
namespace FendaVia.Influx.ICM.Entities
{
	using FendaVia.Em2s;
	using FendaVia.Em2s.Configuration;
	using System;
	using System.Runtime.Serialization;

	[DataContract(Namespace = Consts.DataContractNamespace)]
	[LocalizableDisplayName(typeof(ICMResources), "ForecastFilter")]
	public class ForecastFilterInput
	{
		public ForecastFilterInput()
		{ }

		/// <summary>
		/// ForecastFilter.Validate sorts entries by this period and takes the shortest one as its
		/// baseline.
		/// </summary>
		[LocalizableDisplayName(typeof(ICMResources), "PeriodFilter")]
		[ConfigurationPersistable]
		[PositiveValue(false)]
		[DataMember]
		public TimeSpan Period { get; set; }
		
		/// <summary>
		/// Compared against the baseline entry's frequency; a lower value at a longer period is
		/// reported as an error.
		/// </summary>
		[LocalizableDisplayName(typeof(ICMResources), "FilterFrequency")]
		[ConfigurationPersistable]
		[PositiveValue(false)]
		[DataMember]
		public int Frequency { get; set; }
	}
}
