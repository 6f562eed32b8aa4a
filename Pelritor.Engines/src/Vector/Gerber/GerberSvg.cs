using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

using SkiaSharp;

namespace Pelritor.Engines.Vector.Gerber;

/// <summary>
/// Converts Gerber (RS-274X) layers to SVG. A PCB is a stack of these: each file
/// is one copper layer, silkscreen, soldermask or the board outline.
/// </summary>
internal static class GerberSvg
{
    public const string Background = "#001023";
    private const double Margin = 2;

    // Guards against adversarial inputs: they bound the cut-out pairs, the
    // combined weight of the objects taking part, and the grid cell visits
    // (the scan is otherwise quadratic).
    private const int MaxOverlaps = 1_000_000;
    private const long MaxOperationWeight = 4_000_000;
    private const long MaxGridVisits = 20_000_000;
    /// <summary>The widest board edge rendered: 10 m.</summary>
    private const double MaxExtent = 10_000;

    // Inner copper layers cycle through these colours.
    private static readonly string[] InnerCopper =
    {
        "#7FC87F", "#CE7D2C", "#4FCBCB", "#DB628B", "#A7A7A7", "#7D7DFF",
    };

    /// <summary>Renders the Gerber <paramref name="data"/> as an SVG drawing.</summary>
    public static string ToSvg(byte[] data, string fileName, bool background = true, CancellationToken ct = default)
    {
        var image = GerberReader.Read(data, ct);
        var (role, inner) = RoleOf(image.FileFunction, fileName);
        return Write(image, Color(role, inner), background, ct);
    }

    internal static string Color(Role role, int inner) => role switch
    {
        Role.CopperTop => "#C83434",
        Role.CopperBottom => "#4D7FC4",
        Role.CopperInner => InnerCopper[Math.Max(0, inner - 1) % InnerCopper.Length],
        Role.SilkscreenTop => "#F2EDA1",
        Role.SilkscreenBottom => "#E8B2A7",
        Role.MaskTop => "#D864FF",
        Role.MaskBottom => "#02FFEE",
        Role.PasteTop => "#B4A09A",
        Role.PasteBottom => "#00C2C2",
        _ => "#D0D2CD",
    };

    /// <summary>
    /// Finds the role of a layer from its <c>TF.FileFunction</c> attribute, and
    /// failing that from its file name. "B_Cu" and "In2.Cu" follow conventions
    /// other than the RS-274X one.
    /// </summary>
    internal static (Role Role, int Inner) RoleOf(string? fileFunction, string fileName)
    {
        if (fileFunction is not null)
        {
            var parts = fileFunction.Split(',');
            var side = parts.Contains("Bot") ? 1 : parts.Contains("Top") ? 0 : -1;
            switch (parts[0])
            {
                case "Copper":
                    if (parts.Contains("Inr"))
                    {
                        int layer = parts.Length > 1 && parts[1].StartsWith('L') &&
                            int.TryParse(parts[1][1..], out var n) ? n - 1 : 1;
                        return (Role.CopperInner, Math.Max(1, layer));
                    }
                    return (side == 1 ? Role.CopperBottom : Role.CopperTop, 0);
                case "Legend":
                    return (side == 1 ? Role.SilkscreenBottom : Role.SilkscreenTop, 0);
                case "Soldermask":
                    return (side == 1 ? Role.MaskBottom : Role.MaskTop, 0);
                case "Paste":
                    return (side == 1 ? Role.PasteBottom : Role.PasteTop, 0);
                case "Profile":
                    return (Role.Outline, 0);
            }
        }

        var name = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();

        foreach (var (marker, role) in new[]
        {
            ("F_Cu", Role.CopperTop), ("B_Cu", Role.CopperBottom),
            ("F_SilkS", Role.SilkscreenTop), ("B_SilkS", Role.SilkscreenBottom),
            ("F_Silkscreen", Role.SilkscreenTop), ("B_Silkscreen", Role.SilkscreenBottom),
            ("F_Mask", Role.MaskTop), ("B_Mask", Role.MaskBottom),
            ("F_Paste", Role.PasteTop), ("B_Paste", Role.PasteBottom),
            ("Edge_Cuts", Role.Outline),
        })
        {
            // The words may also be separated with dots: "F.Cu".
            if (name.EndsWith(marker, StringComparison.OrdinalIgnoreCase) ||
                name.EndsWith(marker.Replace('_', '.'), StringComparison.OrdinalIgnoreCase))
            {
                return (role, 0);
            }
        }

        Match inner = Regex.Match(name, @"In(\d+)[_.]Cu$", RegexOptions.IgnoreCase);
        if (inner.Success)
            return (Role.CopperInner, int.Parse(inner.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));

        return extension switch
        {
            "gtl" => (Role.CopperTop, 0),
            "gbl" => (Role.CopperBottom, 0),
            "gto" => (Role.SilkscreenTop, 0),
            "gbo" => (Role.SilkscreenBottom, 0),
            "gts" => (Role.MaskTop, 0),
            "gbs" => (Role.MaskBottom, 0),
            "gtp" => (Role.PasteTop, 0),
            "gbp" => (Role.PasteBottom, 0),
            "gko" or "gm1" => (Role.Outline, 0),
            _ => (Role.Unknown, 0),
        };
    }

