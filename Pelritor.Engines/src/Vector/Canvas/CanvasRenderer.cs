/*
 * Turns a parsed canvas into one SVG string whose viewBox uses the canvas's own coordinates,
 * widened by a fixed margin. Edge curves are computed once up front and shared by the bounds pass,
 * the edge strokes and the edge labels. Drawing runs in layers (background, groups, edge curves,
 * cards, then edge labels), so each layer paints over the ones before it. Cards branch on their
 * kind into text, file and link drawing, and these share the framing, clipping and label helpers.
 * Cancellation is checked before each group and card.
 */
using Pelritor.Engines.Cad;
namespace Pelritor.Engines.Vector.Canvas;
/// <summary>
/// Renders an Obsidian canvas to SVG in its own coordinate space.
/// </summary>
internal static class CanvasRenderer
{
    /// <summary>
    /// Lengths are canvas units. Glyph advances are per unit of font size, so every text width
    /// below is an advance sum multiplied by one of these sizes.
    /// </summary>
    private const double Margin = 48, Radius = 8, BorderWidth = 2, Padding = 20, TextSize = 16, LabelSize = 14;
    private const double GroupLabelSize = 18, EdgeWidth = 2.5, ArrowLength = 14, ArrowHalfWidth = 7;
    private const double CardTint = 0.08, GroupTint = 0.06;
    /// <summary>
    /// Caps how many tiles one repeating group background may emit.
    /// </summary>
    private const int MaxTiles = 10000;
    /// <summary>
    /// Each edge label line is measured at this size and its width capped at the maximum.
    /// </summary>
    private const double EdgeLabelSize = 14, EdgeLabelMaxWidth = 280;

    /// <summary>
    /// Linked files are looked up from the canvas file's directory, taken from the full path so a
    /// bare relative file name still yields a directory.
    /// </summary>
    public static string Render(string path, CancellationToken ct)
    {
        var canvas = JsonCanvas.Read(path, ct);
        return Render(canvas, new CanvasFiles(Path.GetDirectoryName(Path.GetFullPath(path))), ct);
    }

    public static string Render(JsonCanvas canvas, CanvasFiles files, CancellationToken ct)
    {
        // Geometry is computed once here so the bounds, the strokes and the label positions all
        // use the same curves.
        var edges = canvas.Edges.Select(Geometry).ToList();
        var (left, top, right, bottom) = Bounds(canvas, edges);
        // Example: content spanning x from -100 to 300 gives a width of 400 + 2 × 48 = 496.
        double width = right - left + 2 * Margin, height = bottom - top + 2 * Margin;
        var svg = new CanvasSvg();
        static string N(double v) => CanvasSvg.FormatNumber(v);
        // Width and height equal the viewBox size, so one canvas unit is one pixel, and the
        // viewBox origin lets nodes keep their raw coordinates with no transform.
        svg.Raw($"<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"{N(width)}\" height=\"{N(height)}\" viewBox=\"{N(left - Margin)} {N(top - Margin)} {N(width)} {N(height)}\">");
        // Plain background over the whole viewBox, with square corners and no stroke.
        svg.Rect(left - Margin, top - Margin, width, height, 0, "#FFFFFF", null, 0);

        // Groups come first so cards and edges are drawn over their fills.
        foreach (var group in canvas.Groups) { ct.ThrowIfCancellationRequested(); Group(svg, group, files, ct); }
        foreach (var edge in edges) Edge(svg, edge);
        foreach (var node in canvas.Cards)
        {
            ct.ThrowIfCancellationRequested();
            // Any other node kind draws nothing in this loop.
            switch (node.Kind)
            {
                case CanvasNodeKind.Text: TextCard(svg, node); break;
                case CanvasNodeKind.File: FileCard(svg, node, files, ct); break;
                case CanvasNodeKind.Link: LinkCard(svg, node); break;
            }
        }
        // Labels go last so their white boxes sit above curves and cards.
        foreach (var edge in edges.Where(e => e.Edge.Label != null)) EdgeLabel(svg, edge);
        svg.Raw("</svg>");
        return svg.ToString();
    }

