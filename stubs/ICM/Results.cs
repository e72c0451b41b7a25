// Stand-in for the ICM library's result types (FendaVia.ICM.Results) exchanged with the simulation service.
namespace FendaVia.ICM.Results;

/// <summary>
/// Each result has two names that share one value: results are asked for by the second name of each
/// pair (NodeDepth ... weirGate) and read back by the first (FloodDepth ... GatePosition).
/// </summary>
public enum ICMResultType
{
    FloodDepth = 0,
    NodeDepth = FloodDepth,
    FloodVolume = 1,
    NodeFloodVolume = FloodVolume,
    Inflow = 2,
    NodeInflow = Inflow,
    WaterLevel = 3,
    NodeLevel = WaterLevel,
    Volume = 4,
    NodeVolume = Volume,
    DownStreamDepth = 5,
    pLinkDsDepth = DownStreamDepth,
    DownstreamFlow = 6,
    pLinkDsFlow = DownstreamFlow,
    DownStreamVelocity = 7,
    pLinkDv = DownStreamVelocity,
    DownStreamState = 8,
    pLinkState = DownStreamState,
    UpstreamDepth = 9,
    pLinkUsDepth = UpstreamDepth,
    UpstreamFlow = 10,
    pLinkUsFlow = UpstreamFlow,
    UpstreamVelocity = 11,
    pLinkUv = UpstreamVelocity,
    ConduitVolume = 12,
    pLinkVolume = ConduitVolume,
    PumpState = 13,
    pumpState = PumpState,
    GatePosition = 14,
    weirGate = GatePosition,
}

public class ResultSelection
{
    public ICMResultType ResultType { get; set; }
    public List<string> Selection { get; set; } = new List<string>();
}

public class ResultLine
{
    public DateTime DateTime { get; set; }
    public double Value { get; set; }
}

public class ObjectResult
{
    public string Id { get; set; }
    public ICMResultType ResultType { get; set; }
    public List<ResultLine> Samples { get; set; } = new List<ResultLine>();
}
