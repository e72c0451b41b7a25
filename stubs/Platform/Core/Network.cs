// Stand-in for the platform's network entities: nodes, links, and the network model with its
// version and fault series.
using FendaVia.Em2s;
using FendaVia.Em2s.Core;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Spatial;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.Entities;

public abstract class NetworkNode : InfluxEntity
{
    /// <summary>The node's place in WGS84 degrees.</summary>
    public Location Location { get; set; }
}

public abstract class NetworkLink : InfluxEntity
{
    public NetworkNode UpstreamNode { get; set; }

    public NetworkNode DownstreamNode { get; set; }

    public double Length { get; set; }
}

public abstract class NetworkModel : InfluxEntity
{
    protected NetworkModel()
    {
        FaultTimeSeries = new ScalarTimeSeries("Fault");
    }

    /// <summary>The version of the model's configuration; executions record it.</summary>
    public string ModelVersion { get; set; }

    /// <summary>1 at the times a run of the model failed, 0 at the times one succeeded.</summary>
    public ScalarTimeSeries FaultTimeSeries { get; }

    public abstract NetworkLink[] GetLinks(IEnumerable<IEntityBase> entities);

    public abstract NetworkNode[] GetNodes(IEnumerable<IEntityBase> entities);

    public virtual IReadOnlyList<ITimeSeriesBase> GetOutputTimeSeries(IExecutionEntityStore entityStore) => Array.Empty<ITimeSeriesBase>();

    /// <summary>Writes 1 (fault) or 0 at the time into the fault series and hands the sample to a compute dispatcher.</summary>
    public void SaveModelFaultTimeSeries(DateTime time, bool isFault, IComputeDispatcherFactory computeDispatcherFactory)
    {
        var samples = new[] { new DataSample<double>(time, isFault ? 1 : 0) }.ToReadOnlyCollection();
        FaultTimeSeries.Source.SaveDataSamples(samples, time);
        using var dispatcher = computeDispatcherFactory.Create($"{Name} fault");
        dispatcher.AppendObservedAndForecastCompute(samples, time, FaultTimeSeries);
    }
}