    /// <summary>
    /// When the color does not parse (or is absent) this gives a white fill and a light grey line;
    /// otherwise it gives a tinted fill and the full color for the border.
    /// </summary>
    private static (string Fill, string Line) Colors(CanvasNode node, double tint)
    {
        var color = CanvasColors.Parse(node.Color);
        return color == null
            ? ("#FFFFFF", "#D6D6D6")
            : (CanvasColors.Tint(color.Value, tint), CanvasColors.Hex(color.Value));
    }

    private static void Frame(CanvasSvg svg, CanvasNode node)
    {
        var (fill, line) = Colors(node, CardTint);
        svg.Rect(node.X, node.Y, node.Width, node.Height, Radius, fill, line, BorderWidth);
    }

    private static void TextCard(CanvasSvg svg, CanvasNode node)
    {
        Frame(svg, node);
        Content(svg, node, n => n.Markdown(node.Content, node.X + Padding, node.Width - 2 * Padding));
    }

    /// <summary>
    /// The clip is inset 2 units, the border width, so content cannot paint over the frame. The
    /// first line starts at most 14 below the top: a 40-high card starts at 10, a 200-high card at
    /// 14. The layout callback must run between BeginClip and EndClip.
    /// </summary>
    private static void Content(CanvasSvg svg, CanvasNode node, Action<CanvasText> layout)
    {
        double inset = 2;
        svg.BeginClip(node.X + inset, node.Y + inset, node.Width - 2 * inset, node.Height - 2 * inset, Radius - inset / 2);
        var text = new CanvasText(svg, node.Y + Math.Min(14, node.Height / 4), node.Bottom, TextSize, "#222222");
        layout(text);
        svg.EndClip();
    }

    /// <summary>
    /// Falls back in turn from a picture fill, to the note's Markdown, to a centered file name with
    /// its extension.
    /// </summary>
    private static void FileCard(CanvasSvg svg, CanvasNode node, CanvasFiles files, CancellationToken ct)
    {
        // Backslashes become slashes so Windows-style paths split correctly on any OS.
        string name = Path.GetFileName(node.Content.Replace('\\', '/'));
        // For notes the last three characters are dropped from the caption.
        string caption = CanvasFiles.IsNote(name) ? name[..^3] : name;
        // A subpath such as "#Intro#Setup" extends the caption to "name > Intro > Setup"; a lone
        // "#" is ignored.
        if (node.Subpath is { Length: > 1 } subpath) caption += " > " + subpath.TrimStart('#').Replace("#", " > ", StringComparison.Ordinal);
        AboveLabel(svg, node.X, node.Y, node.Width, caption, LabelSize, "#5C5C5C", false);
        string? path = files.Find(node.Content);
        // Pictures get a white backing and a contain fit inside the rounded clip, and a border
        // only when the node has a color.
        if (path != null && CanvasFiles.IsPicture(path) && files.Picture(path, node.Width, node.Height, ct) is { } picture)
        {
            svg.BeginClip(node.X, node.Y, node.Width, node.Height, Radius);
            svg.Rect(node.X, node.Y, node.Width, node.Height, 0, "#FFFFFF", null, 0);
            svg.Picture(picture, node.X, node.Y, node.Width, node.Height, CanvasSvg.Fit.Contain);
            svg.EndClip();
            if (node.Color != null) svg.Rect(node.X, node.Y, node.Width, node.Height, Radius, null, Colors(node, CardTint).Line, BorderWidth);
            return;
        }
        Frame(svg, node);
        if (path != null && CanvasFiles.IsNote(path) && CanvasFiles.Note(path) is { } markdown)
        {
            // Section narrows the note to the heading that the subpath names.
            Content(svg, node, n => n.Markdown(Section(markdown, node.Subpath), node.X + Padding, node.Width - 2 * Padding));
            return;
        }
        // Example: "report.pdf" gives "PDF"; a name with no extension gives an empty string.
        string extension = Path.GetExtension(name).TrimStart('.').ToUpperInvariant();
        double middle = node.CenterY;
        Content(svg, node, n =>
        {
            // With an extension, the name's baseline sits 4 above center and the extension 18
            // below it (GroupLabelSize reused as an offset); without one, the name sits 6 below
            // center.
            Centered(svg, node, Path.GetFileNameWithoutExtension(name), middle - (extension.Length > 0 ? 4 : -6), TextSize, "#222222", true);
            if (extension.Length > 0) Centered(svg, node, extension, middle + GroupLabelSize, 12, "#5C5C5C", false);
        });
    }

