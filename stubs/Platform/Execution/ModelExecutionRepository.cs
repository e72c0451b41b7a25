// Stand-in for the platform's execution repository: keeps model executions in memory.
using FendaVia.Influx.Entities;

namespace FendaVia.Influx.Execution;

public interface IModelExecutionRepository
{
    IEnumerable<T> GetModelExecution<T>(ModelExecutionCriteria criteria) where T : ModelExecution;

    void DeleteHistory<T>(DateTime until, NetworkModel model) where T : ModelExecution;

    T CreateNewModelExecution<T>(NetworkModel model, string name, DateTime forecastTime) where T : ModelExecution, new();

    void Save(ModelExecution execution);
}

/// <summary>
/// Created executions get the next whole-number Id (one sequence for the process, as the platform's database gives
/// ids unique across models and stores, so run names never repeat) and the model's ModelVersion; Save keeps them.
/// Look-ups give the model's kept executions whose forecast time lies in the criteria's window
/// (both ends included) and whose success matches, ordered by Id. DeleteHistory removes the
/// model's executions whose forecast time is before the given date.
/// </summary>
public class ModelExecutionRepository : IModelExecutionRepository
{
    private readonly List<ModelExecution> executions = new List<ModelExecution>();
    private static long lastId;

    /// <summary>Every kept execution, by Id.</summary>
    public IReadOnlyList<ModelExecution> Executions => executions.OrderBy(e => e.Id).ToList();

    public T CreateNewModelExecution<T>(NetworkModel model, string name, DateTime forecastTime) where T : ModelExecution, new()
    {
        return new T
        {
            Id = ++lastId,
            ModelId = model.Id,
            ModelVersion = model.ModelVersion,
            ForecastTime = forecastTime,
        };
    }

    public void Save(ModelExecution execution)
    {
        if (!executions.Contains(execution))
        {
            executions.Add(execution);
        }
    }

    public IEnumerable<T> GetModelExecution<T>(ModelExecutionCriteria criteria) where T : ModelExecution
    {
        return executions.OfType<T>()
            .Where(e => e.ModelId == criteria.Model.Id
                        && e.ForecastTime >= criteria.From
                        && e.ForecastTime <= criteria.To
                        && e.Success == criteria.Success)
            .OrderBy(e => e.Id)
            .ToList();
    }

    public void DeleteHistory<T>(DateTime until, NetworkModel model) where T : ModelExecution
    {
        executions.RemoveAll(e => e is T && e.ModelId == model.Id && e.ForecastTime < until);
    }
}