    internal static string Write(GerberImage image, string color, bool background = true, CancellationToken ct = default)
    {
        var objects = image.Objects;
        var drawn = objects.Aggregate(GerberBounds.Empty, (b, o) => b.Union(o.Bounds));

        if (image.Negative && !drawn.IsEmpty)
        {
            // In a negative layer the dark and clear roles invert: the drawn area
            // is filled dark first, every object flips its polarity, and the
            // subtraction pass below cuts the now clear objects out of it.
            foreach (var o in objects) o.Clear = !o.Clear;
            var outline = new GerberContour(new GerberPoint(drawn.MinX, drawn.MinY));
            foreach (var (x, y) in new[] { (drawn.MaxX, drawn.MinY), (drawn.MaxX, drawn.MaxY), (drawn.MinX, drawn.MaxY), (drawn.MinX, drawn.MinY) })
                outline.Segments.Add(new GerberSegment(new GerberPoint(x, y), false, default, false, false));
            objects = new[] { new GerberRegion(false, [outline]) }.Concat(objects).ToList();
        }

        // A drawing that starts with clear objects has nothing to cut them from.
        int first = objects.FindIndex(o => !o.Clear);
        if (first < 0)
            throw new InvalidDataException("The Gerber file draws nothing dark (only clear objects).");
        objects = objects.Skip(first).ToList();
        drawn = objects.Where(o => !o.Clear).Aggregate(GerberBounds.Empty, (b, o) => b.Union(o.Bounds));
        // A drawing larger than this is either a mistake or hostile.
        if (!double.IsFinite(drawn.MinX) || !double.IsFinite(drawn.MaxX) ||
            !double.IsFinite(drawn.MinY) || !double.IsFinite(drawn.MaxY) ||
            drawn.MaxX - drawn.MinX > MaxExtent || drawn.MaxY - drawn.MinY > MaxExtent)
        {
            throw new InvalidDataException($"The Gerber drawing is larger than {MaxExtent / 1000:0} m on a side.");
        }

        var drawing = objects.Any(o => o.Clear) ? Subtract(objects, ct) : objects;

        drawn = drawn.Inflate(Margin);
        double width = drawn.MaxX - drawn.MinX, height = drawn.MaxY - drawn.MinY;

        var svg = new StringBuilder();
        svg.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" " +
                   $"width=\"{Svg.N(width)}mm\" height=\"{Svg.N(height)}mm\" " +
                   $"viewBox=\"0 0 {Svg.N(width)} {Svg.N(height)}\">");
        if (background)
            svg.Append($"<rect width=\"{Svg.N(width)}\" height=\"{Svg.N(height)}\" fill=\"{Background}\"/>");
        svg.Append("<defs>");

        foreach (var aperture in image.Apertures.Where(a => !a.IsEmpty))
            svg.Append(aperture.SvgElement);

        foreach (var block in image.Blocks)
            foreach (var run in block.Runs)
            {
                svg.Append($"<g id=\"{run.SvgId}\">");
                foreach (var o in run.Objects)
                    o.WriteSvg(svg);
                svg.Append("</g>");
            }