    private static void LinkCard(CanvasSvg svg, CanvasNode node)
    {
        Frame(svg, node);
        string url = node.Content.Trim();
        string host = Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? uri.Host : url;
        Content(svg, node, n =>
        {
            n.Plain(host, node.X + Padding, node.Width - 2 * Padding, true, color: null);
            n.Plain(url, node.X + Padding, node.Width - 2 * Padding, false, 13, "#7852EE");
        });
    }

    /// <summary>
    /// A group gets a lighter tint than a card, an optional background picture, and a bold label
    /// above its top edge.
    /// </summary>
    private static void Group(CanvasSvg svg, CanvasNode group, CanvasFiles files, CancellationToken ct)
    {
        var color = CanvasColors.Parse(group.Color);
        string fill = color == null ? "#FAFAFA" : CanvasColors.Tint(color.Value, GroupTint);
        string line = color == null ? "#D6D6D6" : CanvasColors.Hex(color.Value);
        svg.Rect(group.X, group.Y, group.Width, group.Height, Radius, fill, line, BorderWidth);
        if (files.Find(group.Background) is { } background && CanvasFiles.IsPicture(background) && files.Picture(background, group.Width, group.Height, ct) is { } picture)
        {
            // The clip is inset 2 units per side so the picture stays inside the border.
            svg.BeginClip(group.X + 2, group.Y + 2, group.Width - 4, group.Height - 4, Radius);
            if (group.BackgroundStyle == "repeat")
            {
                // Tiles are at least 16 units wide and high. Example: a 100×50 group with 40×40
                // tiles places x at 0, 40, 80 and y at 0, 40, giving 6 tiles, with the overhang
                // clipped.
                double w = Math.Max(16, picture.NaturalWidth), h = Math.Max(16, picture.NaturalHeight);
                int tiles = 0;
                for (double y = group.Y; y < group.Bottom && tiles < MaxTiles; y += h)
                    for (double x = group.X; x < group.Right && tiles < MaxTiles; x += w, tiles++)
                        svg.Picture(picture, x, y, w, h);
            }
            else svg.Picture(picture, group.X, group.Y, group.Width, group.Height, group.BackgroundStyle == "ratio" ? CanvasSvg.Fit.Contain : CanvasSvg.Fit.Cover);
            svg.EndClip();
        }
        // A colored group's label uses that color darkened by 0.25.
        if (group.Content.Length > 0) AboveLabel(svg, group.X, group.Y, group.Width, group.Content, GroupLabelSize, color == null ? "#5C5C5C" : CanvasColors.Darker(color.Value, 0.25), true);
    }

    /// <summary>
    /// Line breaks become spaces, and the text is cut to fit the wider of the node width and 200,
    /// ending with an ellipsis if it does not fit.
    /// </summary>
    private static void AboveLabel(CanvasSvg svg, double x, double y, double width, string text, double size, string color, bool bold)
    {
        string single = text.Replace('\n', ' ').Replace('\r', ' ');
        var typeface = CadFonts.Resolve(null, bold);
        var all = CanvasFonts.Layout(single, typeface);
        double limit = Math.Max(width, 200), sum = 0;
        var runs = new List<GlyphRun>();
        // Whole runs are kept until the next one would pass the limit.
        foreach (var run in all) { if ((sum + run.Advance) * size > limit) break; runs.Add(run); sum += run.Advance; }
        if (runs.Count < all.Count)
        {
            var run = all[runs.Count];
            double extra = limit / size - sum;
            // Assumes even character widths within the run, minus one to leave room for the
            // ellipsis. Example: limit 200, size 16 gives 12.5 em; with 10 em used and a
            // 10-character run of 5 em, 10 × 2.5 / 5 − 1 = 4 characters are kept, with advance 2.
            int visible = (int)Math.Floor(run.Text.Length * Math.Max(0, extra) / Math.Max(run.Advance, 1e-6)) - 1;
            if (visible > 0) runs.Add(new GlyphRun(run.Text[..Math.Min(run.Text.Length, visible)], run.Typeface, run.Advance * visible / run.Text.Length));
            // The ellipsis is given a fixed 0.5 em advance.
            runs.Add(new GlyphRun("…", typeface, 0.5));
        }
        double cursor = x + 2;
        foreach (var run in runs)
        {
            // The baseline sits 0.45 × size above the node's top edge, e.g. 6.3 units for size 14.
            svg.Text(cursor, y - size * 0.45, run.Text, run.Typeface, size, bold, color: color);
            cursor += run.Advance * size;
        }
    }

