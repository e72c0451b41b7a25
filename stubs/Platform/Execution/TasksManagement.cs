// Stand-in for the platform's task scheduling types: schedule period and user run parameters.
namespace FendaVia.Influx.Execution.TasksManagement;

public class TaskUserParameters
{
}

public interface IScheduledTask
{
    bool RequiresInput { get; }

    void Execute(IInfluxTaskExecutionContext context);
}

public interface ITaskWithUserOptions
{
    TaskUserParameters GetUserRunDefaultOptions();
}

public enum PeriodSpanUnit
{
    Minute,
}

public class PeriodSpan
{
    public PeriodSpan(int value, PeriodSpanUnit unit)
    {
        TimeSpan = TimeSpan.FromMinutes(value);
    }

    public TimeSpan TimeSpan { get; }
}

public class InfluxSchedulerConfiguration
{
    public PeriodSpan Period { get; set; }
}
