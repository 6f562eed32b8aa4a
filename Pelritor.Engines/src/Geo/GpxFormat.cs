using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Pelritor.Engines.Geo;

/// <summary>GPX 1.1: the XML way to hold the waypoints, routes and tracks a GPS receiver
/// writes.</summary>
internal static class GpxFormat
{
    /// <summary>The GPX 1.1 namespace, written on the root element.</summary>
    private static readonly XNamespace Gpx = "http://www.topografix.com/GPX/1/1";

    /// <summary>The details of the GPX schema that the common model does not already
    /// say, in their fixed schema order.</summary>
    private static readonly string[] Fields =
        ["name", "cmt", "desc", "src", "sym", "number", "type"];

    /// <summary>Reads waypoints, routes and tracks.</summary>
    /// <remarks>
    /// A track keeps the structure it was recorded in: every <c>trkseg</c> with at least
    /// two points is one line in the model, so a gap where the receiver lost the signal
    /// survives, where joining the segments into one line would draw a straight line
    /// across it.
    /// </remarks>
    public static GeoDataset Read(string path, CancellationToken cancellationToken)
    {
        XDocument document;
        using (var stream = File.OpenRead(path))
            document = GeoXml.Load(stream, 3_000_000);

        XElement? root = document.Root;
        if (root == null || !root.Name.LocalName.Equals("gpx", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The file is XML but not GPX: the root element is not <gpx>.");

        var dataset = new GeoDataset { Name = Path.GetFileNameWithoutExtension(path) };
        foreach (XElement element in root.Elements())
        {
            cancellationToken.ThrowIfCancellationRequested();
            switch (element.Name.LocalName)
            {
                case "wpt":
                {
                    var position = Position(element);
                    dataset.Features.Add(new GeoFeature(
                        new GeoPoint(position), Properties(element, "waypoint")));
                    break;
                }

                case "rte":
                {
                    // A route's stops, in the order they were travelled.
                    var stops = element.Elements()
                        .Where(e => e.Name.LocalName == "rtept")
                        .Select(Position)
                        .ToList();
                    dataset.Features.Add(new GeoFeature(
                        stops.Count < 2 ? null : new GeoLineString(stops), Properties(element, "route")));
                    break;
                }

                case "trk":
                {
                    var lines = element.Elements().Where(e => e.Name.LocalName == "trkseg")
                        .Select(segment => segment.Elements()
                            .Where(e => e.Name.LocalName == "trkpt")
                            .Select(Position)
                            .ToList())
                        .Where(line => line.Count >= 2)
                        .Select(IReadOnlyList<Coord> (line) => line)
                        .ToList();
                    GeoGeometry? shape = lines.Count switch
                    {
                        0 => null,
                        1 => new GeoLineString(lines[0]),
                        _ => new GeoMultiLineString(lines),
                    };
                    dataset.Features.Add(new GeoFeature(shape, Properties(element, "track")));
                    break;
                }
            }
        }
        return dataset;
    }

    private static List<KeyValuePair<string, object?>> Properties(XElement element, string kind)
    {
        var properties = new List<KeyValuePair<string, object?>>
            { new("gpx_type", kind) };

        string[] names = ["name", "cmt", "desc", "src", "sym", "number", "type", "time"];
        foreach (string name in names)
        {
            string? text = element.Elements().FirstOrDefault(e => e.Name.LocalName == name)
                           ?.Value.Trim();
            if (string.IsNullOrEmpty(text)) continue;

            // Only the number is typed; every other detail stays text.
            properties.Add(new(name, name == "number" ? GeoText.Typed(text) : text));
        }
        return properties;
    }

    private static Coord Position(XElement point)
    {
        if (!GeoXml.TryNumber((string?)point.Attribute("lon") ?? "", out double lon)
            || !GeoXml.TryNumber((string?)point.Attribute("lat") ?? "", out double lat))
            throw new InvalidDataException(
                $"A GPX <{point.Name.LocalName}> has no valid lat and lon.");

        // Latitude in [-90, 90]; longitude accepted from -180 up to 360, so files
        // written in 0..360 degrees still read.
        if (lat < -90 || lat > 90 || lon < -180 || lon > 360)
            throw new InvalidDataException(
                $"A GPX <{point.Name.LocalName}> is outside the Earth (lat {lat}, lon {lon}).");

        string? ele = point.Elements().FirstOrDefault(e => e.Name.LocalName == "ele")?.Value;
        return new Coord(lon, lat,
            ele != null && GeoXml.TryNumber(ele.Trim(), out double height) ? height : double.NaN);
    }

    /// <summary>Writes waypoints, routes and tracks. Returns whether the write left out
    /// or changed anything: a detail GPX has no place for, or an area written as its
    /// outline.
    /// </summary>
    public static bool Write(GeoDataset dataset, string path, CancellationToken cancellationToken)
    {
        bool transformed = false;

        // Character checks are off; detail text goes through GeoXml.Clean.
        var settings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            Encoding = new UTF8Encoding(false),
            CheckCharacters = false,
        };

        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write,
            FileShare.None, 64 * 1024);
        using var writer = XmlWriter.Create(stream, settings);

        writer.WriteStartDocument();
        writer.WriteStartElement("gpx", Gpx.NamespaceName);
        writer.WriteAttributeString("version", "1.1");
        writer.WriteAttributeString("creator", "Pelritor");

        foreach (GeoFeature feature in dataset.Features)
        {
            cancellationToken.ThrowIfCancellationRequested();
            GeoGeometry? geometry = feature.Geometry;
            if (geometry == null) continue;

            var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "gpx_type", "time" };
            foreach (string field in Fields) kept.Add(field);

            transformed |= feature.Properties.Any(
                p => !kept.Contains(p.Key) && GeoText.ToText(p.Value).Length > 0);

            bool routeKind = string.Equals(
                feature.FindText("gpx_type"), "route", StringComparison.OrdinalIgnoreCase);

            var lines = new List<GeoLineString>();
            bool outline = false;
            foreach (GeoGeometry part in geometry.Parts())
            {
                switch (part)
                {
                    case GeoPoint point:
                        WritePoint(writer, "wpt", point.Position, feature, withFields: true);
                        break;
                    case GeoLineString line:
                        lines.Add(line);
                        break;
                    case GeoPolygon polygon:
                        // GPX has no areas: each ring becomes a track segment, the
                        // outline of the area.
                        transformed = outline = true;
                        lines.AddRange(polygon.Rings.Select(ring => new GeoLineString(ring)));
                        break;
                }
            }

            if (lines.Count > 0)
                WriteLines(writer, lines, feature, routeKind && !outline);
        }

