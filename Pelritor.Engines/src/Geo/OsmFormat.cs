using System.Globalization;
using System.Xml;
using Pelritor.Core.Conversion;

namespace Pelritor.Engines.Geo;

/// <summary>
/// The OpenStreetMap XML file (<c>.osm</c>) as a <see cref="GeoDataset"/>. Tagged nodes become
/// points, tagged ways become lines, closed ways tagged as areas become polygons, and
/// multipolygon and boundary relations become polygons, so a building or a landuse comes
/// out as one feature rather than a pile of lines.
/// </summary>
/// <remarks>
/// Repeated tag keys and values are shared string instances, so the many repeated keys and
/// values cost one string each; and every node's position is packed two coordinates to a
/// <see cref="long"/> rather than boxing a <see cref="Coord"/> per node.
/// </remarks>
internal static class OsmFormat {
    /// <summary>Past this size a file is refused.</summary>
    internal const long MaxFileBytes = 256L << 20;

    /// <summary>Past this many tags, refused the same way.</summary>
    internal const int MaxTags = 8_000_000;

    /// <summary>The OSM unit — degrees times ten million.</summary>
    private const double Scale = 1e7;

    /// <summary>
    /// The keys that make a closed way an area unless their value is one of those listed,
    /// and the keys that make it one only with a listed value.
    /// </summary>
    private static readonly Dictionary<string, string[]> AreaKeys = new(StringComparer.Ordinal) {
        ["building"] = [],
        ["building:part"] = [],
        ["landuse"] = [],
        ["amenity"] = [],
        ["shop"] = [],
        ["office"] = [],
        ["craft"] = [],
        ["tourism"] = [],
        ["historic"] = [],
        ["place"] = [],
        ["leisure"] = ["slipway", "track"],
        ["natural"] = ["coastline", "cliff", "ridge", "arete", "tree_row", "valley", "gorge", "earth_bank"],
        ["military"] = [],
        ["water"] = [],
        ["wetland"] = [],
        ["man_made"] = ["pipeline", "embankment", "breakwater", "groyne", "cutline", "dyke", "goods_conveyor"],
        ["landcover"] = [],
        ["aeroway"] = ["runway", "taxiway", "jet_bridge", "parking_position", "holding_position"],
        ["area:highway"] = [],
    };

    private static readonly Dictionary<string, string[]> AreaValues = new(StringComparer.Ordinal) {
        ["waterway"] = ["riverbank", "dock", "boatyard"],
        ["power"] = ["plant", "substation", "generator"],
        ["railway"] = ["platform", "station"],
        ["highway"] = ["rest_area", "services", "platform"],
        ["public_transport"] = ["platform", "station"],
    };

    /// <summary>One <c>&lt;way&gt;</c>: its node ids and its tags, and nothing of its place yet.</summary>
    private sealed record Way(long Id, long[] Nodes, List<KeyValuePair<string, object?>> Tags);

    /// <summary>One <c>&lt;relation&gt;</c>: its members and its tags.</summary>
    private sealed record Relation(long Id, List<Member> Members, List<KeyValuePair<string, object?>> Tags);

    /// <summary>One <c>&lt;member&gt;</c>.</summary>
    private readonly record struct Member(string Type, long Ref, string Role);

