// Stand-in for the context the platform's scheduler hands to a task.
using FendaVia.Em2s;
using FendaVia.Em2s.Runtime.Abstractions;
using FendaVia.Influx.Execution.TasksManagement;
using Lordetro.Em2s.Application.TimeSeries;

namespace FendaVia.Influx.Execution;

public interface IInfluxTaskExecutionContext
{
    CancellationToken CancellationToken { get; }

    DateTime CurrentTime { get; }

    bool IsStartupTask { get; }

    TaskProgress Progress { get; }

    IExecutionEntityStore EntityStore { get; }

    TaskUserParameters Parameters { get; }

    IServiceProvider ServiceProvider { get; }

    IModelExecutionRepository ModelExecutionRepository { get; }

    IComputeDispatcherFactory ComputeDispatcherFactory { get; }
}

public class TaskExecutionContext : IInfluxTaskExecutionContext
{
    /// <summary>A context over the store: its services, its execution repository, a new progress and dispatcher factory.</summary>
    public TaskExecutionContext(EntityStore store)
    {
        EntityStore = store;
        ServiceProvider = store.Services;
        ModelExecutionRepository = (IModelExecutionRepository)store.Services.GetService(typeof(IModelExecutionRepository));
        Progress = new TaskProgress("Task");
        ComputeDispatcherFactory = new ComputeDispatcherFactory();
        CurrentTime = DateTime.UtcNow;
    }

    public DateTime CurrentTime { get; set; }

    public bool IsStartupTask { get; set; }

    public CancellationToken CancellationToken { get; set; }

    public TaskUserParameters Parameters { get; set; }

    public IExecutionEntityStore EntityStore { get; set; }

    public IServiceProvider ServiceProvider { get; set; }

    public TaskProgress Progress { get; set; }

    public IModelExecutionRepository ModelExecutionRepository { get; set; }

    public IComputeDispatcherFactory ComputeDispatcherFactory { get; set; }
}
