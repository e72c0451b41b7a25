// Stand-in for the platform's sewer profile types (plain data) and the hydraulic model contracts
// that serve the profile view and link end-node lookups.
using FendaVia.Em2s;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Runtime.Client;

namespace FendaVia.Influx.Model.Hydraulic;

public abstract class SewerSection
{
    public string Name { get; set; }

    /// <summary>Length of a conduit, or distance along the profile of a gate.</summary>
    public double Length { get; set; }
}

public class SewerConduit : SewerSection
{
    public double DownstreamGround { get; set; }

    public double UpstreamGround { get; set; }

    public double DownstreamInvert { get; set; }

    public double UpstreamInvert { get; set; }

    public double UpstreamRoof { get; set; }

    public double DownstreamRoof { get; set; }

    public ClientInstantValue DownstreamLevel { get; set; }

    public ClientInstantValue UpstreamLevel { get; set; }
}

public class SewerGate : SewerSection
{
    public double Height { get; set; }

    public double Invert { get; set; }

    public bool InvertedInvert { get; set; }

    /// <summary>Null when no position is known.</summary>
    public double? Position { get; set; }
}

public interface ISewerModel
{
    SewerSection[] ConvertToSewerItems(NetworkLink[] links, DateTime time, IFormattedDataSampleConverter dataSampleConverter);

    void ValidateSewerConfiguration(IEntityBase[] entities, ICollection<ObjectValidationError> errors);
}

public interface IHydraulicModelNetworkElementResolver
{
    string GetLinkUpstreamNodeId(string linkId, IEnumerable<IEntityBase> entities);

    string GetLinkDownstreamNodeId(string linkId, IEnumerable<IEntityBase> entities);
}