    /// <summary>
    /// Reads the file at <paramref name="path"/>. Nodes are kept by id as they are read, and
    /// the ways and relations are built into features afterwards, so a way need not follow
    /// its nodes.
    /// </summary>
    public static GeoDataset Read(
        string path,
        CancellationToken cancellationToken,
        long maxBytes = MaxFileBytes,
        int maxTags = MaxTags) {
        using FileStream stream = File.OpenRead(path);
        if (stream.Length > maxBytes) {
            throw new ConversionRefusedException("error.osm_too_large", (maxBytes >> 20) + " MB");
        }
        if (IsPbf(stream)) {
            throw new InvalidDataException("This is an OpenStreetMap PBF file (the binary download); only the XML .osm is supported.");
        }

        XmlReaderSettings settings = new() {
            // A file names no DTD and defines no entities.
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersFromEntities = 0,
            CheckCharacters = false,
            IgnoreComments = true,
            IgnoreWhitespace = true,
            IgnoreProcessingInstructions = true,
        };
        GeoDataset dataset = new() { Name = Path.GetFileNameWithoutExtension(path) };
        Dictionary<long, long> nodes = new();
        List<Way> ways = new();
        List<Relation> relations = new();
        ElementReader element = new(maxTags);
        try {
            using XmlReader xml = XmlReader.Create(stream, settings);
            xml.MoveToContent();
            if (xml.NodeType != XmlNodeType.Element || xml.LocalName != "osm") {
                throw new InvalidDataException("The file is XML but not OpenStreetMap: the root element is not <osm>.");
            }
            if (xml.IsEmptyElement) {
                return dataset;
            }

            xml.Read();
            int children = 0;
            while (!xml.EOF && (xml.NodeType != XmlNodeType.EndElement || xml.Depth != 0)) {
                if (xml.NodeType != XmlNodeType.Element) {
                    xml.Read();
                    continue;
                }

                if (++children % 4096 == 0) {
                    cancellationToken.ThrowIfCancellationRequested();
                }
                string kind = xml.LocalName;
                if (kind is not ("node" or "way" or "relation")) {
                    xml.Skip();
                    continue;
                }

                long id = Id(xml.GetAttribute("id"), kind);
                // An element marked as deleted in an edited file is read past and left out.
                bool deleted = xml.GetAttribute("action") == "delete"
                    || xml.GetAttribute("visible") == "false";
                long position = deleted || kind != "node"
                    ? 0
                    : Position(xml.GetAttribute("lat"), xml.GetAttribute("lon"), "node");
                element.Read(xml, nodes);
                if (deleted) {
                    continue;
                }
                switch (kind) {
                    case "node":
                        // Every node is kept, tagged or not: a way is a list of node ids.
                        nodes[id] = position;
                        if (element.Tags.Count > 0) {
                            dataset.Features.Add(new GeoFeature(new GeoPoint(ToCoord(position)), Properties("node", id, element.Tags)));
                        }
                        break;
                    case "way":
                        ways.Add(new Way(id, element.Nodes.ToArray(), [.. element.Tags]));
                        break;
                    default:
                        relations.Add(new Relation(id, [.. element.Members], [.. element.Tags]));
                        break;
                }
            }
        } catch (XmlException failure) {
            throw new InvalidDataException("The file is not valid XML (" + failure.Message + ")", failure);
        }

        bool partsMissing = false;
        foreach (Way way in ways) {
            cancellationToken.ThrowIfCancellationRequested();
            if (way.Tags.Count is 0) {
                // A way with no tags is not a feature of its own.
                continue;
            }
            List<Coord>? line = Line(way.Nodes, nodes);
            if (line is null) {
                partsMissing = true;
                continue;
            }
            if (line.Count < 2) {
                continue;
            }
            bool closed = way.Nodes.Length >= 4
                && way.Nodes[0] == way.Nodes[^1]
                && IsArea(way.Tags);
            IReadOnlyList<Coord>? ring = closed ? GeoRings.Close(line) : null;
            GeoGeometry geometry = ring is null ? new GeoLineString(line) : new GeoPolygon([ring]);
            dataset.Features.Add(new GeoFeature(geometry, Properties("way", way.Id, way.Tags)));
        }
        if (relations.Count > 0) {
            // Which way a member names, by its id.
            Dictionary<long, int> wayIndex = new(ways.Count);
            for (int i = 0; i < ways.Count; i++) {
                wayIndex[ways[i].Id] = i;
            }
            foreach (Relation relation in relations) {
                cancellationToken.ThrowIfCancellationRequested();
                string? type = Find(relation.Tags, "type");
                if (type is not ("multipolygon" or "boundary")) {
                    // Any other relation is not an area.
                    continue;
                }
                GeoGeometry? area = Area(relation, ways, wayIndex, nodes, cancellationToken, ref partsMissing);
                if (area is not null) {
                    dataset.Features.Add(new GeoFeature(area, Properties("relation", relation.Id, relation.Tags)));
                }
            }
        }
        dataset.PartsMissing = partsMissing;
        return dataset;
    }

