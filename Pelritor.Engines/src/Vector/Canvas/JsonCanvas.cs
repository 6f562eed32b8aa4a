using System.IO;
using System.Text.Json;
using Pelritor.Core.Conversion;

namespace Pelritor.Engines.Vector.Canvas;

/// <summary>
/// The reading of a canvas from Obsidian – <c>name.canvas</c>, a JSON map of cards and the lines between them. Nodes
/// stand where the author put them and keep the order they are written in, so the result is the picture the author
/// drew. Text cards keep their paragraphs, file cards keep the name they point at, link cards keep their address and
/// groups keep their name: a card that refers to a file can only show that name, it cannot open the file.
/// </summary>
internal sealed record JsonCanvas (IReadOnlyList<CanvasNode> Nodes, IReadOnlyList<CanvasEdge> Edges)
{
    /// <summary>32 MB. A few hundred cards of text and ids fit into a few hundred kilobytes.</summary>
    public const long MaxFileBytes = 32L * 1024 * 1024;

    /// <summary>Far too many already for one sheet of paper.</summary>
    public const int MaxNodes = 10_000;
    public const int MaxEdges = 20_000;

    /// <summary>Coordinates further out than this are refused.</summary>
    public const double MaxCoordinate = 1e6;
    public const double MaxNodeSide = 100_000;
    public const double MaxExtent = 200_000;
    public const int MaxTextLength = 100_000;
    public const int MaxReferenceLength = 4096;

