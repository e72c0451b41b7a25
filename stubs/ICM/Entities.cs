// Stand-in for the ICM library's network objects (FendaVia.ICM.Entities), as read from network.csv.
namespace FendaVia.ICM.Entities;

/// <summary>
/// Node kinds, in the member order of the module's TypeNode.
/// </summary>
public enum NodeType
{
    Manhole,
    Outfall,
    Storage,
    Pond,
}

/// <summary>
/// Link kinds, in the member order of the module's TypeLink.
/// </summary>
public enum LinkType
{
    Conduit,
    Flap,
    Orific,
    Sluice,
    Weir,
    VcWeir,
    FixPmp,
    VsPPmp,
    RotPmp,
    VfdPMp,
    ScrPmp,
    VLDOrf,
    VsGate,
    RSGate,
    VrGate,
    VwWeir,
    CoWeir,
    VnWeir,
    TrWeir,
    BrWeir,
}

public abstract class ICMObject
{
    public string NameId { get; set; }
}

/// <summary>
/// Numbers are nullable: an empty cell leaves them null.
/// </summary>
public abstract class Node : ICMObject
{
    public NodeType Type { get; set; }
    public double? CoordinateX { get; set; }
    public double? CoordinateY { get; set; }
    public double? GroundLevel { get; set; }
    public double? FloodLevel { get; set; }
    public double? ChamberFloor { get; set; }
    public double? ChamberRoof { get; set; }
}

public class Manhole : Node
{
}

public class Outfall : Node
{
}

public class Storage : Node
{
}

public class Pond : Node
{
}

public abstract class Link : ICMObject
{
    public LinkType Type { get; set; }
    public string UpStreamNodeName { get; set; }
    public string DownStreamNodeName { get; set; }
}

public class Conduit : Link
{
    public double? Length { get; set; }
    public double? Height { get; set; }
    public double? UpStreamInvertLevel { get; set; }
    public double? DsStreamInvertLevel { get; set; }
}

public class FlapValve : Link
{
}

public class Orifice : Link
{
    public double? Diameter { get; set; }
    public double? InvertLevel { get; set; }
}

public class Pump : Link
{
    public double? ThresholdValue { get; set; }
    public double? RatesChangePositive { get; set; }
    public double? RatesChangeNegative { get; set; }
}

public class Sluice : Link
{
    public double? MinOpening { get; set; }
    public double? MaxOpening { get; set; }
    public double? InvertLevel { get; set; }
    public double? InitialValue { get; set; }
    public double? ThresholdValue { get; set; }
    public double? RatesChangePositive { get; set; }
    public double? RatesChangeNegative { get; set; }
}

public class Weir : Link
{
    public double? MaxHeight { get; set; }
    public double? MinHeight { get; set; }
    public double? Crest { get; set; }
    public double? ThresholdValue { get; set; }
    public double? RatesChangePositive { get; set; }
    public double? RatesChangeNegative { get; set; }
}
