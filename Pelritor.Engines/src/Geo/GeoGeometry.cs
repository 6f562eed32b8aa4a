namespace Pelritor.Engines.Geo;

/// <summary>A position: longitude (or easting) X, latitude (or northing) Y and an optional
/// height Z, NaN when the file gave none.</summary>
internal readonly record struct Coord(double X, double Y, double Z = double.NaN)
{
    /// <summary>The position carries a height.</summary>
    public bool HasZ => !double.IsNaN(Z);

    /// <summary>X and Y are real numbers.</summary>
    public bool IsFinite => double.IsFinite(X) && double.IsFinite(Y);
}

/// <summary>Where a feature is: a point, a line, an area or a collection of them.</summary>
internal abstract class GeoGeometry
{
    /// <summary>The GeoJSON (and WKT) name of the kind.</summary>
    public abstract string TypeName { get; }

    /// <summary>Every position, in file order.</summary>
    public abstract IEnumerable<Coord> Coordinates();

    /// <summary>The same shape with every position passed through <paramref name="map"/>.</summary>
    public abstract GeoGeometry Map(Func<Coord, Coord> map);

    /// <summary>The single-kind pieces a multi-geometry is made of; a simple one is its own part.</summary>
    public virtual IEnumerable<GeoGeometry> Parts() => [this];

    /// <summary>Some position carries a height.</summary>
    public bool HasZ => Coordinates().Any(c => c.HasZ);

    protected static IReadOnlyList<Coord> Map(IReadOnlyList<Coord> points, Func<Coord, Coord> map)
        => [.. points.Select(map)];
}

/// <summary>One position.</summary>
internal sealed class GeoPoint(Coord position) : GeoGeometry
{
    public Coord Position { get; } = position;

    public override string TypeName => "Point";

    public override IEnumerable<Coord> Coordinates() => [Position];

    public override GeoGeometry Map(Func<Coord, Coord> map) => new GeoPoint(map(Position));
}

/// <summary>A line through two or more positions, with the time of each where it was recorded.</summary>
internal sealed class GeoLineString(IReadOnlyList<Coord> points, IReadOnlyList<DateTime?>? times = null) : GeoGeometry
{
    public IReadOnlyList<Coord> Points { get; } = points;

    /// <summary>One time per point, or null when the line has none.</summary>
    public IReadOnlyList<DateTime?>? Times { get; } = times is not null && times.Count == points.Count ? times : null;

    public override string TypeName => "LineString";

    public override IEnumerable<Coord> Coordinates() => Points;

    public override GeoGeometry Map(Func<Coord, Coord> map) => new GeoLineString(Map(Points, map), Times);
}

/// <summary>Several positions read as one place.</summary>
internal sealed class GeoMultiPoint(IReadOnlyList<Coord> points) : GeoGeometry
{
    public IReadOnlyList<Coord> Points { get; } = points;

    public override string TypeName => "MultiPoint";

    public override IEnumerable<Coord> Coordinates() => Points;

    public override GeoGeometry Map(Func<Coord, Coord> map) => new GeoMultiPoint(Map(Points, map));

    public override IEnumerable<GeoGeometry> Parts() => Points.Select(p => new GeoPoint(p));
}

/// <summary>Several lines read as one place, such as the segments of a track.</summary>
internal sealed class GeoMultiLineString(IReadOnlyList<IReadOnlyList<Coord>> lines) : GeoGeometry
{
    public IReadOnlyList<IReadOnlyList<Coord>> Lines { get; } = lines;

    public override string TypeName => "MultiLineString";

    public override IEnumerable<Coord> Coordinates() => Lines.SelectMany(l => l);

    public override GeoGeometry Map(Func<Coord, Coord> map) => new GeoMultiLineString([.. Lines.Select(l => Map(l, map))]);

    public override IEnumerable<GeoGeometry> Parts() => Lines.Select(l => new GeoLineString(l));
}

/// <summary>The features of one shapefile: all of one shape kind.</summary>
internal sealed record ShapefileGroup(ShapeKind Kind, List<GeoFeature> Records);