    static readonly JsonDocumentOptions Options = new() { MaxDepth = 64, CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    public static JsonCanvas Read (string path, CancellationToken ct = default)
    {
        if (new FileInfo(path).Length > MaxFileBytes)
            throw new ConversionRefusedException("error.canvas_too_large", "32 MB");
        return Parse(File.ReadAllBytes(path), ct);
    }

    public static JsonCanvas Parse (byte[] data, CancellationToken ct = default)
    {
        // Tools can lead a text file with a byte order mark; the JSON reader does not allow it.
        if (data.Length > MaxFileBytes)
            throw new ConversionRefusedException("error.canvas_too_large", "32 MB");
        ReadOnlyMemory<byte> json = data;
        if (json.Span.StartsWith(new[] { (byte)0xEF, (byte)0xBB, (byte)0xBF }))
            json = json.Slice(3);

        JsonDocument document;
        try { document = JsonDocument.Parse(json, Options); }
        catch (JsonException ex)
        {
            if (LooksLikeCanvas(json.Span))
                throw new InvalidDataException("The canvas file is damaged or cut short: " + ex.Message, ex);
            throw new ConversionRefusedException("error.canvas_not_canvas");
        }

        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || ((!HasArray(root, "nodes") && !HasArray(root, "edges")) || HasWrongType(root, "nodes") || HasWrongType(root, "edges")))
                throw new ConversionRefusedException("error.canvas_not_canvas");

            var nodes = ReadNodes(root, ct);
            if (nodes.Count == 0)
                throw new ConversionRefusedException("error.canvas_empty");

            var edges = ReadEdges(root, nodes, ct);
            CheckExtent(nodes);
            return new JsonCanvas(nodes, edges);
        }
    }

    /// <summary>The cards, without the groups – those are listed apart.</summary>
    public IEnumerable<CanvasNode> Cards => Nodes.Where(n => n.Kind != CanvasNodeKind.Group);
    public IEnumerable<CanvasNode> Groups => Nodes.Where(n => n.Kind == CanvasNodeKind.Group);

    /// <summary>The group a card lies on, the smallest one, so an outer frame does not swallow an inner one. Null if none do.</summary>
    public CanvasNode? GroupOf (CanvasNode node)
        => Groups.Where(g => !ReferenceEquals(g, node) && g.Width * g.Height > node.Width * node.Height
                              && node.CenterX >= g.X && node.CenterX <= g.Right && node.CenterY >= g.Y && node.CenterY <= g.Bottom)
                 .MinBy(g => g.Width * g.Height);

    static bool HasArray (JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array;

    static bool HasWrongType (JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
            return false;
        return value.ValueKind is not JsonValueKind.Array and not JsonValueKind.Null;
    }

    static bool LooksLikeCanvas (ReadOnlySpan<byte> json)
    {
        json = json.TrimStart(" \t\r\n"u8);
        if (json.IsEmpty || json[0] != '{')
            return false;
        json = json.Slice(1).TrimStart(" \t\r\n"u8);
        return json.StartsWith("\"nodes\""u8) || json.StartsWith("\"edges\""u8);
    }

    static List<CanvasNode> ReadNodes (JsonElement root, CancellationToken ct)
    {
        var nodes = new List<CanvasNode>();
        if (!root.TryGetProperty("nodes", out var array) || array.ValueKind != JsonValueKind.Array)
            return nodes;

        int total = array.GetArrayLength();
        if (total > MaxNodes)
            throw new ConversionRefusedException("error.canvas_too_large", $"{total:N0} cards, at most {MaxNodes:N0}");

        var ids = new HashSet<string>(StringComparer.Ordinal);
        int index = 0;
        foreach (var element in array.EnumerateArray())
        {
            ct.ThrowIfCancellationRequested();
            index++;
            if (element.ValueKind != JsonValueKind.Object)
                throw Damaged($"card {index} is not an object");

            string id = RequiredString(element, "id", "card", index);
            string type = RequiredString(element, "type", "card", index);
            CanvasNodeKind? kind = type switch
            {
                "text" => CanvasNodeKind.Text,
                "file" => CanvasNodeKind.File,
                "link" => CanvasNodeKind.Link,
                "group" => CanvasNodeKind.Group,
                _ => null // A card of a kind a later Obsidian writes: there is nothing less wrong than to leave it out.
            };
            if (kind == null)
                continue;

            if (!ids.Add(id))
                throw Damaged($"card {index} has the same id as an earlier card ({Shorten(id)})");

            // The frame the card stands in, in the canvas's own units: 200 000 × 200 000 pixels is 40 billion –
            // an out-of-memory crash, not a raster we paint.
            double x = Number(element, "x", index, MaxCoordinate);
            double y = Number(element, "y", index, MaxCoordinate);
            double width = Number(element, "width", index, MaxNodeSide);
            double height = Number(element, "height", index, MaxNodeSide);
            if (width <= 0 || height <= 0)
                throw Damaged($"card {index} ({Shorten(id)}) has no size");
            string? color = OptionalString(element, "color");

            CanvasNode node = kind switch
            {
                CanvasNodeKind.Text => new CanvasNode(id, kind.Value, x, y, width, height, color,
                    Cut(RequiredString(element, "text", "card", index)), null, null, null),
                CanvasNodeKind.File => new CanvasNode(id, kind.Value, x, y, width, height, color,
                    Short(RequiredString(element, "file", "card", index)),
                    Short(OptionalString(element, "subpath")), null, null),
                CanvasNodeKind.Link => new CanvasNode(id, kind.Value, x, y, width, height, color,
                    Short(RequiredString(element, "url", "card", index)), null, null, null),
                _ => new CanvasNode(id, kind.Value, x, y, width, height, color,
                    Cut(OptionalString(element, "label") ?? ""), null,
                    // A link a group keeps for its background – read, cut and carried here.
                    Short(OptionalString(element, "background")), OptionalString(element, "backgroundStyle"))
            };

            nodes.Add(node);
        }

        return nodes;
    }

    static List<CanvasEdge> ReadEdges (JsonElement root, List<CanvasNode> nodes, CancellationToken ct)
    {
        var edges = new List<CanvasEdge>();
        if (!root.TryGetProperty("edges", out var array) || array.ValueKind != JsonValueKind.Array)
            return edges;

        int total = array.GetArrayLength();
        if (total > MaxEdges)
            throw new ConversionRefusedException("error.canvas_too_large", $"{total:N0} lines, at most {MaxEdges:N0}");

        var byId = nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        int index = 0;
        foreach (var element in array.EnumerateArray())
        {
            ct.ThrowIfCancellationRequested();
            index++;
            if (element.ValueKind != JsonValueKind.Object)
                throw Damaged($"line {index} is not an object");

            string id = RequiredString(element, "id", "line", index);
            string fromNode = RequiredString(element, "fromNode", "line", index);
            string toNode = RequiredString(element, "toNode", "line", index);
            if (!byId.TryGetValue(fromNode, out var from) || !byId.TryGetValue(toNode, out var to))
                continue; // A line into a card the file does not keep: there is nothing it could mean.

            edges.Add(new CanvasEdge(
                id, from, Side(OptionalString(element, "fromSide")), OptionalString(element, "fromEnd") == "arrow",
                to, Side(OptionalString(element, "toSide")), OptionalString(element, "toEnd") != "none",
                OptionalString(element, "color"), OptionalString(element, "label") is { Length: > 0 } label ? Cut(label) : null));
        }

        return edges;
    }

    static void CheckExtent (List<CanvasNode> nodes)
    {
        double left = nodes.Min(n => n.X), top = nodes.Min(n => n.Y);
        double right = nodes.Max(n => n.Right), bottom = nodes.Max(n => n.Bottom);
        if (right - left > MaxExtent || bottom - top > MaxExtent)
            throw new ConversionRefusedException("error.canvas_too_large", $"{right - left:N0} × {bottom - top:N0} px, at most {MaxExtent:N0} a side");
    }

    static CanvasSide Side (string? side) => side switch
    {
        "top" => CanvasSide.Top,
        "right" => CanvasSide.Right,
        "bottom" => CanvasSide.Bottom,
        "left" => CanvasSide.Left,
        _ => CanvasSide.Auto
    };

    static string RequiredString (JsonElement element, string name, string what, int index)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            throw Damaged($"{what} {index} has no \"{name}\"");
        return value.GetString()!;
    }

    static string? OptionalString (JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    static double Number (JsonElement element, string name, int index, double limit)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number
            || !value.TryGetDouble(out double number) || !double.IsFinite(number))
            throw Damaged($"card {index} has no \"{name}\"");
        if (Math.Abs(number) > limit)
            throw new ConversionRefusedException("error.canvas_too_large", $"card {index}: {name} {number:N0}, at most {limit:N0}");
        return number;
    }

    static string Cut (string text) => text.Length <= MaxTextLength ? text : text[..MaxTextLength];

    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(text))]
    static string? Short (string? text) => text is { Length: > MaxReferenceLength } ? text[..MaxReferenceLength] : text;
    static string Shorten (string text) => text.Length <= 40 ? text : text[..40] + "…";
    static InvalidDataException Damaged (string what) => new("The canvas file is damaged: " + what + ".");
}
