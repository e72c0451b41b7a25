// Stand-in for the platform's record of one model execution and the criteria to look executions up.
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.Execution;

public class ModelExecution
{
    /// <summary>Whole number given by the repository when the execution is created.</summary>
    public long Id { get; internal set; }

    public Guid ModelId { get; internal set; }

    /// <summary>The model's ModelVersion when the execution was created.</summary>
    public string ModelVersion { get; internal set; }

    public DateTime ForecastTime { get; internal set; }

    public virtual bool UseFileStorage => true;

    public TimeSpan Hindcast { get; set; }

    public TimeSpan Forecast { get; set; }

    public long? PreviousRunId { get; set; }

    public string Errors { get; set; }

    public bool Success { get; private set; }

    public void ExecutionEnd(bool success)
    {
        Success = success;
    }
}

public interface IRemoteModelExecution
{
    byte[] GetRemoteDirectoryContent();
}

/// <summary>Executions of one model whose forecast time lies in [From, To] and whose success equals Success.</summary>
public class ModelExecutionCriteria
{
    public ModelExecutionCriteria(NetworkModel model, DateTime from, DateTime to, bool success)
    {
        Model = model;
        From = from;
        To = to;
        Success = success;
    }

    public NetworkModel Model { get; }

    public DateTime From { get; }

    public DateTime To { get; }

    public bool Success { get; }
}
