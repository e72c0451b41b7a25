// Stand-in for the platform's data-sample helper.
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.TimeSeries;

public static class InfluxDataSampleHelper
{
    /// <summary>A raw (valid, not missing) sample.</summary>
    public static DataSample<T> CreateRaw<T>(DateTime time, T value) => new DataSample<T>(time, value);
}
