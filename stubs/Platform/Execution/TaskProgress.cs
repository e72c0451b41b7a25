// Stand-in for the platform's task progress reporter: records (and traces) what a task reports.
using System.Diagnostics;

namespace FendaVia.Em2s.Runtime.Abstractions;

public class TaskProgress
{
    private readonly List<TaskProgress> subTasks = new List<TaskProgress>();
    private readonly List<string> messages = new List<string>();

    public TaskProgress(string name = null, double weight = 1)
    {
        Name = name;
        Weight = weight;
    }

    public string Name { get; }

    public double Weight { get; }

    public TaskProgress Parent { get; private set; }

    /// <summary>The last percentage reported (100 once ended).</summary>
    public double Percentage { get; private set; }

    public bool Ended { get; private set; }

    public IReadOnlyList<TaskProgress> SubTasks => subTasks;

    public IReadOnlyList<string> Messages => messages;

    public TaskProgress CreateSubTask(string name, double weight)
    {
        var subTask = new TaskProgress(name, weight) { Parent = this };
        subTasks.Add(subTask);
        return subTask;
    }

    public void ReportProgress(double percentage, string message = null)
    {
        Percentage = percentage;
        if (message != null)
        {
            messages.Add(message);
        }

        Trace.WriteLine($"[{Name}] {percentage:0.#}% {message}");
    }

    public void ReportEnd()
    {
        Percentage = 100;
        Ended = true;
        Trace.WriteLine($"[{Name}] end");
    }
}
