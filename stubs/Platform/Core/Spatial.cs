// Stand-in for the platform's spatial types: a WGS84 location, and a projection system that
// converts its coordinates to WGS84 with ProjNET.
using FendaVia.Em2s;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace FendaVia.Influx.Spatial;

public class Location
{
    public Location(double latitude, double longitude)
    {
        Latitude = latitude;
        Longitude = longitude;
    }

    public double Latitude { get; set; }

    public double Longitude { get; set; }
}

/// <summary>A coordinate system given as WKT.</summary>
public class ProjectionSystem : EntityBase
{
    private readonly string wkt;
    private MathTransform transform;

    public ProjectionSystem(string wkt)
    {
        this.wkt = wkt;
    }

    /// <summary>The point (x, y) of this system in WGS84 degrees.</summary>
    public Location ConvertToWgs(double x, double y)
    {
        transform ??= new CoordinateTransformationFactory().CreateFromCoordinateSystems(new CoordinateSystemFactory().CreateFromWkt(wkt), GeographicCoordinateSystem.WGS84).MathTransform;
        var (longitude, latitude) = transform.Transform(x, y);
        return new Location(latitude, longitude);
    }
}