    /// <summary>
    /// <c>true</c> for an <c>.osm.pbf</c> block stream: a four-byte length and a small
    /// <c>BlobHeader</c> whose first field, <c>type</c>, is "OSMHeader".
    /// </summary>
    private static bool IsPbf(Stream stream) {
        Span<byte> head = stackalloc byte[16];
        int read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        stream.Position = 0;
        return read >= 15
            && head[0] == 0 && head[4] == 0x0a && head[5] == 0x09
            && head[6..15].SequenceEqual("OSMHeader"u8);
    }

    /// <summary>
    /// Joins a relation's ways into its rings and builds the polygon, or returns
    /// <c>null</c> with <paramref name="missing"/> set when one is absent from the file.
    /// </summary>
    private static GeoGeometry? Area(
        Relation relation,
        List<Way> ways,
        Dictionary<long, int> wayIndex,
        Dictionary<long, long> nodes,
        CancellationToken cancellationToken,
        ref bool missing) {
        List<long[]> outer = [];
        List<long[]> inner = [];
        foreach (Member member in relation.Members) {
            if (member.Type is not "way" || member.Role is not ("" or "outer" or "inner")) {
                continue;
            }
            if (!wayIndex.TryGetValue(member.Ref, out int i)) {
                missing = true;
                return null;
            }
            (member.Role == "inner" ? inner : outer).Add(ways[i].Nodes);
        }
        if (outer.Count is 0) {
            return null;
        }
        List<List<long>>? outerRings = Join(outer);
        List<List<long>>? innerRings = Join(inner);
        if (outerRings is null || innerRings is null) {
            // A ring one end short of closing.
            missing = true;
            return null;
        }

        List<List<Coord>> rings = new(outerRings.Count + innerRings.Count);
        foreach ((List<long> ids, bool exterior) in outerRings.Select(r => (r, true))
                                          .Concat(innerRings.Select(r => (r, false)))) {
            List<Coord>? ring = Line(ids, nodes);
            if (ring is null) {
                missing = true;
                return null;
            }
            rings.Add([.. GeoRings.Oriented(ring, !exterior)]);
        }
        return ShapefileFormat.Polygons(rings, cancellationToken);
    }

    /// <summary>
    /// Joins ways that meet end to end into closed rings of their node ids, or returns
    /// <c>null</c> when one of them does not close.
    /// </summary>
    private static List<List<long>>? Join(List<long[]> ways) {
        // Each way is indexed by its two end nodes, so the way that continues a ring is
        // found directly.
        List<List<long>> rings = new();
        bool[] used = new bool[ways.Count];
        Dictionary<long, List<int>> freeByNode = new();
        for (int i = 0; i < ways.Count; i++) {
            if (ways[i].Length < 2) {
                used[i] = true;
                continue;
            }
            IndexWayEnd(freeByNode, ways[i][0], i);
            IndexWayEnd(freeByNode, ways[i][^1], i);
        }

        int Take(long node) {
            if (!freeByNode.TryGetValue(node, out List<int>? entries)) {
                return -1;
            }

            while (entries.Count > 0) {
                int last = entries[^1];
                entries.RemoveAt(entries.Count - 1);
                if (!used[last]) {
                    return last;
                }
            }
            return -1;
        }

        for (int seed = 0; seed < ways.Count; seed++) {
            if (used[seed]) {
                continue;
            }
            used[seed] = true;
            List<long> ring = new(ways[seed]);
            while (ring[0] != ring[^1]) {
                long next = ring[^1];
                int following = Take(next);
                if (following < 0) {
                    return null;
                }
                used[following] = true;
                long[] way = ways[following];
                if (way[0] == next) {
                    ring.AddRange(way.AsSpan(1));
                } else {
                    // Taken at its last node, walked backwards.
                    for (int i = way.Length - 2; i >= 0; i--) {
                        ring.Add(way[i]);
                    }
                }
            }
            rings.Add(ring);
        }
        return rings;
    }

