/*
 * Abstract base for control rules. Each rule holds a hindcast input, a forecast input and an
 * optional condition, which is a condition series plus a target value. ConditionIsVerified reads
 * that series at a given time. OnValidate reports each input that is missing.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Entities;
using System;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
	[DataContract(Name = "DynamicControlRule", Namespace = "http://schemas.fendavia.example/influx/icm/1.0.0")]
	public abstract class DynamicControlRule : InfluxEntity
	{
		public DynamicControlRule()
		{
			// The reference is created here so the ConditionTimeSeries wrapper can use Instance
			// without a null check.
			ConditionTimeSeriesReference = new ScalarTimeSeriesReference();
		}

		[DataMember]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "Hindcast")]
		public ICMScalarInput HindcastInput { get; set; }
		[DataMember]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "Forecast")]
		public ICMScalarInput ForecastInput { get; set; }
		[DataMember]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "ConditionValue")]
		public double ConditionValue { get; set; }
		[ShowTimeSeriesInHierarchy]
		public ScalarTimeSeries ConditionTimeSeries { get { return ConditionTimeSeriesReference.Instance; } set { ConditionTimeSeriesReference.Instance = value; } }

		/// <summary>
		/// The public ConditionTimeSeries wrapper reads and writes through this reference, and this
		/// reference is what gets serialized.
		/// </summary>
		[DataMember(Name = "ConditionTimeSeries")]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "ConditionTimeSeries")]
		private ScalarTimeSeriesReference ConditionTimeSeriesReference { get; set; }

		/// <summary>
		/// With no condition series the rule counts as active at any time. Otherwise the sample
		/// valid at that time must exist, must not be missing and must equal ConditionValue
		/// exactly. With ConditionValue 1, a sample of 1.0 passes and 0.999 fails.
		/// </summary>
		public bool ConditionIsVerified(DateTime time)
		{
			if (ConditionTimeSeries != null)
			{
				DataSample<double> conditionTimeSeriesValue = ConditionTimeSeries.GetValidDataSample(time);
				return conditionTimeSeriesValue != null && conditionTimeSeriesValue.IsNotMissing() && conditionTimeSeriesValue.Value == ConditionValue;
			}
			return true;
		}

		protected override void OnValidate(IObjectValidationContext context)
		{
			base.OnValidate(context);
			// Each input is checked on its own, so a rule missing both inputs gets two errors.
			if (HindcastInput == null)
			{
				context.AddError(new ObjectValidationError(ObjectValidationErrorType.Error, ICMResources.EmptyHindcast));
			}
			if (ForecastInput == null)
			{
				context.AddError(new ObjectValidationError(ObjectValidationErrorType.Error, ICMResources.EmptyForecast));
			}
		}
	}
}
