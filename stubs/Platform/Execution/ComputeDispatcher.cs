// Stand-in for the platform's compute dispatcher: traces the samples handed over for computation.
using System.Collections.ObjectModel;
using System.Diagnostics;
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

public class ComputeDispatcherFactory : IComputeDispatcherFactory
{
    public IComputeDispatcher Create(string name) => new ComputeDispatcher(name);

    private sealed class ComputeDispatcher : IComputeDispatcher
    {
        private readonly string name;

        public ComputeDispatcher(string name)
        {
            this.name = name;
        }

        public void AppendObservedAndForecastCompute(ReadOnlyCollection<DataSample<double>> samples, DateTime forecastTime, ScalarTimeSeries timeSeries)
        {
            Trace.WriteLine($"[{name}] compute {timeSeries.Name}: {samples.Count} samples, forecast time {forecastTime:o}");
        }

        public void Dispose()
        {
        }
    }
}
