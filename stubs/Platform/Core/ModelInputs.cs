// Stand-in for the platform's model inputs: a scalar input reads a source series at each step
// of a query.
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Entities;

public enum ModelInputAggregation
{
    None,
}

public enum ModelInputDataSamplesTypes
{
    None,
}

public class ModelInputDataQuery
{
    public ModelInputDataQuery(DateTime start, DateTime end, TimeSpan step, bool hindcast = false)
    {
        Start = start;
        End = end;
        Step = step;
    }

    public DateTime Start { get; }

    public DateTime End { get; }

    public TimeSpan Step { get; }

    /// <summary>Drop a value equal to the one before it.</summary>
    public bool RemoveConstantValues { get; set; }

    public bool UseDiscreteMode { get; set; }
}

public abstract class ModelScalarInput : InfluxEntity
{
    /// <summary>The series the input reads; the host's configuration sets it.</summary>
    public ScalarTimeSeries SourceTimeSeries { get; set; }

    public bool UseDefaultvalue { get; set; }

    public ModelInputAggregation Aggregation { get; set; }

    public ModelInputDataSamplesTypes InputDataType { get; set; }

    /// <summary>
    /// One sample per step from the query's start to its end (both included), each the source's
    /// latest value at or before the step's time; a step without one gives a missing sample. With
    /// RemoveConstantValues a value equal to the one before it is dropped.
    /// </summary>
    public DataSample<double>[] GetScalarDataSamples(ModelInputDataQuery query)
    {
        var samples = new List<DataSample<double>>();
        DataSample<double> previous = null;
        for (var time = query.Start; time <= query.End; time = time.Add(query.Step))
        {
            var source = SourceTimeSeries.GetDataSample(time);
            var sample = source != null && source.IsNotMissing() ? new DataSample<double>(time, source.Value, source.IsValid)
                : new DataSample<double>(time, 0, isMissing: true);
            var constant = previous != null && previous.IsNotMissing() && sample.IsNotMissing() && previous.Value == sample.Value;
            if (!(query.RemoveConstantValues && constant))
            {
                samples.Add(sample);
            }

            previous = sample;
        }

        return samples.ToArray();
    }
}

public static class InfluxConfigurationHelper
{
    /// <summary>One error when the reference has no instance.</summary>
    public static IEnumerable<ObjectValidationError> CheckEntityReferenceIsNotNull<T>(object owner, EntityReference<T> reference) where T : class, IEntityBase
    {
        if (reference.Instance == null)
        {
            yield return new ObjectValidationError(ObjectValidationErrorType.Error, $"{((IEntityBase)owner).Name}: no {typeof(T).Name} is referenced.");
        }
    }
}

public class InfluxPeriodInterval
{
    public InfluxPeriodInterval(DateTime start, DateTime end)
    {
        Start = start;
        End = end;
    }

    public DateTime Start { get; }

    public DateTime End { get; }
}