        svg.Append("</defs>");
        // Gerber is y-up, SVG is y-down.
        svg.Append($"<g transform=\"matrix(1 0 0 -1 {Svg.N(-drawn.MinX)} {Svg.N(drawn.MaxY)})\" " +
                   $"fill=\"{color}\" stroke=\"{color}\" stroke-linecap=\"round\" stroke-linejoin=\"round\">");
        bool inClear = false;
        for (int i = 0; i < drawing.Count; i++)
        {
            if ((i & 4095) == 0) ct.ThrowIfCancellationRequested();
            var o = drawing[i];
            // A group only changes where the polarity does; writing one per
            // object would leave many empty <g> in heavily cut layers.
            if (o.Clear != inClear)
            {
                svg.Append(o.Clear ? $"<g fill=\"{Background}\" stroke=\"{Background}\">" : "</g>");
                inClear = o.Clear;
            }
            o.WriteSvg(svg);
        }
        if (inClear) svg.Append("</g>");
        return svg.Append("</g></svg>").ToString();
    }

    /// <summary>
    /// Cuts the clear objects out of the dark ones (RS-274X clear polarity).
    /// </summary>
    private static List<GerberObject> Subtract(List<GerberObject> objects, CancellationToken ct)
    {
        var clear = new List<int>();
        var dark = new List<int>();
        for (int i = 0; i < objects.Count; i++)
            (objects[i].Clear ? clear : dark).Add(i);

        var clearGrid = new Grid(objects, clear);
        var darkGrid = new Grid(objects, dark);
        var holes = new Dictionary<int, List<int>>();
        var refills = new Dictionary<int, List<int>>();
        long pairs = 0, weight = 0;
        var weighed = new HashSet<int>();

        bool RecordHits(int index, List<int> hits)
        {
            pairs += hits.Count;
            foreach (int i in hits.Append(index))
                if (weighed.Add(i)) weight += objects[i].Weight;
            return pairs > MaxOverlaps || weight > MaxOperationWeight;
        }

        // Collect the overlapping pairs once, up front: for each dark object the
        // later clear objects that cut it, and for each clear object the later
        // dark objects that are drawn back over its hole.
        int tick = 0;
        foreach (var (grid, from, target) in new[] { (clearGrid, dark, holes), (darkGrid, clear, refills) })
        foreach (int index in from)
        {
            if ((tick++ & 1023) == 0) ct.ThrowIfCancellationRequested();
            var hits = grid.After(index, objects[index].Bounds);
            // The grid visits every candidate in a cell to find out whether it
            // touches, and that scan is quadratic in the worst case; past the
            // limit the drawing is left uncut.
            if (clearGrid.Visits + darkGrid.Visits > MaxGridVisits)
                return objects;
            if (hits.Count > 0 && RecordHits(index, target[index] = hits))
                return objects;
        }

        // The outline of each clear object, less the dark objects drawn after it,
        // converted once and disposed at the end.
        var outlines = new Dictionary<int, SKPath?>();
        SKPath? Outline(int index)
        {
            if (outlines.TryGetValue(index, out var cached))
                return cached;

            SKPath? outline = objects[index].Outline();
            if (refills.TryGetValue(index, out var later))
            {
                using var builder = new SKPath.OpBuilder();
                builder.Add(outline, SKPathOp.Union);
                foreach (int i in later)
                    using (var shape = objects[i].Outline())
                        builder.Add(shape, SKPathOp.Difference);
                var cut = new SKPath();
                if (builder.Resolve(cut))
                {
                    outline.Dispose();
                    outline = cut;
                }
                else
                {
                    cut.Dispose();
                }
            }
            if (outline.IsEmpty)
            {
                outline.Dispose();
                outline = null;
            }
            return outlines[index] = outline;
        }

        var drawn = new List<GerberObject>(objects.Count);
        var cutPaths = new List<SKPath>();
        try
        {
            foreach (int index in dark)
            {
                var shape = objects[index];
                var overlapping = holes.TryGetValue(index, out var found)
                    ? found.Select(Outline).Where(p => p is not null && GerberBounds.Of(p.Bounds).Intersects(shape.Bounds)).ToList()
                    : new List<SKPath?>();
                // Nothing cuts this object: it is drawn as it is.
                if (overlapping.Count == 0)
                {
                    drawn.Add(shape);
                    continue;
                }

                ct.ThrowIfCancellationRequested();
                using var builder = new SKPath.OpBuilder();
                using (var outline = shape.Outline())
                    builder.Add(outline, SKPathOp.Union);
                foreach (var other in overlapping)
                    builder.Add(other!, SKPathOp.Difference);

                var result = new SKPath();
                cutPaths.Add(result);
                if (!builder.Resolve(result))
                {
                    // Pathops could not evaluate the geometry: the drawing is
                    // returned uncut.
                    foreach (var path in cutPaths)
                        path.Dispose();
                    return objects;
                }
                // An empty result means the clear objects cover this one entirely.
                if (!result.IsEmpty)
                    drawn.Add(new GerberCutOut(result));
            }
        }
        finally
        {
            foreach (var path in outlines.Values)
                path?.Dispose();
        }

        return drawn;
    }

    /// <summary>
    /// A uniform grid over the bounds of the objects, for finding the later
    /// members that overlap a given box.
    /// </summary>
    private sealed class Grid
    {
        private const int Size = 128;
        /// <summary>
        /// An object spanning more cells than this is kept in a flat list instead
        /// of in each of its cells.
        /// </summary>
        private const int MaxCellsPerObject = 1024;
        private readonly List<int>[] _cells = new List<int>[Size * Size];
        private readonly List<int> _large = new();
        private readonly List<GerberObject> _objects;
        private readonly GerberBounds _area;
        private readonly double _cellWidth, _cellHeight;

        /// <summary>Cell entries examined, whether or not they touch the candidate.</summary>
        public long Visits { get; private set; }

        public Grid(List<GerberObject> objects, List<int> members)
        {
            _objects = objects;
            _area = objects.Aggregate(GerberBounds.Empty, (b, o) => b.Union(o.Bounds));
            _cellWidth = Math.Max(1e-9, (_area.MaxX - _area.MinX) / Size);
            _cellHeight = Math.Max(1e-9, (_area.MaxY - _area.MinY) / Size);
            foreach (int i in members)
            {
                var (x1, y1, x2, y2) = Cells(objects[i].Bounds);
                // An object spanning many cells is recorded flat: the grid
                // exists to find the few objects a small one overlaps.
                if ((long)(x2 - x1 + 1) * (y2 - y1 + 1) > MaxCellsPerObject)
                {
                    _large.Add(i);
                    continue;
                }
                for (int x = x1; x <= x2; x++)
                    for (int y = y1; y <= y2; y++)
                        (_cells[y * Size + x] ??= new List<int>()).Add(i);
            }
        }

        private (int X1, int Y1, int X2, int Y2) Cells(GerberBounds b) =>
            (Cell(b.MinX, _area.MinX, _cellWidth), Cell(b.MinY, _area.MinY, _cellHeight),
             Cell(b.MaxX, _area.MinX, _cellWidth), Cell(b.MaxY, _area.MinY, _cellHeight));

        private static int Cell(double v, double origin, double size) =>
            Math.Clamp((int)((v - origin) / size), 0, Size - 1);

        /// <summary>Later objects whose bounds touch this one, scanning only its cells.</summary>
        public List<int> After(int index, GerberBounds bounds)
        {
            var found = new HashSet<int>();
            var (x1, y1, x2, y2) = Cells(bounds);
            for (int x = x1; x <= x2; x++)
                for (int y = y1; y <= y2; y++)
                    if (_cells[y * Size + x] is { } sorted)
                        Scan(sorted, index, bounds, found);
            Scan(_large, index, bounds, found);
            var after = found.ToList();
            after.Sort();
            return after;
        }

        private void Scan(List<int> sorted, int index, GerberBounds bounds, HashSet<int> found)
        {
            int first = FirstAfter(sorted, index);
            Visits += sorted.Count - first;
            for (int k = first; k < sorted.Count; k++)
                if (_objects[sorted[k]].Bounds.Intersects(bounds))
                    found.Add(sorted[k]);
        }

        private static int FirstAfter(List<int> sorted, int index)
        {
            int lo = 0, hi = sorted.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                if (sorted[mid] <= index) lo = mid + 1; else hi = mid;
            }
            return lo;
        }
    }

    internal enum Role
    {
        Unknown,
        CopperTop,
        CopperBottom,
        CopperInner,
        SilkscreenTop,
        SilkscreenBottom,
        MaskTop,
        MaskBottom,
        PasteTop,
        PasteBottom,
        Outline,
    }
}
