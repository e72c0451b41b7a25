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

    public override string ToString() => $"{Latitude}, {Longitude}";
}

/// <summary>A coordinate system given as WKT.</summary>
public class ProjectionSystem : EntityBase
{
    private readonly object transformLock = new object();
    private string transformWkt;
    private MathTransform transform;

    public ProjectionSystem()
    {
    }

    public ProjectionSystem(string wkt)
    {
        Wkt = wkt;
    }

    public string Wkt { get; set; }

    /// <summary>The point (x, y) of this system in WGS84 degrees.</summary>
    public Location ConvertToWgs(double x, double y)
    {
        var (longitude, latitude) = GetTransform().Transform(x, y);
        return new Location(latitude, longitude);
    }

    private MathTransform GetTransform()
    {
        lock (transformLock)
        {
            if (transform == null || transformWkt != Wkt)
            {
                var source = new CoordinateSystemFactory().CreateFromWkt(Wkt);
                transform = new CoordinateTransformationFactory().CreateFromCoordinateSystems(source, GeographicCoordinateSystem.WGS84).MathTransform;
                transformWkt = Wkt;
            }

            return transform;
        }
    }
}
