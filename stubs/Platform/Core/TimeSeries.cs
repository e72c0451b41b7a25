// Stand-in for the platform's time series: samples kept in memory, series, references to
// embedded series, and the quantity attributes.
using System.Collections.ObjectModel;

namespace FendaVia.Em2s.TimeSeries;

public static class StandardQuantities
{
    public const string Flow = "Flow";
    public const string WaterLevel = "WaterLevel";
    public const string Velocity = "Velocity";
    public const string Volume = "Volume";
    public const string PumpState = "PumpState";
    public const string Position = "Position";
    public const string GW_FLOW1D_NODE_DEPTH = "GW_FLOW1D_NODE_DEPTH";
    public const string GW_FLOW1D_NODE_VOLUME = "GW_FLOW1D_NODE_VOLUME";
    public const string GW_FLOW1D_NODE_ELEVATION = "GW_FLOW1D_NODE_ELEVATION";
    public const string GW_FLOW1D_NODE_INFLOW = "GW_FLOW1D_NODE_INFLOW";
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class StandardInfluxQuantityAttribute : Attribute
{
    public StandardInfluxQuantityAttribute(string quantity)
    {
    }
}

[AttributeUsage(AttributeTargets.Property)]
public sealed class ShowTimeSeriesInHierarchyAttribute : Attribute
{
}

public interface ITimeSeriesBase
{
}

public class Quantity
{
    public Quantity(string name)
    {
    }
}

/// <summary>One value at one time; a sample can be invalid or missing.</summary>
public class DataSample<T>
{
    public DataSample(DateTime time, T value, bool isValid = true, bool isMissing = false)
    {
        Time = time;
        Value = value;
        IsValid = isValid;
        IsMissing = isMissing;
    }

    public DateTime Time { get; }

    public T Value { get; }

    public bool IsValid { get; }

    public bool IsMissing { get; }

    public bool IsValidAndNotMissing() => IsValid && !IsMissing;

    public bool IsNotMissing() => !IsMissing;

    public DataSample<T> DuplicateWithValue(T value) => new DataSample<T>(Time, value, IsValid, IsMissing);
}

public interface IScalarTimeSeriesSource
{
    /// <summary>Stores the samples; a later sample at the same time replaces the earlier.</summary>
    void SaveDataSamples(ReadOnlyCollection<DataSample<double>> samples, DateTime forecastTime);

    /// <summary>Every stored sample, by time.</summary>
    IReadOnlyList<DataSample<double>> GetDataSamples();
}

internal sealed class MemoryScalarTimeSeriesSource : IScalarTimeSeriesSource
{
    private readonly SortedDictionary<DateTime, DataSample<double>> samples = new SortedDictionary<DateTime, DataSample<double>>();

    public void SaveDataSamples(ReadOnlyCollection<DataSample<double>> samples, DateTime forecastTime)
    {
        foreach (var sample in samples)
        {
            this.samples[sample.Time] = sample;
        }
    }

    public IReadOnlyList<DataSample<double>> GetDataSamples() => samples.Values.ToList();
}

public class ScalarTimeSeries
{
    public ScalarTimeSeries(string name = null, Quantity quantity = null)
    {
        Name = name;
        Quantity = quantity;
    }

    public string Name { get; }

    public Quantity Quantity { get; }

    public IScalarTimeSeriesSource Source { get; } = new MemoryScalarTimeSeriesSource();

    /// <summary>Every stored sample, by time.</summary>
    public IReadOnlyList<DataSample<double>> Samples => Source.GetDataSamples();

    /// <summary>Stores one valid value at the time.</summary>
    public void SetValue(DateTime time, double value)
    {
        Source.SaveDataSamples(new ReadOnlyCollection<DataSample<double>>(new[] { new DataSample<double>(time, value) }), time);
    }

    /// <summary>The sample at the latest time at or before the time, or null.</summary>
    public DataSample<double> GetDataSample(DateTime time) => Samples.LastOrDefault(s => s.Time <= time);

    /// <summary>The valid sample at the latest time at or before the time, or null.</summary>
    public DataSample<double> GetValidDataSample(DateTime time) => Samples.LastOrDefault(s => s.Time <= time && s.IsValid);

    /// <summary>The samples from start to end (both included).</summary>
    public IEnumerable<DataSample<double>> GetBestDataSamples(DateTime start, DateTime end, bool includePreviousSample)
        => Samples.Where(s => s.Time >= start && s.Time <= end).ToList();
}

/// <summary>A reference to a series, which can be embedded in (owned by) the entity.</summary>
public class ScalarTimeSeriesReference
{
    public ScalarTimeSeriesReference(bool embedded = false)
    {
    }

    public ScalarTimeSeries Instance { get; set; }

    /// <summary>Creates a series of that name when asked and there is none; removes the series when not asked.</summary>
    public void CreateOrDeleteEmbeddedTimeSeries(string name, bool create)
    {
        if (create)
        {
            Instance ??= new ScalarTimeSeries(name);
        }
        else
        {
            Instance = null;
        }
    }
}
