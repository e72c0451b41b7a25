// Stand-in for the platform's client values: samples formatted for display.
using System.Globalization;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Runtime.Client;

public class FormattedDataSample
{
    public FormattedDataSample(DateTime time, double? value, string formattedTime, string formattedValue)
    {
        Time = time;
        Value = value;
        FormattedTime = formattedTime;
        FormattedValue = formattedValue;
    }

    public DateTime Time { get; }

    public double? Value { get; }

    public string FormattedTime { get; }

    public string FormattedValue { get; }
}

public interface IFormattedDataSampleConverter
{
    FormattedDataSample GetFormattedDataSample(ScalarTimeSeries timeSeries, DataSample<double> sample);
}

/// <summary>Formats the value with up to three decimals and the time as ISO 8601, in the invariant culture.</summary>
public class FormattedDataSampleConverter : IFormattedDataSampleConverter
{
    public FormattedDataSample GetFormattedDataSample(ScalarTimeSeries timeSeries, DataSample<double> sample)
    {
        var time = sample.Time.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        return new FormattedDataSample(sample.Time, sample.Value, time, sample.Value.ToString("0.###", CultureInfo.InvariantCulture));
    }
}

/// <summary>A value at one time as a client shows it; empty when there is no value.</summary>
public class ClientInstantValue
{
    public ClientInstantValue(FormattedDataSample sample)
    {
        Time = sample.Time;
        Value = sample.Value;
        FormattedTime = sample.FormattedTime;
        FormattedValue = sample.FormattedValue;
    }

    private ClientInstantValue(DateTime time)
    {
        Time = time;
        FormattedTime = string.Empty;
        FormattedValue = string.Empty;
    }

    public DateTime Time { get; }

    public double? Value { get; }

    public string FormattedTime { get; }

    public string FormattedValue { get; }

    public bool IsEmpty => Value == null;

    public static ClientInstantValue CreateEmptyWithTime(DateTime time) => new ClientInstantValue(time);
}