        writer.WriteEndElement();
        writer.WriteEndDocument();
        return transformed;
    }

    private static void WriteLines(
        XmlWriter writer, IReadOnlyList<GeoLineString> lines, GeoFeature feature, bool route)
    {
        if (route)
        {
            // GPX routes have one stop list, so branches become routes of their own.
            foreach (GeoLineString line in lines)
            {
                writer.WriteStartElement("rte");
                WriteFields(writer, feature, trackFields: true);
                foreach (Coord point in line.Points)
                    WritePoint(writer, "rtept", point, feature, withFields: false);
                writer.WriteEndElement();
            }
            return;
        }

        writer.WriteStartElement("trk");
        WriteFields(writer, feature, trackFields: true);
        foreach (GeoLineString line in lines)
        {
            writer.WriteStartElement("trkseg");
            for (int i = 0; i < line.Points.Count; i++)
                WritePoint(writer, "trkpt", line.Points[i], feature, withFields: false, line.Times?[i]);
            writer.WriteEndElement();
        }
        writer.WriteEndElement();
    }

    private static void WritePoint(
        XmlWriter writer, string element, Coord point, GeoFeature feature, bool withFields,
        DateTime? pointTime = null)
    {
        writer.WriteStartElement(element);

        // Decimal degrees on both coordinates.
        writer.WriteAttributeString("lat", GeoText.Degrees(point.Y));
        writer.WriteAttributeString("lon", GeoText.Degrees(point.X));

        if (point.HasZ)
            writer.WriteElementString("ele", GeoText.Height(point.Z));
        if (pointTime is { } pt)
            writer.WriteElementString("time", pt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));

        if (withFields)
        {
            string? time = Time(feature.FindText("time"));
            if (time != null) writer.WriteElementString("time", time);
            WriteFields(writer, feature, trackFields: false);
        }

        writer.WriteEndElement();
    }

    private static void WriteFields(XmlWriter writer, GeoFeature feature, bool trackFields)
    {
        foreach (string field in Fields)
        {
            // The number belongs to routes and tracks, the symbol to waypoints.
            if (field == "number" && !trackFields || field == "sym" && trackFields) continue;

            string? text = feature.FindText(field);
            if (text == null) continue;

            // The number has to be unsigned; a value that is not is left out.
            if (field == "number" && !uint.TryParse(text, NumberStyles.None,
                    CultureInfo.InvariantCulture, out _)) continue;

            writer.WriteElementString(field, GeoXml.Clean(text));
        }
    }

    /// <summary>The text as an xsd:dateTime in UTC, or null when it is not a date.</summary>
    private static string? Time(string? text)
        => text != null && DateTimeOffset.TryParse(
               text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)
            ? when.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
            : null;
}
