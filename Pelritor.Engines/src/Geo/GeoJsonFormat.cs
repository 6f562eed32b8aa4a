using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pelritor.Engines.Geo;

/// <summary>Reads and writes GeoJSON: a feature collection, one feature or a bare geometry.</summary>
/// <remarks>A line's point times travel as the <c>coordTimes</c> property, the way GPX and
/// KML tools write them. Detail values that are objects or arrays are kept as JSON.</remarks>
internal static class GeoJsonFormat
{
    public static GeoDataset Read(string path, CancellationToken cancellationToken)
    {
        JsonNode? root;
        try
        {
            using var stream = File.OpenRead(path);
            root = JsonNode.Parse(stream, documentOptions: new JsonDocumentOptions { MaxDepth = 256, AllowTrailingCommas = true });
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The file is not valid JSON (" + ex.Message + ")", ex);
        }
        if (root is not JsonObject document)
            throw new InvalidDataException("The file is JSON but not GeoJSON: it is not an object.");

        var dataset = new GeoDataset
        {
            Name = document["name"] is JsonValue name && name.TryGetValue(out string? text) ? text : Path.GetFileNameWithoutExtension(path),
        };
        if (document["crs"]?["properties"]?["name"] is JsonValue crsName && crsName.TryGetValue(out string? crs))
        {
            dataset.Crs = GeoCrs.FromName(crs) ?? throw GeoCrs.Unsupported(crs);
            dataset.CrsDeclared = true;
        }
        switch ((string?)document["type"])
        {
            case "FeatureCollection":
                foreach (JsonNode? feature in document["features"] as JsonArray ?? [])
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (feature is JsonObject member)
                        dataset.Features.Add(Feature(member));
                }
                break;
            case "Feature":
                dataset.Features.Add(Feature(document));
                break;
            default:
                dataset.Features.Add(new GeoFeature(Geometry(document, 0), []));
                break;
        }
        return dataset;
    }

    private static GeoFeature Feature(JsonObject feature)
    {
        var properties = new List<KeyValuePair<string, object?>>();
        if (feature["properties"] is JsonObject members)
            foreach ((string key, JsonNode? value) in members)
                properties.Add(new(key, Value(value)));
        var geometry = feature["geometry"] is JsonObject shape ? Geometry(shape, 0) : null;
        // Point times come back onto the line they belong to.
        if (geometry is GeoLineString line
            && properties.FirstOrDefault(p => p.Key == "coordTimes").Value is JsonArray times
            && times.Count == line.Points.Count)
            geometry = new GeoLineString(line.Points, [.. times.Select(Time)]);
        return new GeoFeature(geometry, properties);
    }

    private static DateTime? Time(JsonNode? node)
        => node is JsonValue value && value.TryGetValue(out string? text)
           && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime time)
            ? time : null;

    private static object? Value(JsonNode? node)
    {
        if (node is not JsonValue value)
            return node?.DeepClone();
        switch (value.GetValueKind())
        {
            case JsonValueKind.String:
                return value.GetValue<string>();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.Number:
                return value.TryGetValue(out long whole) ? whole : value.GetValue<double>();
            default:
                return null;
        }
    }

    private static GeoGeometry? Geometry(JsonObject shape, int depth)
    {
        if (depth > 32)
            throw new InvalidDataException("The geometries are nested too deeply.");
        JsonNode? c = shape["coordinates"];
        switch ((string?)shape["type"])
        {
            case "Point":
                return c is JsonArray ? new GeoPoint(Position(c)) : null;
            case "MultiPoint":
                return new GeoMultiPoint(Positions(c));
            case "LineString":
                return new GeoLineString(Positions(c));
            case "MultiLineString":
                return new GeoMultiLineString([.. Items(c).Select(Positions)]);
            case "Polygon":
                return Polygon(c);
            case "MultiPolygon":
                return new GeoMultiPolygon([.. Items(c).Select(Polygon)]);
            case "GeometryCollection":
                return new GeoCollection([.. Items(shape["geometries"]).OfType<JsonObject>()
                    .Select(g => Geometry(g, depth + 1)).OfType<GeoGeometry>()]);
            default:
                throw new InvalidDataException($"“{(string?)shape["type"]}” is not a GeoJSON geometry type.");
        }
    }

    private static GeoPolygon Polygon(JsonNode? rings) => new([.. Items(rings).Select(Positions)]);

    private static IEnumerable<JsonNode?> Items(JsonNode? node)
        => node as JsonArray ?? throw new InvalidDataException("A GeoJSON geometry lacks its coordinate arrays.");

    private static IReadOnlyList<Coord> Positions(JsonNode? node) => [.. Items(node).Select(Position)];

    private static Coord Position(JsonNode? node)
    {
        if (node is not JsonArray { Count: >= 2 } numbers)
            throw new InvalidDataException("A GeoJSON position has fewer than two numbers.");
        return new Coord(Number(numbers[0]), Number(numbers[1]), numbers.Count > 2 ? Number(numbers[2]) : double.NaN);
    }

    private static double Number(JsonNode? node)
        => node is JsonValue value && value.GetValueKind() == JsonValueKind.Number
            ? value.GetValue<double>()
            : throw new InvalidDataException("A GeoJSON coordinate is not a number.");

    public static void Write(GeoDataset dataset, string path, CancellationToken cancellationToken)
    {
        using var stream = File.Create(path);
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        writer.WriteStartObject();
        writer.WriteString("type", "FeatureCollection");
        if (dataset.Name.Length > 0)
            writer.WriteString("name", dataset.Name);
        writer.WriteStartArray("features");
        foreach (GeoFeature feature in dataset.Features)
        {
            cancellationToken.ThrowIfCancellationRequested();
            writer.WriteStartObject();
            writer.WriteString("type", "Feature");
            writer.WriteStartObject("properties");
            foreach ((string key, object? value) in feature.Properties)
            {
                writer.WritePropertyName(key);
                WriteValue(writer, value);
            }
            if (feature.Geometry is GeoLineString { Times: { } times } && feature.Find("coordTimes") is null)
            {
                writer.WriteStartArray("coordTimes");
                foreach (DateTime? time in times)
                    WriteValue(writer, time?.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
                writer.WriteEndArray();
            }
            writer.WriteEndObject();
            writer.WritePropertyName("geometry");
            if (feature.Geometry is null)
                writer.WriteNullValue();
            else
                WriteGeometry(writer, feature.Geometry);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    private static void WriteValue(Utf8JsonWriter writer, object? value)
    {
        switch (value)
        {
            case null: writer.WriteNullValue(); break;
            case string text: writer.WriteStringValue(text); break;
            case bool flag: writer.WriteBooleanValue(flag); break;
            case long whole: writer.WriteNumberValue(whole); break;
            case double real when double.IsFinite(real): writer.WriteNumberValue(real); break;
            case JsonNode node: node.WriteTo(writer); break;
            default: writer.WriteStringValue(GeoText.ToText(value)); break;
        }
    }

    private static void WriteGeometry(Utf8JsonWriter writer, GeoGeometry geometry)
    {
        writer.WriteStartObject();
        writer.WriteString("type", geometry.TypeName);
        if (geometry is GeoCollection collection)
        {
            writer.WriteStartArray("geometries");
            foreach (GeoGeometry member in collection.Geometries)
                WriteGeometry(writer, member);
            writer.WriteEndArray();
        }
        else
        {
            writer.WritePropertyName("coordinates");
            switch (geometry)
            {
                case GeoPoint point: WritePosition(writer, point.Position); break;
                case GeoMultiPoint points: WritePositions(writer, points.Points); break;
                case GeoLineString line: WritePositions(writer, line.Points); break;
                case GeoMultiLineString lines: WriteList(writer, lines.Lines, l => WritePositions(writer, l)); break;
                case GeoPolygon polygon: WriteRings(writer, polygon); break;
                case GeoMultiPolygon polygons: WriteList(writer, polygons.Polygons, p => WriteRings(writer, p)); break;
            }
        }
        writer.WriteEndObject();
    }

    /// <summary>Outer rings run counter-clockwise and holes clockwise, as RFC 7946 asks.</summary>
    private static void WriteRings(Utf8JsonWriter writer, GeoPolygon polygon)
    {
        int index = 0;
        WriteList(writer, polygon.Rings, ring => WritePositions(writer, GeoRings.Oriented(ring, counterClockwise: index++ == 0)));
    }

    private static void WriteList<T>(Utf8JsonWriter writer, IEnumerable<T> items, Action<T> write)
    {
        writer.WriteStartArray();
        foreach (T item in items)
            write(item);
        writer.WriteEndArray();
    }

    private static void WritePositions(Utf8JsonWriter writer, IEnumerable<Coord> points)
        => WriteList(writer, points, p => WritePosition(writer, p));

    private static void WritePosition(Utf8JsonWriter writer, Coord position)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(position.X);
        writer.WriteNumberValue(position.Y);
        if (position.HasZ)
            writer.WriteNumberValue(position.Z);
        writer.WriteEndArray();
    }
}
