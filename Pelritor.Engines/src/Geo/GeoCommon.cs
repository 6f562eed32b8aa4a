using System.Globalization;
using System.Xml.Linq;

namespace Pelritor.Engines.Geo;

/// <summary>One area: the outer ring first, holes after.</summary>
internal sealed class GeoPolygon : GeoGeometry
{
    public GeoPolygon(IReadOnlyList<IReadOnlyList<Coord>> rings) => Rings = rings;

    public IReadOnlyList<IReadOnlyList<Coord>> Rings { get; }

    public override string TypeName => "Polygon";

    public override IEnumerable<Coord> Coordinates()
        => Rings.SelectMany(r => r);

    public override GeoGeometry Map(Func<Coord, Coord> map)
        => new GeoPolygon([.. Rings.Select(r => GeoGeometry.Map(r, map))]);
}

/// <summary>Several polygons read as one place.</summary>
internal sealed class GeoMultiPolygon : GeoGeometry
{
    public GeoMultiPolygon(IReadOnlyList<GeoPolygon> polygons) => Polygons = polygons;

    public IReadOnlyList<GeoPolygon> Polygons { get; }

    public override string TypeName => "MultiPolygon";

    public override IEnumerable<Coord> Coordinates()
        => Polygons.SelectMany(p => p.Coordinates());

    public override GeoGeometry Map(Func<Coord, Coord> map)
        => new GeoMultiPolygon([.. Polygons.Select(p => (GeoPolygon)p.Map(map))]);

    public override IEnumerable<GeoGeometry> Parts() => Polygons;
}

/// <summary>A collection keeps its members' own kinds. Members may be collections in
/// turn: nesting is legal GeoJSON and Pelritor keeps it.</summary>
internal sealed class GeoCollection : GeoGeometry
{
    public GeoCollection(IReadOnlyList<GeoGeometry> geometries) => Geometries = geometries;

    public IReadOnlyList<GeoGeometry> Geometries { get; }

    public override string TypeName => "GeometryCollection";

    public override IEnumerable<Coord> Coordinates()
        => Geometries.SelectMany(g => g.Coordinates());

    public override GeoGeometry Map(Func<Coord, Coord> map)
        => new GeoCollection([.. Geometries.Select(g => g.Map(map))]);

    public override IEnumerable<GeoGeometry> Parts()
        => Geometries.SelectMany(g => g.Parts());
}

/// <summary>One place with its details: a waypoint, a track, a region.</summary>
internal sealed class GeoFeature
{
    public GeoFeature(GeoGeometry? geometry, List<KeyValuePair<string, object?>> properties)
    {
        Geometry = geometry;
        Properties = properties;
    }

    /// <summary>Where it is. Null for a feature with no place at all.</summary>
    public GeoGeometry? Geometry { get; }

    /// <summary>Every detail, in the order it was written.</summary>
    public List<KeyValuePair<string, object?>> Properties { get; }

    /// <summary>The first detail under any of the names, case-insensitively, in
    /// <paramref name="names"/> order; null when none is there.</summary>
    public object? Find(params string[] names)
    {
        foreach (string wanted in names)
            foreach ((string field, object? value) in Properties)
                if (field.Equals(wanted, StringComparison.OrdinalIgnoreCase))
                    return value;
        return null;
    }

    /// <summary>Find, written as the text Pelritor prints; null when missing or empty.</summary>
    public string? FindText(params string[] names)
    {
        object? value = Find(names);
        return value != null && GeoText.ToText(value).Length > 0 ? GeoText.ToText(value) : null;
    }
}

/// <summary>Every place a file holds, in one shared shape, with what the reader found
/// out about it.</summary>
internal sealed class GeoDataset
{
    /// <summary>What the file calls itself: the GeoJSON name, else the file name.</summary>
    public string Name { get; set; } = "";

    public List<GeoFeature> Features { get; } = [];

    /// <summary>The reference the coordinates are in.</summary>
    public GeoCrs Crs { get; set; } = GeoCrs.Wgs84;

    /// <summary>The file said which reference its coordinates are in.</summary>
    public bool CrsDeclared { get; set; }

    /// <summary>Waypoints with no position, read for what they say and placed nowhere.</summary>
    public bool RowsWithoutLocation { get; set; }

    /// <summary>A collection member whose place is a kind the format has no place for.</summary>
    public bool PartsMissing { get; set; }

    /// <summary>Some 3D points have a height and some don't, where a format has one place per line.</summary>
    public bool SparseHeights { get; set; }

