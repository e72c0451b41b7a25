// Stand-in for the platform's helper that runs a model task.
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.Execution;

public static class TaskExecutionHelper
{
    /// <summary>
    /// Runs the action; when it throws, writes a fault (1) into the model's fault series at the
    /// context's current time and rethrows.
    /// </summary>
    public static void ExecuteModelAndSaveExecutionAndFaultTimeSeries(NetworkModel model, IInfluxTaskExecutionContext context, Action<IInfluxTaskExecutionContext> execute)
    {
        try
        {
            execute(context);
        }
        catch
        {
            model.SaveModelFaultTimeSeries(context.CurrentTime, true, context.ComputeDispatcherFactory);
            throw;
        }
    }
}
