// Stand-in for the platform's plant entities: gates, and catchments with their attached series.
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;

namespace FendaVia.Influx.Entities;

/// <summary>Which side of the gate moves: the bottom sill (the default) or the top one.</summary>
public enum OpeningDirectionEnum
{
    BottomSeuil,
    TopSeuil,
}

/// <summary>A gate of the plant (not of a model).</summary>
public class Gate : EntityBase
{
    public ScalarTimeSeries GatePositionTimeSeries { get; set; }

    /// <summary>The position series gives levels (absolute) rather than openings.</summary>
    public bool HasAbsoluteGatePosition { get; set; }

    public OpeningDirectionEnum OpeningDirection { get; set; }

    public double LowInvert { get; set; }
}

public class CatchmentCollection : EntityBase
{
}

public class Catchment : EntityBase
{
    private readonly Dictionary<string, ScalarTimeSeries> series = new Dictionary<string, ScalarTimeSeries>();

    /// <summary>The series attached under that name, made when there is none.</summary>
    public ScalarTimeSeries AttachScalarTimeSeries(string name)
    {
        if (!series.TryGetValue(name, out var timeSeries))
        {
            timeSeries = new ScalarTimeSeries(name);
            series.Add(name, timeSeries);
        }

        return timeSeries;
    }

    /// <summary>The series attached under that name, or null.</summary>
    public ScalarTimeSeries GetAttachedScalarTimeSeries(string name) => series.GetValueOrDefault(name);
}