    /// <summary>Every detail name in the dataset, in the order they first appear.</summary>
    public List<string> Columns()
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var columns = new List<string>();
        foreach (GeoFeature feature in Features)
            foreach ((string field, _) in feature.Properties)
                if (seen.Add(field)) columns.Add(field);
        return columns;
    }
}

/// <summary>Text and numbers for detail values: numbers are <c>long</c> and <c>double</c>,
/// always written in the invariant culture.</summary>
internal static class GeoText
{
    /// <summary>Decimal degrees, up to ten decimals.</summary>
    public static string Degrees(double value) => Trim(value.ToString("0.##########", CultureInfo.InvariantCulture));

    /// <summary>A height in metres, up to six decimals.</summary>
    public static string Height(double value) => Trim(value.ToString("0.######", CultureInfo.InvariantCulture));

    /// <summary>A number in round-trip <c>R</c> form, but never in exponent notation.</summary>
    public static string Number(double value)
    {
        string r = value.ToString("R", CultureInfo.InvariantCulture);
        return Trim(r.Contains('E', StringComparison.Ordinal)
            ? value.ToString("0.####################", CultureInfo.InvariantCulture)
            : r);
    }

    /// <summary>Text of a detail value, the way every reader shows the same detail.</summary>
    public static string ToText(object? value) => value switch
    {
        null => "",
        string s => s,
        bool b => b ? "true" : "false",
        long l => l.ToString(CultureInfo.InvariantCulture),
        double d => Number(d),
        System.Text.Json.Nodes.JsonNode json => json.ToJsonString(),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
    };

    /// <summary>The common typing rule: whole numbers are Int64, other finite numbers
    /// Double, <c>true</c>/<c>false</c> booleans, anything else text. Deliberately small,
    /// so every format says a number is a number in exactly the same cases.</summary>
    public static object? Typed(string text)
    {
        if (text.Length > 24 || text.Length == 0)
            return text.Length == 0 ? null : text;

        string body = text[0] == '-' ? text[1..] : text;
        if (body.Length == 0 || body.Length > 1 && body[0] == '0' && body[1] != '.')
            return text;

        if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                          out long integer))
            return integer;

        if ((char.IsAsciiDigit(body[0]) || body[0] == '.')
            && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double real)
            && double.IsFinite(real))
            return real;

        return text switch
        {
            "true" or "True" or "TRUE" => true,
            "false" or "False" or "FALSE" => false,
            _ => text,
        };
    }

    /// <summary>Negative zero prints as "0".</summary>
    private static string Trim(string text) => text == "-0" ? "0" : text;
}

/// <summary>Arithmetic on one ring: closing a polygon, which way round it runs, and
/// whether a point is inside it.</summary>
internal static class GeoRings
{
    /// <summary>The ring when it closes properly and has the three corners an area needs,
    /// closed by repeating its first corner if the file did not; null when it cannot be a
    /// polygon the map formats accept.</summary>
    public static IReadOnlyList<Coord>? Close(IReadOnlyList<Coord> ring)
    {
        if (ring.Count < 3)
            return null;

        IReadOnlyList<Coord> closed = ring.Count > 0 && Same(ring[0], ring[^1])
            ? ring : [.. ring, ring[0]];

        return closed.Count >= 4 ? closed : null;
    }

    /// <summary>The ring's twice-its-area, signed by which way round it runs: positive
    /// when counter-clockwise.</summary>
    public static double SignedArea(IReadOnlyList<Coord> ring)
    {
        double sum = 0;
        for (int i = 0; i + 1 < ring.Count; i++)
            sum += ring[i].X * ring[i + 1].Y - ring[i + 1].X * ring[i].Y;
        return sum;
    }

    /// <summary>The ring running the way asked, reversed when it runs the other way.</summary>
    public static IReadOnlyList<Coord> Oriented(IReadOnlyList<Coord> ring, bool counterClockwise)
    {
        double area = SignedArea(ring);
        return area != 0 && area > 0 != counterClockwise ? [.. ring.Reverse()] : ring;
    }

    /// <summary>True when the point is inside the ring, by the crossing-number rule on
    /// X and Y so a height never changes the answer.</summary>
    public static bool Contains(IReadOnlyList<Coord> ring, Coord point)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            if (ring[i].Y > point.Y != ring[j].Y > point.Y
                && point.X < (ring[j].X - ring[i].X) * (point.Y - ring[i].Y)
                             / (ring[j].Y - ring[i].Y) + ring[i].X)
                inside = !inside;
        }
        return inside;
    }

    private static bool Same(Coord a, Coord b) => a.X == b.X && a.Y == b.Y;
}