    private static void Centered(CanvasSvg svg, CanvasNode node, string text, double baseline, double size, string color, bool bold)
    {
        var typeface = CadFonts.Resolve(null, bold);
        var runs = CanvasFonts.Layout(text, typeface);
        double width = runs.Sum(r => r.Advance) * size;
        // Text wider than the node minus 40 starts 20 units inside the left edge and runs on to
        // the right, where the card clip cuts it.
        double cursor = node.CenterX - Math.Min(width, node.Width - 40) / 2;
        foreach (var run in runs)
        {
            svg.Text(cursor, baseline, run.Text, run.Typeface, size, bold, color: color);
            cursor += run.Advance * size;
        }
    }

    /// <summary>
    /// Strips a leading front-matter block, then returns the section under the subpath's last
    /// heading, or the whole body when the subpath is empty, a block reference or not found.
    /// </summary>
    private static string Section(string note, string? subpath)
    {
        string text = note.Replace("\r\n", "\n", StringComparison.Ordinal);
        if (text.StartsWith("---\n", StringComparison.Ordinal))
        {
            int end = text.IndexOf("\n---", 3, StringComparison.Ordinal);
            // When nothing follows the closing delimiter line, the body becomes empty.
            if (end > 0) { int next = text.IndexOf('\n', end + 4); text = next < 0 ? "" : text[(next + 1)..]; }
        }
        if (subpath == null || subpath.Length <= 1 || subpath.StartsWith("#^", StringComparison.Ordinal)) return text;
        string[] parts = subpath.TrimStart('#').Split('#');
        // Only the last heading is matched: "#A#B" finds the first heading "B" at any level,
        // ignoring case.
        string target = parts[^1].Trim();
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].TrimStart();
            int level = line.TakeWhile(c => c == '#').Count();
            if (level is >= 1 and <= 6 && line[level..].Trim().Equals(target, StringComparison.OrdinalIgnoreCase))
            {
                int j = i + 1;
                while (j < lines.Length)
                {
                    string next = lines[j].TrimStart();
                    int nextLevel = next.TakeWhile(c => c == '#').Count();
                    // The section ends at the next heading of the same or a higher level. A space
                    // must follow the hashes, so tag-like lines and deeper headings stay inside.
                    if (nextLevel > 0 && nextLevel <= level && next.Length > nextLevel && next[nextLevel] == ' ') break;
                    j++;
                }
                // The heading line itself is included.
                return string.Join('\n', lines[i..j]);
            }
        }
        return text;
    }

    /// <summary>
    /// Curve holds four cubic Bézier control points. Start and End are the anchor points on the
    /// node sides, where arrow tips go, and the normals point outward from those sides.
    /// </summary>
    private sealed record EdgeGeometry(CanvasEdge Edge, (double X, double Y)[] Curve, (double X, double Y) Start, (double X, double Y) End,
        (double X, double Y) StartNormal, (double X, double Y) EndNormal);

    /// <summary>
    /// With an arrow, the curve's end is moved ArrowLength outward so the arrowhead fills the gap.
    /// Control handles are half the straight distance, clamped to 30..250: a distance of 100 gives
    /// 50, 40 gives 30, 1000 gives 250.
    /// </summary>
    private static EdgeGeometry Geometry(CanvasEdge edge)
    {
        var (fromSide, toSide) = Sides(edge);
        var (x1, y1) = Anchor(edge.From, fromSide);
        var (x2, y2) = Anchor(edge.To, toSide);
        var normal1 = Normal(fromSide);
        var normal2 = Normal(toSide);
        (double X, double Y) start = edge.FromArrow ? Add((x1, y1), normal1, ArrowLength) : (x1, y1);
        (double X, double Y) end = edge.ToArrow ? Add((x2, y2), normal2, ArrowLength) : (x2, y2);
        double p = Math.Clamp(Math.Sqrt(Math.Pow(end.X - start.X, 2) + Math.Pow(end.Y - start.Y, 2)) / 2, 30, 250);
        var curve = new[] { start, Add(start, normal1, p), Add(end, normal2, p), end };
        return new EdgeGeometry(edge, curve, (x1, y1), (x2, y2), normal1, normal2);
    }

    /// <summary>
    /// Auto sides follow the dominant axis of the offset between centers, with ties counted as
    /// horizontal. Example: dx = 200, dy = −50 gives Right to Left.
    /// </summary>
    private static (CanvasSide From, CanvasSide To) Sides(CanvasEdge edge)
    {
        double dx = edge.To.CenterX - edge.From.CenterX, dy = edge.To.CenterY - edge.From.CenterY;
        bool horizontal = Math.Abs(dx) >= Math.Abs(dy);
        var from = edge.FromSide != CanvasSide.Auto
            ? edge.FromSide
            : horizontal ? (dx >= 0 ? CanvasSide.Right : CanvasSide.Left) : dy >= 0 ? CanvasSide.Bottom : CanvasSide.Top;
        var to = edge.ToSide != CanvasSide.Auto
            ? edge.ToSide
            : horizontal ? (dx >= 0 ? CanvasSide.Left : CanvasSide.Right) : dy >= 0 ? CanvasSide.Top : CanvasSide.Bottom;
        return (from, to);
    }

    /// <summary>
    /// Each anchor is the midpoint of the chosen side; any value other than Top, Bottom or Left
    /// uses the right side.
    /// </summary>
    private static (double X, double Y) Anchor(CanvasNode node, CanvasSide side) => side switch
    {
        CanvasSide.Top => (node.CenterX, node.Y),
        CanvasSide.Bottom => (node.CenterX, node.Bottom),
        CanvasSide.Left => (node.X, node.CenterY),
        _ => (node.Right, node.CenterY),
    };

    /// <summary>
    /// Outward unit vectors; SVG y grows downward, so Top is (0, −1).
    /// </summary>
    private static (double X, double Y) Normal(CanvasSide side) => side switch
    {
        CanvasSide.Top => (0, -1), CanvasSide.Bottom => (0, 1), CanvasSide.Left => (-1, 0), _ => (1, 0),
    };

    private static (double X, double Y) Add((double X, double Y) point, (double X, double Y) direction, double length) =>
        (point.X + direction.X * length, point.Y + direction.Y * length);

    private static string EdgeColor(CanvasEdge edge) => CanvasColors.Parse(edge.Color) is { } color ? CanvasColors.Hex(color) : "#A6A6A6";

    private static void Edge(CanvasSvg svg, EdgeGeometry geometry)
    {
        string N(double v) => CanvasSvg.FormatNumber(v);
        var c = geometry.Curve;
        string color = EdgeColor(geometry.Edge);
        svg.Path($"M{N(c[0].X)} {N(c[0].Y)} C{N(c[1].X)} {N(c[1].Y)} {N(c[2].X)} {N(c[2].Y)} {N(c[3].X)} {N(c[3].Y)}", null, color, EdgeWidth);
        if (geometry.Edge.ToArrow) Arrow(svg, geometry.End, geometry.EndNormal, color);
        if (geometry.Edge.FromArrow) Arrow(svg, geometry.Start, geometry.StartNormal, color);
    }

    /// <summary>
    /// The tip sits on the node side and the base is centered ArrowLength outward, where the
    /// shortened curve ends. The base corners lie ArrowHalfWidth along the normal rotated 90°.
    /// </summary>
    private static void Arrow(CanvasSvg svg, (double X, double Y) tip, (double X, double Y) normal, string color)
    {
        string N(double v) => CanvasSvg.FormatNumber(v);
        var center = Add(tip, normal, ArrowLength);
        var tangent = (X: -normal.Y, Y: normal.X);
        var a = Add(center, tangent, ArrowHalfWidth);
        var b = Add(center, tangent, -ArrowHalfWidth);
        svg.Path($"M{N(tip.X)} {N(tip.Y)} L{N(a.X)} {N(a.Y)} L{N(b.X)} {N(b.Y)} Z", color, color, 1);
    }

    /// <summary>
    /// Bernstein form of the cubic; at t = 0.5 this is (c0 + 3c1 + 3c2 + c3) / 8.
    /// </summary>
    private static (double X, double Y) Point(EdgeGeometry geometry, double t)
    {
        var c = geometry.Curve;
        double u = 1 - t;
        return (u * u * u * c[0].X + 3 * u * u * t * c[1].X + 3 * u * t * t * c[2].X + t * t * t * c[3].X,
                u * u * u * c[0].Y + 3 * u * u * t * c[1].Y + 3 * u * t * t * c[2].Y + t * t * t * c[3].Y);
    }

    /// <summary>
    /// At most 20 lines are used, each width capped at 280, with a line height of 1.4 × 14 = 19.6.
    /// Split always returns at least one line, so Max has an input.
    /// </summary>
    private static (double Width, double Height, List<(string Text, List<GlyphRun> Runs, double Width)> Lines) LabelLines(string label)
    {
        var typeface = CadFonts.Resolve(null, false);
        var lines = label.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n').Take(20)
            .Select(line =>
            {
                var runs = CanvasFonts.Layout(line, typeface);
                return (Text: line, Runs: runs, Width: Math.Min(EdgeLabelMaxWidth, runs.Sum(r => r.Advance) * EdgeLabelSize));
            }).ToList();
        return (lines.Max(l => l.Width), lines.Count * EdgeLabelSize * 1.4, lines);
    }

    private static void EdgeLabel(CanvasSvg svg, EdgeGeometry geometry)
    {
        var (width, height, lines) = LabelLines(geometry.Edge.Label!);
        var middle = Point(geometry, 0.5);
        double pad = 6;
        // The box is padded 6 units left and right and 3 above and below, centered on the curve
        // midpoint.
        svg.Rect(middle.X - width / 2 - pad, middle.Y - height / 2 - pad / 2, width + 2 * pad, height + pad, 4, "#FFFFFF", null, 0);
        double y = middle.Y - height / 2;
        foreach (var (_, runLine, lineWidth) in lines)
        {
            // Each line is centered on its own capped width.
            double x = middle.X - lineWidth / 2;
            foreach (var run in runLine)
            {
                svg.Text(x, y + EdgeLabelSize * 1.05, run.Text, run.Typeface, EdgeLabelSize, false, color: "#5C5C5C");
                x += run.Advance * EdgeLabelSize;
            }
            y += EdgeLabelSize * 1.4;
        }
    }

    /// <summary>
    /// Starting from the extreme values lets the first Include set all four edges.
    /// </summary>
    private static (double Left, double Top, double Right, double Bottom) Bounds(JsonCanvas canvas, List<EdgeGeometry> edges)
    {
        double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
        void Include(double x, double y) { left = Math.Min(left, x); top = Math.Min(top, y); right = Math.Max(right, x); bottom = Math.Max(bottom, y); }
        foreach (var node in canvas.Nodes)
        {
            Include(node.X, node.Y); Include(node.Right, node.Bottom);
            // Space of 1.6 × size is reserved above nodes for group labels (only when non-empty)
            // and file captions.
            if (node.Kind == CanvasNodeKind.Group && node.Content.Length > 0) Include(node.X, node.Y - GroupLabelSize * 1.6);
            else if (node.Kind == CanvasNodeKind.File) Include(node.X, node.Y - LabelSize * 1.6);
        }
        foreach (var geometry in edges)
        {
            // Samples 17 points from t = 0 to 1 in steps of 1/16, since the control points can lie
            // beyond the curve; the small tolerance keeps the final sample at t = 1.
            for (double t = 0; t <= 1.0001; t += 0.0625)
            {
                var point = Point(geometry, t);
                Include(point.X, point.Y);
            }
            if (geometry.Edge.Label is { } label)
            {
                var size = LabelLines(label);
                var middle = Point(geometry, 0.5);
                // A margin of 8 covers the 6-unit padding drawn around the label box.
                Include(middle.X - size.Width / 2 - 8, middle.Y - size.Height / 2 - 8);
                Include(middle.X + size.Width / 2 + 8, middle.Y + size.Height / 2 + 8);
            }
        }
        return (left, top, right, bottom);
    }
}
