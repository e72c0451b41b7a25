// Stand-in for the platform's task scheduling types: schedule period and user run parameters.
using System.Runtime.Serialization;
using FendaVia.Influx.Execution;

namespace FendaVia.Influx.Execution.TasksManagement;

[DataContract]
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
    Second,
    Minute,
    Hour,
    Day,
}

public class PeriodSpan
{
    public PeriodSpan(int value, PeriodSpanUnit unit)
    {
        Value = value;
        Unit = unit;
    }

    public int Value { get; }

    public PeriodSpanUnit Unit { get; }

    public TimeSpan TimeSpan => Unit switch
    {
        PeriodSpanUnit.Second => TimeSpan.FromSeconds(Value),
        PeriodSpanUnit.Minute => TimeSpan.FromMinutes(Value),
        PeriodSpanUnit.Hour => TimeSpan.FromHours(Value),
        _ => TimeSpan.FromDays(Value),
    };
}

public class InfluxSchedulerConfiguration
{
    public PeriodSpan Period { get; set; }
}
