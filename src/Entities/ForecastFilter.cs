/*
 * Holds an on/off switch and a list of period/frequency inputs, and checks that list for
 * consistency. Validate sorts the inputs by period and reports one error for each later input
 * whose frequency is below that of the shortest-period input. Each comparison is against that
 * first input, not against the neighbouring one.
 */
namespace FendaVia.Influx.ICM.Entities
{
	using FendaVia.Em2s;
	using FendaVia.Em2s.Configuration;
	using System.Collections.Generic;
	using System.Linq;
	using System.Runtime.Serialization;

	[DataContract(Namespace = Consts.DataContractNamespace)]
	[LocalizableDisplayName(typeof(ICMResources), "ForecastFilter")]
	public class ForecastFilter : IValidatableObject
	{
		public ForecastFilter()
		{
			this.Enable = false;
			this.Inputs = new List<ForecastFilterInput>();
		}

		[LocalizableDisplayName(typeof(ICMResources), "Enable")]
		[ConfigurationPersistable]
		[DataMember]
		public bool Enable { get; set; }

		[LocalizableDisplayName(typeof(ICMResources), "ForecastFilter")]
		[ConfigurationPersistable]
		[PositiveValue(decimalIsDefaultValuePermitted: false)]
		[DataMember]
		public List<ForecastFilterInput> Inputs { get; set; }

		public IEnumerable<ObjectValidationError> Validate()
		{
			var errors = new List<ObjectValidationError>();

			// An empty list yields no errors, and a single input is only the baseline, so it also
			// yields none.
			if (this.Inputs.Count > 0)
			{
				// Example: inputs (1h, 10) and (2h, 5) sort with 1h first; 5 is less than 10, so
				// one error names 2h and 10.
				var inputs = this.Inputs.OrderBy(e => e.Period);
				var first = inputs.First();
				foreach (var next in inputs.Skip(1))
				{
					if (next.Frequency < first.Frequency)
					{
						errors.Add(new ObjectValidationError(ObjectValidationErrorType.Error, StringHelper.FormatCurrentCulture(ICMResources.InvalidFrequency, next.Period, first.Frequency)));
					}
				}
			}

			return errors;
		}
	}
}
