// Stand-in for the platform's offline simulation: the context and task contract of a replay run.
using FendaVia.Em2s;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.OfflineSimulation;

public interface IOfflineSimulationExecutionContext : IInfluxTaskExecutionContext
{
    bool SingleStepMode { get; }

    DateTime InitializationStartTime { get; }

    DateTime StartTime { get; }

    DateTime EndTime { get; }
}

public interface IOfflineSimulationTask
{
    void ExecuteOffline(IOfflineSimulationExecutionContext context);
}

public class OfflineSimulationExecutionContext : TaskExecutionContext, IOfflineSimulationExecutionContext
{
    public OfflineSimulationExecutionContext(EntityStore store)
        : base(store)
    {
    }

    public bool SingleStepMode { get; set; }

    public DateTime InitializationStartTime { get; set; }

    public DateTime StartTime { get; set; }

    public DateTime EndTime { get; set; }
}
