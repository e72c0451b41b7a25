// Stand-in for the platform's compute dispatcher: records the samples handed over for computation.
using System.Collections.ObjectModel;
using FendaVia.Em2s.TimeSeries;

namespace Lordetro.Em2s.Application.TimeSeries;

public interface IComputeDispatcher : IDisposable
{
    void AppendObservedAndForecastCompute(ReadOnlyCollection<DataSample<double>> samples, DateTime forecastTime, ScalarTimeSeries timeSeries);
}

public interface IComputeDispatcherFactory
{
    IComputeDispatcher Create(string name);
}

/// <summary>One hand-over to a dispatcher.</summary>
public sealed record ComputeRequest(ScalarTimeSeries TimeSeries, DateTime ForecastTime, IReadOnlyList<DataSample<double>> Samples);

public class ComputeDispatcher : IComputeDispatcher
{
    private readonly List<ComputeRequest> requests = new List<ComputeRequest>();

    public ComputeDispatcher(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public bool Disposed { get; private set; }

    public IReadOnlyList<ComputeRequest> Requests => requests;

    public void AppendObservedAndForecastCompute(ReadOnlyCollection<DataSample<double>> samples, DateTime forecastTime, ScalarTimeSeries timeSeries)
    {
        requests.Add(new ComputeRequest(timeSeries, forecastTime, samples.ToList()));
    }

    public void Dispose()
    {
        Disposed = true;
    }
}

public class ComputeDispatcherFactory : IComputeDispatcherFactory
{
    private readonly List<ComputeDispatcher> dispatchers = new List<ComputeDispatcher>();

    /// <summary>Every dispatcher created, in order.</summary>
    public IReadOnlyList<ComputeDispatcher> Dispatchers
    {
        get
        {
            lock (dispatchers)
            {
                return dispatchers.ToList();
            }
        }
    }

    public IComputeDispatcher Create(string name)
    {
        var dispatcher = new ComputeDispatcher(name);
        lock (dispatchers)
        {
            dispatchers.Add(dispatcher);
        }

        return dispatcher;
    }
}
