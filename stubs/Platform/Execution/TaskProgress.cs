// Stand-in for the platform's task progress reporter: traces what a task reports.
using System.Diagnostics;

namespace FendaVia.Em2s.Runtime.Abstractions;

public class TaskProgress
{
    private readonly string name;

    public TaskProgress(string name)
    {
        this.name = name;
    }

    /// <summary>A part of this task weighing weight against its other parts.</summary>
    public TaskProgress CreateSubTask(string name, double weight)
    {
        Trace.WriteLine($"[{this.name}] part {name} (weight {weight})");
        return new TaskProgress($"{this.name}/{name}");
    }

    public void ReportProgress(double percentage, string message = null)
    {
        Trace.WriteLine($"[{name}] {percentage:0.#}% {message}");
    }

    public void ReportEnd()
    {
        Trace.WriteLine($"[{name}] end");
    }
}
