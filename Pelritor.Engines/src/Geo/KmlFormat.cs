/*
 * Reads KML or KMZ into a GeoDataset and writes a GeoDataset back out as KML or KMZ. Read opens
 * the file, or the chosen .kml entry of a zip with a size cap, and parses it through GeoXml.Load.
 * It then turns every Placemark found anywhere under <kml> into one GeoFeature, keeping its text
 * attributes and geometry. ReadGeometry recurses through MultiGeometry with a depth counter, and
 * Coordinates and TrackCoordinates turn coordinate text into Coord values. Write streams one
 * Document of Placemarks through an XmlWriter, choosing per line between a gx:Track and a
 * LineString with coordTimes kept in ExtendedData. Elements are matched by local name on read, so
 * namespace prefixes never decide what is recognized.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;

namespace Pelritor.Engines.Geo;

/// <summary>
/// KML and KMZ: only geometry and attributes, never colors or styles. Placemarks come out flat in
/// document order; Folder and styling structure is not reproduced. gx:Track and gx:MultiTrack are
/// read as plain lines. A line with a time and a height at every point is written as a gx:Track;
/// other timed lines keep their times in an extended data entry named coordTimes.
/// </summary>
internal static class KmlFormat
{
    /// <summary>
    /// Default namespace of the written &lt;kml&gt; root; reading ignores namespaces and matches
    /// local names only.
    /// </summary>
    private static readonly XNamespace Kml = "http://www.opengis.net/kml/2.2";

    /// <summary>
    /// The gx namespace (the Google Earth extension), which defines the gx:Track that carries
    /// coordinate times in standard KML.
    /// </summary>
    private const string Gx = "http://www.google.com/kml/ext/2.2";

    /// <summary>Refuse a document that is really a decompression bomb.</summary>
    internal const long MaxKmlBytes = 256L * 1024 * 1024;

    /// <summary>Stop a document that nests geometries too deeply.</summary>
    private const int MaxGeometryDepth = 32;

    // ---------------------------------------------------------------- read

    public static GeoDataset Read(string path, bool zipped, CancellationToken cancellationToken, long maxKmlBytes = MaxKmlBytes)
    {
        // Filled by one of the two branches below; both parse with the same GeoXml.Load call.
        XDocument document;
        if (zipped)
        {
            ZipArchive archive;
            try
            {
                // Only a bad archive is rewrapped with a KMZ-specific message; other failures such
                // as a missing file propagate unchanged.
                archive = ZipFile.OpenRead(path);
            }
            catch (InvalidDataException ex)
            {
                throw new InvalidDataException("The file is not a valid KMZ archive (" + ex.Message + ")", ex);
            }

            using (archive)
            {
                // An entry named exactly doc.kml at the archive root wins, case-insensitively;
                // otherwise the first entry in archive order whose name ends in .kml is used.
                var entry = archive.Entries
                    .FirstOrDefault(e => e.FullName.Equals("doc.kml", StringComparison.OrdinalIgnoreCase))
                            ?? archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".kml", StringComparison.OrdinalIgnoreCase))
                            ?? throw new InvalidDataException("The KMZ has no .kml file inside.");
                // Checks the size declared in the zip directory before anything is decompressed;
                // the message reports both sizes in whole megabytes, rounded down by integer
                // division.
                if (entry.Length > maxKmlBytes)
                {
                    throw new InvalidDataException($"The .kml inside the KMZ is too large ({entry.Length / (1024 * 1024)} MB, the limit is {maxKmlBytes / (1024 * 1024)} MB).");
                }

                // The declared Length can be wrong, so the decompressed stream is capped as well.
                using var capped = new LimitedStream(entry.Open(), maxKmlBytes,
                    "The .kml inside the KMZ is larger than " + (maxKmlBytes / (1024 * 1024)) + " MB.");
                document = GeoXml.Load(capped, 3000000);
            }
        }
        else
        {
            using FileStream fileStream = File.OpenRead(path);
            document = GeoXml.Load(fileStream, 3000000);
        }

        XElement? root = document.Root;
        // Only the local name is compared, case-insensitively, so a <kml> root in any namespace or
        // none is accepted.
        if (root is null || !root.Name.LocalName.Equals("kml", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The file is XML but not KML: the root element is not <kml>.");
        }

        var dataset = new GeoDataset
        {
            Name = Path.GetFileNameWithoutExtension(path),
        };

        // Descendants reaches Placemarks inside Folders and Documents at any depth, and they are
        // added flat in document order; cancellation is checked once per Placemark.
        foreach (XElement placemark in root.Descendants().Where(e => e.Name.LocalName == "Placemark"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            dataset.Features.Add(ReadPlacemark(placemark));
        }

        return dataset;
    }

    /// <summary>
    /// Builds the property list in a fixed order: name, then description, then Data and SimpleData
    /// values, then reads the direct-child geometry.
    /// </summary>
    private static GeoFeature ReadPlacemark(XElement placemark)
    {
        var properties = new List<KeyValuePair<string, object?>>();

        // An empty or whitespace-only <name> is trimmed to "" and is not stored.
        string? name = Text(placemark, "name");
        if (name is {Length: > 0})
        {
            properties.Add(new KeyValuePair<string, object?>("name", name));
        }

        string? description = Text(placemark, "description");
        if (description is {Length: > 0})
        {
            properties.Add(new KeyValuePair<string, object?>("description", description));
        }

        // Seeded with the keys already taken, so a Data entry called "name" or "Description" is
        // dropped when the Placemark had its own non-empty element of that name.
        var usedKeys = new HashSet<string>(properties.Select(p => p.Key), StringComparer.OrdinalIgnoreCase);
        // Descendants also finds SimpleData nested inside SchemaData, not only direct Data
        // children.
        foreach (XElement datum in placemark.Descendants().Where(e =>
                     e.Name.LocalName == "Data" || e.Name.LocalName == "SimpleData"))
        {
            var key = (string?)datum.Attribute("name");
            if (string.IsNullOrEmpty(key))
            {
                continue;
            }

            // A Data element takes the text of its <value> child when one exists, otherwise its
            // whole text; SimpleData carries the value directly.
            string raw = datum.Name.LocalName == "Data"
                ? (Text(datum, "value") ?? datum.Value)
                : datum.Value;
            // Keys are compared case-insensitively, so of "Speed" and "speed" only the first one
            // met is kept.
            if (!usedKeys.Add(key))
            {
                continue;
            }

            // The raw text is trimmed before GeoText.Typed converts it into the stored value.
            properties.Add(new KeyValuePair<string, object?>(key, GeoText.Typed(raw.Trim())));
        }

        // KML permits one geometry element per Placemark; the list form is kept for the few writers
        // that put in more.
        List<GeoGeometry> geometries = placemark.Elements()
            .Select(e => ReadGeometry(e, 0))
            .OfType<GeoGeometry>()
            .ToList();

        // Several geometries under one Placemark are kept together as a GeoCollection instead of
        // keeping only the first.
        GeoGeometry? geometry = geometries.Count switch
        {
            0 => null,
            1 => geometries[0],
            _ => new GeoCollection(geometries),
        };

        return new GeoFeature(geometry, properties);
    }

    private static GeoGeometry? ReadGeometry(XElement element, int depth)
    {
        // Only MultiGeometry passes depth + 1, so the counter measures MultiGeometry nesting; a
        // Placemark starts at 0 and the read fails once a part would sit at depth 33.
        if (depth > MaxGeometryDepth)
        {
            throw new InvalidDataException($"The KML nests geometries more than {MaxGeometryDepth} levels deep.");
        }

        switch (element.Name.LocalName)
        {
            case "Point":
            {
                List<Coord> coords = Coordinates(element);
                // A Point with several tuples keeps only the first; a Point with no coordinates
                // yields no geometry.
                return coords.Count == 0 ? null : new GeoPoint(coords[0]);
            }
            case "LineString":
            case "LinearRing":
            {
                List<Coord> coords = Coordinates(element);
                // A LinearRing met outside a Polygon is read as an open line, and fewer than two
                // positions give no geometry.
                return coords.Count >= 2 ? new GeoLineString(coords, null) : null;
            }
            case "Track":
            case "MultiTrack":
            {
                // gx:MultiTrack holds gx:Tracks, and a gx:Track directly in the Placemark is read
                // on its own.
                List<XElement> tracks = element.Name.LocalName == "Track"
                    ? [element]
                    : element.Elements().Where(e => e.Name.LocalName == "Track").ToList();
                // Track times in <when> are not read; tracks with fewer than two coords are
                // dropped before choosing between a single line and a multiline.
                List<IReadOnlyList<Coord>> lines = tracks
                    .Select(TrackCoordinates)
                    .Where(l => l.Count >= 2)
                    .Select(l => (IReadOnlyList<Coord>)l)
                    .ToList();
                return lines.Count switch
                {
                    0 => null,
                    1 => new GeoLineString(lines[0], null),
                    _ => new GeoMultiLineString(lines),
                };
            }
            case "Polygon":
            {
                IReadOnlyList<Coord>? outer = null;
                List<IReadOnlyList<Coord>> holes = [];
                // Sorting puts outerBoundaryIs first, so the first boundary that yields a ring
                // becomes the outer ring; if no outer boundary yields one, the first inner ring
                // takes its place.
                foreach (XElement boundary in element.Elements()
                             .Where(e => e.Name.LocalName is "outerBoundaryIs" or "innerBoundaryIs")
                             .OrderBy(e => e.Name.LocalName == "outerBoundaryIs" ? 0 : 1))
                {
                    XElement? ring = boundary.Descendants().FirstOrDefault(e => e.Name.LocalName == "LinearRing");
                    if (ring is null)
                    {
                        continue;
                    }

                    // GeoRings.Close returns null for a ring it cannot close, and such a boundary
                    // is skipped instead of failing the read.
                    IReadOnlyList<Coord>? closed = GeoRings.Close(Coordinates(ring));
                    if (closed is null)
                    {
                        continue;
                    }

                    if (outer is null)
                    {
                        outer = closed;
                    }
                    else
                    {
                        holes.Add(closed);
                    }
                }

                if (outer is null)
                {
                    return null;
                }

                // GeoPolygon takes all rings in one list with the outer ring at index 0, the same
                // layout WritePolygon relies on.
                holes.Insert(0, outer);
                return new GeoPolygon(holes);
            }
            case "MultiGeometry":
            {
                List<GeoGeometry> parts = element.Elements()
                    .Select(e => ReadGeometry(e, depth + 1))
                    .OfType<GeoGeometry>()
                    .ToList();
                switch (parts.Count)
                {
                    case 0:
                        return null;
                    case 1:
                        return parts[0];
                    default:
                        // A nested MultiGeometry comes back as a multi type, not a GeoPoint or
                        // GeoLineString, so mixing it with simple parts falls through to a
                        // GeoCollection.
                        if (parts.All(p => p is GeoPoint))
                        {
                            var points = new List<Coord>();
                            points.AddRange(parts.Cast<GeoPoint>().Select(p => p.Position));
                            return new GeoMultiPoint(points);
                        }

                        if (parts.All(p => p is GeoLineString))
                        {
                            var lines = new List<IReadOnlyList<Coord>>();
                            lines.AddRange(parts.Cast<GeoLineString>().Select(p => p.Points));
                            return new GeoMultiLineString(lines);
                        }

                        if (parts.All(p => p is GeoPolygon))
                        {
                            var polygons = new List<GeoPolygon>();
                            polygons.AddRange(parts.Cast<GeoPolygon>());
                            return new GeoMultiPolygon(polygons);
                        }

                        return new GeoCollection(parts);
                }
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns an empty list when there is no direct &lt;coordinates&gt; child; a malformed tuple
    /// throws instead of being skipped.
    /// </summary>
    private static List<Coord> Coordinates(XElement element)
    {
        XElement? coordinates = element.Elements().FirstOrDefault(e => e.Name.LocalName == "coordinates");
        var result = new List<Coord>();
        if (coordinates is null)
        {
            return result;
        }

        // <coordinates> is whitespace-separated, but some writers separate the values inside one
        // tuple with spaces instead of the required comma; glue those back before tokenizing.
        string[] tokens = GlueCommas(coordinates.Value)
            .Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        foreach (string token in tokens)
        {
            string[] parts = token.Split(',');
            if (parts.Length < 2 || !GeoXml.TryNumber(parts[0], out double lon)
                                 || !GeoXml.TryNumber(parts[1], out double lat))
            {
                // The token is cut to 40 characters by Shorten so a huge bad coordinate string
                // cannot flood the message.
                throw new InvalidDataException("A KML position is not \"longitude,latitude\": \"" + Shorten(token) + "\".");
            }

            // A missing or unparseable third value gives NaN, which the Coord appears to treat as
            // "no height".
            double z = parts.Length > 2 && GeoXml.TryNumber(parts[2], out double height) ? height : double.NaN;
            result.Add(new Coord(lon, lat, z));
        }

        return result;
    }

    /// <summary>Reattaches tuple values that writers separated with spaces instead of commas.</summary>
    private static string GlueCommas(string text)
    {
        // Text without any comma cannot hold split tuples, so it is returned untouched.
        if (!text.Contains(',', StringComparison.Ordinal))
        {
            return text;
        }

        var sb = new System.Text.StringBuilder(text.Length);
        // Holds the first whitespace character of the current run; it is emitted only if the next
        // non-space character is not a comma, so spaces on either side of a comma vanish. Example:
        // "1 , 2 3,4" becomes "1,2 3,4".
        char pendingSpace = '\0';
        bool prevComma = false;
        foreach (char c in text)
        {
            if (char.IsWhiteSpace(c))
            {
                // Whitespace right after a comma is never remembered, and later whitespace in the
                // same run is dropped, so each run collapses to its first character.
                if (!prevComma && pendingSpace == '\0')
                {
                    pendingSpace = c;
                }

                continue;
            }

            if (c != ',' && pendingSpace != '\0')
            {
                sb.Append(pendingSpace);
            }

            pendingSpace = '\0';
            sb.Append(c);
            prevComma = c == ',';
        }

        // Whitespace at the very end is kept as one character; the later split with
        // RemoveEmptyEntries discards it.
        if (pendingSpace != '\0')
        {
            sb.Append(pendingSpace);
        }

        return sb.ToString();
    }

    /// <summary>
    /// A gx:coord is space separated with longitude first — the order convention KML inherits from
    /// LineString.
    /// </summary>
    private static List<Coord> TrackCoordinates(XElement track)
    {
        var result = new List<Coord>();
        // Only the gx:coord children are read; the <when> elements are ignored here, so times are
        // not attached to the line.
        foreach (XElement coord in track.Elements().Where(e => e.Name.LocalName == "coord"))
        {
            string[] parts = coord.Value.Split([' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || !GeoXml.TryNumber(parts[0], out double lon)
                                 || !GeoXml.TryNumber(parts[1], out double lat))
            {
                throw new InvalidDataException("A KML track position is not \"longitude latitude\": \"" + Shorten(coord.Value) + "\".");
            }

            // As with <coordinates>, a missing or unreadable height becomes NaN rather than an
            // error.
            double z = parts.Length > 2 && GeoXml.TryNumber(parts[2], out double height) ? height : double.NaN;
            result.Add(new Coord(lon, lat, z));
        }

        return result;
    }

    private static string? Text(XElement parent, string name)
    {
        // Null when the child is absent; present text is trimmed, so whitespace-only text comes
        // back as "".
        return parent.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim();
    }

    private static string Shorten(string text)
    {
        // Example: a 50-character token keeps its first 40 characters and gets an ellipsis
        // appended.
        return text.Length > 40 ? text[..40] + "…" : text;
    }

    // ---------------------------------------------------------------- write

    public static void Write(GeoDataset dataset, string path, bool zipped, CancellationToken cancellationToken)
    {
        if (!zipped)
        {
            // A plain .kml is written straight to the file, replacing any existing one.
            using var document = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
            WriteDocument(dataset, document, cancellationToken);
            return;
        }

        using var archive = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
        // The using declarations dispose in reverse order: the entry stream closes first, then the
        // archive writes its directory, then the file stream closes.
        using var zip = new ZipArchive(archive, ZipArchiveMode.Create);
        // The document is always stored as doc.kml, the same name Read looks for first.
        ZipArchiveEntry entry = zip.CreateEntry("doc.kml", CompressionLevel.Optimal);
        using Stream stream = entry.Open();
        WriteDocument(dataset, stream, cancellationToken);
    }

    private static void WriteDocument(GeoDataset dataset, Stream stream, CancellationToken cancellationToken)
    {
        // UTF8Encoding(false) writes UTF-8 without a byte order mark.
        var settings = new XmlWriterSettings
        {
            Indent = true,
            IndentChars = "  ",
            Encoding = new System.Text.UTF8Encoding(false),
            // Attribute values come straight from file contents; forbidding the XML-illegal
            // control characters here would refuse to save a dataset whose data we only copied.
            CheckCharacters = false,
        };

        using XmlWriter writer = XmlWriter.Create(stream, settings);

        writer.WriteStartDocument();
        writer.WriteStartElement("kml", Kml.NamespaceName);
        writer.WriteStartElement("Document");
        // The dataset name goes into the Document's <name>; Read takes the dataset name from the
        // file name instead.
        writer.WriteElementString("name", GeoXml.Clean(dataset.Name));

        foreach (GeoFeature feature in dataset.Features)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // SparseHeights is a dataset-wide flag passed down to WriteCoordinates for every
            // geometry.
            WritePlacemark(writer, feature, dataset.SparseHeights);
        }

        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndDocument();
    }

    private static void WritePlacemark(XmlWriter writer, GeoFeature feature, bool sparseHeights)
    {
        writer.WriteStartElement("Placemark");

        // Only a top-level line can become a track; lines inside a multi geometry are written by
        // WriteGeometry without this Placemark-level check.
        var line = feature.Geometry as GeoLineString;
        // A line with a time and a height at every point becomes a real KML track (a gx:Track),
        // which apps that recognize the standard element show as a track.
        bool asTrack = line is not null && IsTrack(line);

        // The first of name, title or label that FindText accepts becomes <name>, and the same
        // applies to the description candidates.
        string? name = feature.FindText(["name", "title", "label"]);
        if (name is not null)
        {
            writer.WriteElementString("name", GeoXml.Clean(name));
        }

        string? description = feature.FindText(["description", "desc", "comment"]);
        if (description is not null)
        {
            writer.WriteElementString("description", GeoXml.Clean(description));
        }

        // Attributes already written as name/description or as a line's own timestamps go neither
        // into <ExtendedData> nor twice. A standard gx:Track carries its own times, and coordTimes
        // rides along only when the line cannot be a standard track.
        List<KeyValuePair<string, object?>> extended = feature.Properties
            .Where(p => !IsNameOrDescription(p.Key, name, description, feature)
                        && (line?.Times is null || !p.Key.Equals("coordTimes", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // The block is opened even with no other attributes when a timed line cannot be a
        // gx:Track, because its times must still go into coordTimes.
        if (extended.Count > 0 || (line?.Times is not null && !asTrack))
        {
            writer.WriteStartElement("ExtendedData");
            // Ordinal comparison, so keys that differ only in case are still written as separate
            // Data entries, while an exact repeat is dropped.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach ((string key, object? value) in extended)
            {
                if (!seen.Add(key))
                {
                    continue;
                }

                writer.WriteStartElement("Data");
                writer.WriteAttributeString("name", GeoXml.Clean(key));
                writer.WriteElementString("value", GeoXml.Clean(GeoText.ToText(value)));
                writer.WriteEndElement();
            }

            // Any stored coordTimes property was filtered out above, so this rebuilt entry is the
            // only coordTimes written.
            if (line?.Times is not null && !asTrack)
            {
                writer.WriteStartElement("Data");
                writer.WriteAttributeString("name", "coordTimes");
                // Times become a JSON array of strings in whole-second precision with a literal Z;
                // a null time is written as JSON null.
                writer.WriteElementString("value", JsonSerializer.Serialize(
                    line.Times.Select(t => t?.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture))));
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }

        if (feature.Geometry is not null)
        {
            WriteGeometry(writer, feature.Geometry, sparseHeights);
        }

        writer.WriteEndElement();
    }

    /// <summary>
    /// True only if every time is set and every point has a height; a single missing time or height
    /// makes the line a plain LineString.
    /// </summary>
    private static bool IsTrack(GeoLineString line)
    {
        return line.Times is not null
               && line.Times.All(t => t is not null)
               && line.Points.All(p => p.HasZ);
    }

    /// <summary>
    /// Matches the key against the property that FirstKey picks, so only that one property is
    /// skipped, and only when its element was actually written.
    /// </summary>
    private static bool IsNameOrDescription(string key, string? name, string? description, GeoFeature feature)
    {
        string? nameKey = FirstKey(feature, "name", "title", "label");
        string? descriptionKey = FirstKey(feature, "description", "desc", "comment");
        return (name is not null && key.Equals(nameKey, StringComparison.OrdinalIgnoreCase))
               || (description is not null && key.Equals(descriptionKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Takes the candidate names in priority order and returns the first property key that matches
    /// case-insensitively and has non-empty text, keeping the key's own spelling.
    /// </summary>
    private static string? FirstKey(GeoFeature feature, params string[] names)
    {
        foreach (string wanted in names)
        {
            KeyValuePair<string, object?> match = feature.Properties.FirstOrDefault(p =>
                p.Key.Equals(wanted, StringComparison.OrdinalIgnoreCase) && GeoText.ToText(p.Value).Length > 0);
            if (match.Key is not null)
            {
                return match.Key;
            }
        }

        return null;
    }

    private static void WriteGeometry(XmlWriter writer, GeoGeometry geometry, bool sparseHeights)
    {
        switch (geometry)
        {
            case GeoPoint point:
                writer.WriteStartElement("Point");
                WriteCoordinates(writer, [point.Position], sparseHeights);
                writer.WriteEndElement();
                break;

            // The time check repeats part of IsTrack so the compiler knows Times is not null
            // inside the case.
            case GeoLineString line when line.Times is not null && IsTrack(line):
            {
                // A standard gx:Track: when elements paired with gx:coord elements, which other
                // mapping apps accept as a track rather than a plain path.
                writer.WriteStartElement("gx", "Track", Gx);
                // All <when> elements come before all gx:coord elements, and the n-th time belongs
                // to the n-th point; IsTrack guarantees each time is set, so Value cannot fail.
                foreach (DateTime? time in line.Times)
                {
                    writer.WriteElementString("when", time!.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                        CultureInfo.InvariantCulture));
                }

                foreach (Coord p in line.Points)
                {
                    // gx:coord separates longitude, latitude and height with spaces, unlike the
                    // commas of <coordinates>.
                    writer.WriteElementString("gx", "coord", Gx,
                        GeoText.Degrees(p.X) + " "
                        + GeoText.Degrees(p.Y) + " "
                        + GeoText.Height(p.Z));
                }

                writer.WriteEndElement();
                break;
            }

            case GeoLineString line:
                writer.WriteStartElement("LineString");
                WriteCoordinates(writer, line.Points, sparseHeights);
                writer.WriteEndElement();
                break;

            case GeoPolygon polygon:
                WritePolygon(writer, polygon, sparseHeights);
                break;

            // Multi types and collections become a MultiGeometry whose parts are written
            // recursively with the same rules.
            default:
                writer.WriteStartElement("MultiGeometry");
                foreach (GeoGeometry part in geometry.Parts())
                {
                    WriteGeometry(writer, part, sparseHeights);
                }

                writer.WriteEndElement();
                break;
        }
    }

    private static void WritePolygon(XmlWriter writer, GeoPolygon polygon, bool sparseHeights)
    {
        writer.WriteStartElement("Polygon");
        for (int i = 0; i < polygon.Rings.Count; i++)
        {
            writer.WriteStartElement(i == 0 ? "outerBoundaryIs" : "innerBoundaryIs");
            writer.WriteStartElement("LinearRing");
            // GeoRings.Oriented receives true only for ring 0, so the outer ring and the holes are
            // put in separate orientations as they are written.
            WriteCoordinates(writer, GeoRings.Oriented(polygon.Rings[i], i == 0), sparseHeights);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        writer.WriteEndElement();
    }

    private static void WriteCoordinates(XmlWriter writer, IReadOnlyList<Coord> points, bool sparseHeights)
    {
        // If no point has a height, every tuple is written as two values.
        bool hasZ = points.Any(p => p.HasZ);
        writer.WriteStartElement("coordinates");
        // When some points have heights, SparseHeights decides the others: for points (1,2) and
        // (3,4,10) it writes "1,2 3,4,10", otherwise "1,2,0 3,4,10", with numbers formatted by
        // GeoText.
        writer.WriteString(string.Join(' ', points.Select(p =>
            !hasZ || (sparseHeights && !p.HasZ)
                ? GeoText.Degrees(p.X) + "," + GeoText.Degrees(p.Y)
                : GeoText.Degrees(p.X) + "," + GeoText.Degrees(p.Y) + "," + GeoText.Height(p.HasZ ? p.Z : 0))));
        writer.WriteEndElement();
    }
}