    /// <summary>Registers one way end in the node-to-candidate ring-join index.</summary>
    internal static void IndexWayEnd(Dictionary<long, List<int>> byEnd, long node, int way) {
        if (!byEnd.TryGetValue(node, out List<int>? list)) {
            byEnd[node] = list = [];
        }
        list.Add(way);
    }

    /// <summary>
    /// The way's nodes as coordinates, or <c>null</c> when a referenced node is not in the
    /// file.
    /// </summary>
    private static List<Coord>? Line(IReadOnlyList<long> ids, Dictionary<long, long> nodes) {
        List<Coord> coords = new(ids.Count);
        foreach (long id in ids) {
            if (!nodes.TryGetValue(id, out long position)) {
                return null;
            }
            coords.Add(ToCoord(position));
        }
        return coords;
    }

    /// <summary>Whether the tags name a closed way as an enclosed space.</summary>
    private static bool IsArea(List<KeyValuePair<string, object?>> tags) {
        switch (Find(tags, "area")) {
            case "yes":
                return true;
            case "no":
                return false;
        }
        foreach ((string key, object? raw) in tags) {
            if (raw is string value && value != "no") {
                if (AreaKeys.TryGetValue(key, out string[]? disqualifiers)
                    && !Array.Exists(disqualifiers, value.Equals)) {
                    return true;
                }
                if (AreaValues.TryGetValue(key, out string[]? qualifying)
                    && Array.Exists(qualifying, value.Equals)) {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>The value of a key, or <c>null</c> when there is none.</summary>
    private static string? Find(List<KeyValuePair<string, object?>> tags, string key) {
        foreach ((string name, object? raw) in tags) {
            if (name == key) {
                return raw as string;
            }
        }
        return null;
    }

    /// <summary>The tags after two columns naming the element's type and id.</summary>
    private static List<KeyValuePair<string, object?>> Properties(
        string type, long id, List<KeyValuePair<string, object?>> tags) {
        List<KeyValuePair<string, object?>> result = new(tags.Count + 2) {
            new("osm_type", type),
            new("osm_id", id),
        };
        result.AddRange(tags);
        return result;
    }

    /// <summary>An id, or a readable refusal — without one an element reference cannot be resolved.</summary>
    private static long Id(string? text, string kind) {
        return long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long id)
            ? id
            : throw new InvalidDataException("An OpenStreetMap <" + kind + "> has no valid id.");
    }

    /// <summary>
    /// Packs a node's <c>lat</c> and <c>lon</c> — the OSM unit is degrees times ten million,
    /// so each fits in 32 bits, latitude above longitude.
    /// </summary>
    private static long Position(string? latText, string? lonText, string kind) {
        if (!GeoXml.TryNumber(latText ?? "", out double lat) || !GeoXml.TryNumber(lonText ?? "", out double lon)) {
            throw new InvalidDataException("An OpenStreetMap <" + kind + "> has no valid lat and lon.");
        }
        if (lat is < -90 or > 90 || lon is < -180 or > 180) {
            throw new InvalidDataException($"An OpenStreetMap <{kind}> is outside the Earth (lat {lat}, lon {lon}).");
        }
        return ((long)(int)Math.Round(lat * Scale) << 32) | (uint)(int)Math.Round(lon * Scale);
    }

    /// <summary>The position back as a coordinate.</summary>
    private static Coord ToCoord(long position) => new((int)position / Scale, (int)(position >> 32) / Scale);

    /// <summary>
    /// Reads one element's children — the <c>tag</c>s, the way's <c>nd</c>s and the
    /// relation's <c>member</c>s — and leaves the reader past its close tag. Every other
    /// child is skipped. The three lists are <i>reused</i> between elements, so a large file
    /// does not allocate three lists per element.
    /// </summary>
    private sealed class ElementReader(int maxTags) {
        /// <summary>At most this many strings are kept for sharing.</summary>
        private const int SharedLimit = 1 << 20;

        /// <summary>How many tags the file may carry.</summary>
        private readonly int _maxTags = maxTags;

        /// <summary>How many tags have been read so far.</summary>
        private int _tags;

        /// <summary>What this element was tagged with, in file order.</summary>
        public List<KeyValuePair<string, object?>> Tags { get; } = [];

        /// <summary>The nodes a way runs through, in order.</summary>
        public List<long> Nodes { get; } = [];

        /// <summary>The members a relation is made of.</summary>
        public List<Member> Members { get; } = [];

        /// <summary>
        /// Strings already handed out, so the keys and values a dump repeats many
        /// times are one instance each rather than one per occurrence. It stops taking new
        /// ones past a point, so a file with no repetition cannot grow it without limit.
        /// </summary>
        private readonly Dictionary<string, string> _strings = new(StringComparer.Ordinal);

        /// <summary>Keys already read on the current element; malformed duplicates are ignored, not stored.</summary>
        private readonly HashSet<string> _keys = new(StringComparer.Ordinal);

        /// <summary>Reads the element <paramref name="xml"/> is positioned on.</summary>
        public void Read(XmlReader xml, Dictionary<long, long> nodes) {
            Tags.Clear();
            Nodes.Clear();
            Members.Clear();
            _keys.Clear();
            if (xml.IsEmptyElement) {
                xml.Read();
                return;
            }
            int depth = xml.Depth;
            xml.Read();
            while (!xml.EOF && (xml.NodeType != XmlNodeType.EndElement || xml.Depth != depth)) {
                if (xml.NodeType != XmlNodeType.Element || xml.Depth != depth + 1) {
                    // Text between elements, and anything a child element holds itself.
                    xml.Read();
                    continue;
                }

                switch (xml.LocalName) {
                    case "tag":
                        string? key = xml.GetAttribute("k");
                        if (key is null or "") {
                            break;
                        }
                        if (!_keys.Add(key)) {
                            break;
                        }
                        if (++_tags > _maxTags) {
                            throw new ConversionRefusedException("error.osm_too_large", _maxTags.ToString(CultureInfo.InvariantCulture) + " tags");
                        }
                        Tags.Add(new KeyValuePair<string, object?>(Shared(key), Shared(xml.GetAttribute("v") ?? "")));
                        break;
                    case "nd":
                        long id = Id(xml.GetAttribute("ref"), "nd");
                        Nodes.Add(id);
                        string? latText = xml.GetAttribute("lat");
                        string? lonText = xml.GetAttribute("lon");
                        if (latText is not null && lonText is not null) {
                            // An nd carrying its own position is how a way gets its
                            // geometry without the node elements at all.
                            nodes.TryAdd(id, Position(latText, lonText, "nd"));
                        }
                        break;
                    case "member":
                        Members.Add(new Member(
                            xml.GetAttribute("type") ?? "",
                            Id(xml.GetAttribute("ref"), "member"),
                            xml.GetAttribute("role") ?? ""));
                        break;
                    // Any other child is skipped whole below.
                }
                xml.Skip();
            }
            xml.Read();
        }

        /// <summary>
        /// <paramref name="text"/>, unless the same text was already kept by another element,
        /// in which case that one is returned so the file's strings share storage for as long
        /// as anything refers to them.
        /// </summary>
        private string Shared(string text) {
            if (_strings.TryGetValue(text, out string? found)) {
                return found;
            }
            if (text.Length <= 32 && _strings.Count < SharedLimit) {
                _strings[text] = text;
            }
            return text;
        }
    }
}
