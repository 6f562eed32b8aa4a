/*
 * Renders an embedded seal package to a transparent PNG, and turns page path data into table
 * rules, shades and ruled tables. DrawSeal opens the nested package with a second reader, loads
 * its resources and one page, and passes the page content to DrawContent. DrawContent walks layers
 * and blocks and sends text, path and image objects to their drawers, each of which calls Enter
 * before drawing and Restore after. PathObject draws nothing: it collects transformed straight
 * segments for FlushPendingRules, while AddRules sorts segments into the page's Rules and Shades.
 * JoinRules merges rule pieces and RuledTables builds tables from them, sharing page.Segments as a
 * budget capped by MaxSegments.
 */
using System.Xml.Linq;
using SkiaSharp;

namespace Pelritor.Engines.Ofd;

/// <summary>
/// OFD reading application.
/// </summary>
internal sealed partial class OfdReader
{
    /// <summary>
    ///  Renders a stamp to a file; null if it can't.
    /// </summary>
    private string? DrawSeal(byte[] zip)
    {
        // The seal archive is opened with its own size cap and disposed when the method returns.
        using var package = new OfdPackage(zip, MaxSealPackageBytes);
        // A second reader over the seal package makes resource lookups and image reads in
        // DrawImage use the seal's own files rather than the outer document's package.
        var reader = new OfdReader(package, _mediaFolder);
        var doc = package.LoadXml("OFD.xml")?.Root;
        // The DocRoot path from OFD.xml is resolved against the package root, and every later path
        // is relative to its directory.
        var docRoot = OfdPackage.Resolve("", Child(Child(doc, "DocBody"), "DocRoot")?.Value);
        // If OFD.xml is missing, the document XML is not loaded, and the method returns null
        // below.
        var document = doc == null ? null : package.LoadXml(docRoot)?.Root;
        if (document is null)
        {
            return null;
        }
        var documentDir = OfdPackage.DirName(docRoot);
        var common = Child(document, "CommonData");
        var resources = new Resources(null);
        // Public and document resources are both loaded into one Resources object, so the page can
        // refer to either by ID.
        foreach (var path in Children(common, "PublicRes").Concat(Children(common, "DocumentRes")))
        {
            reader.LoadRes(resources, OfdPackage.Resolve(documentDir, path.Value), documentDir);
        }

        // Only the Page element that Child returns is drawn, and its BaseLoc is resolved against
        // the document directory.
        var pagePath = PagePath(documentDir, Attr(Child(Child(document, "Pages"), "Page"), "BaseLoc"));
        var pageXml = package.LoadXml(pagePath)?.Root;
        if (pageXml == null)
        {
            return null;
        }
        var pageRes = reader.PageResources(pageXml, pagePath, documentDir, resources);

        // The page's own Area takes precedence over the document's PageArea, and (0, 0) is left
        // when neither exists, which the size check below rejects.
        var (width, height) = PageArea(Child(pageXml, "Area")) ?? PageArea(Child(common, "PageArea")) ?? (0, 0);
        // Anything over 200 mm is something else -- a page header, not a seal.
        if (width is < 1 or > 200 || height is < 1 or > 200)
        {
            return null;
        }

        // Surface size in pixels is the size in millimetres times SealScale, rounded up; for
        // example, 40.2 mm at a scale of 10 gives 402 pixels.
        using var surface = SKSurface.Create(new SKImageInfo(
            (int)Math.Ceiling(width * SealScale),
            (int)Math.Ceiling(height * SealScale),
            SKColorType.Rgba8888,
            SKAlphaType.Premul));
        // SKSurface.Create returns null when the surface cannot be allocated.
        if (surface == null)
        {
            return null;
        }
        var canvas = surface.Canvas;
        // A transparent background keeps everything outside the stamp see-through, and the scale
        // lets all later drawing use millimetre units.
        canvas.Clear(SKColors.Transparent);
        canvas.Scale(SealScale);
        // Passed by ref through every recursion level, so the MaxSealObjects limit applies to the
        // whole page rather than to each layer.
        var objects = 0;
        reader.DrawContent(canvas, Child(pageXml, "Content"), pageRes, null, 0, ref objects);

        using var snapshot = surface.Snapshot();
        using var encoded = snapshot.Encode(SKEncodedImageFormat.Png, 100);
        Directory.CreateDirectory(_mediaFolder);
        // A fresh GUID name keeps repeated seals from overwriting each other's files, and the full
        // path is returned to the caller.
        var hash = Path.Combine(_mediaFolder, $"ofd-{Guid.NewGuid():N}.png");
        using var file = File.Create(hash);
        encoded.SaveTo(file);
        return hash;
    }

    /// <summary>
    /// Property tests: whether it's visible and whether it draws
    /// </summary>
    private void DrawContent(
        SKCanvas canvas,
        XElement? container,
        Resources res,
        string? layerDraw,
        int depth,
        ref int objects)
    {
        // The depth limit bounds recursion through nested Layer and PageBlock elements.
        if (container == null || depth > MaxDepth) return;
        foreach (var el in container.Elements())
        {
            if (Attr(el, "Visible") == "false") continue;        // An invisibility is hidden
            // Every visible element is counted, including layers and unknown elements. Once the
            // limit is passed, each enclosing level also returns at its next element, because the
            // counter only grows.
            if (++objects > MaxSealObjects) return;
            switch (el.Name.LocalName)
            {
                // Layer
                case "Layer":
                    // A layer's own DrawParam replaces the inherited one for everything inside it,
                    // while a PageBlock passes the parent's setting down unchanged.
                    DrawContent(canvas, el, res, Attr(el, "DrawParam") ?? layerDraw, depth + 1, ref objects);
                    break;
                // Nested
                case "PageBlock":
                    DrawContent(canvas, el, res, layerDraw, depth + 1, ref objects);
                    break;
                // 文字
                case "TextObject":
                    DrawText(canvas, el, res, layerDraw);
                    break;
                // Path
                case "PathObject":
                    DrawPath(canvas, el, res, layerDraw);
                    break;
                // 图片
                case "ImageObject":
                    // Images take no draw parameters, so the layer setting is not passed.
                    DrawImage(canvas, el, res);
                    break;
                default: break;
            }
        }
    }

    /// <summary>
    /// Moves the canvas into the object's boundary and applies its CTM; the caller restores it.
    /// </summary>
    private static void Enter(SKCanvas canvas, XElement element)
    {
        // A missing Boundary puts the origin at (0, 0), and the boundary's width and height are
        // not used here.
        var (boundaryX, boundaryY, _, _) = Box(Attr(element, "Boundary")) ?? default;
        var ctm = Matrix.Parse(Attr(element, "CTM"));
        canvas.Save();
        canvas.Translate((float)boundaryX, (float)boundaryY);
        // In the SKMatrix row layout this maps x' = A·x + C·y + E and y' = B·x + D·y + F.
        var sk = new SKMatrix((float)ctm.A, (float)ctm.C, (float)ctm.E,
            (float)ctm.B, (float)ctm.D, (float)ctm.F, 0, 0, 1);
        // The CTM is concatenated after the translation, so it acts in coordinates relative to the
        // boundary's corner.
        canvas.Concat(ref sk);
    }

    /// <summary>
    /// Returns null for missing or unparseable colours, so the callers' ?? chains fall through to
    /// the next source.
    /// </summary>
    private static SKColor? SkColor(string? hex) =>
        hex != null && SKColor.TryParse(hex, out var color) ? color : null;

    /// <summary>
    /// Draws a text object glyph by glyph at the positions its text codes give.
    /// </summary>
    private static void DrawText(SKCanvas canvas, XElement element, Resources res, string? layerDraw)
    {
        // A missing, negative or absurdly large size falls back to the default.
        var size = Number(Attr(element, "Size")) is { } given && given is > 0 and < 1000 ? given : DefaultSize;
        var fontInfo = Attr(element, "Font") is { } font1 ? res.Font(font1) : null;
        var draw = res.Draw(Attr(element, "DrawParam"));
        var layer = res.Draw(layerDraw);
        // Fill precedence runs from the FillColor attribute to the FillColor child, then the
        // object's DrawParam, then the layer's DrawParam, and finally black.
        var fill = SkColor(Color(Attr(element, "FillColor")) ?? ColorOf(Child(element, "FillColor")) ?? draw.Fill ?? layer.Fill) ?? SKColors.Black;
        var family = FontFamily(fontInfo?.Name);
        var weight = Number(Attr(element, "Weight"));
        // Bold is chosen when Weight is 600 or more, or when the font resource is marked bold.
        var typeface = Pelritor.Engines.Cad.CadFonts.Resolve(
            family,
            (weight is >= 600) || (fontInfo?.Bold ?? false),
            fontInfo?.Italic ?? false);
        using var paint = new SKPaint
        {
            Color = fill,
            IsAntialias = true,
        };
        Enter(canvas, element);
        // The advances pass by ref through every Glyphs call, so position state carries from one
        // TextCode element to the next.
        double advanceX = 0, advanceY = 0;
        foreach (var code in Children(element, "TextCode"))
        {
            // TextCodes that Glyphs rejects are skipped. The x and y arrays are indexed per
            // character of text.
            if (Glyphs(code, size, ref advanceX, ref advanceY) is not var (text, x, y, _))
            {
                continue;
            }
            for (var index = 0; index < text.Length; index++)
            {
                // Whitespace has nothing to draw, and surrogate halves are skipped, so characters
                // outside the Basic Multilingual Plane are not drawn.
                if (char.IsWhiteSpace(text[index]) || char.IsSurrogate(text[index]))
                {
                    continue;
                }
                var layout = Pelritor.Engines.Cad.CadFonts.Layout(text[index].ToString(), typeface);
                // The layout gives a per-character fallback, using the first run's typeface when
                // there is one and the resolved typeface otherwise.
                var typefaceForChar = layout is { Count: >= 1 } ? layout[0].Typeface : typeface;
                using var charFont = Pelritor.Engines.Cad.CadFonts.CreateFont(typefaceForChar, (float)size);
                canvas.DrawText(text[index].ToString(), (float)x[index], (float)y[index], charFont, paint);
            }
        }
        // Matches the Save made in Enter.
        canvas.Restore();
    }

    private static void DrawPath(SKCanvas canvas, XElement element, Resources res, string? layerDraw)
    {
        var data = Child(element, "AbbreviatedData")?.Value;
        if (data == null || data.Length is 0 or >= 1_000_000)
        {
            // An empty path has nothing to draw, and a megabyte of path data
            // from a hostile document is refused
            return;
        }
        var draw = res.Draw(Attr(element, "DrawParam"));
        var layer = res.Draw(layerDraw);
        // Stroke is on unless Stroke="false", and fill is off unless Fill="true". A colour that
        // cannot be parsed becomes black.
        SKColor? stroke = Attr(element, "Stroke") == "false" ? null : SkColor(ColorOf(Child(element, "StrokeColor")) ?? draw.Stroke ?? layer.Stroke) ?? SKColors.Black;
        SKColor? fill = Attr(element, "Fill") != "true" ? null : SkColor(ColorOf(Child(element, "FillColor")) ?? draw.Fill ?? layer.Fill) ?? SKColors.Black;
        // Defaults to 0.353 mm when neither the object nor its draw parameters give a width.
        var width = Number(Attr(element, "LineWidth")) ?? draw.LineWidth ?? layer.LineWidth ?? 0.353;
        using var path = new SKPath();
        var tokens = data.Split([' ', '\t', '\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries);
        // Missing or non-numeric operands read as 0, so truncated data draws with zeros instead of
        // throwing.
        float At(int i) => i < tokens.Length ? (float)(Number(tokens[i]) ?? 0) : 0;
        for (var index = 0; index < tokens.Length;)
        {
            switch (tokens[index])
            {
                // Start / move
                case "M" or "S":
                    // S is handled exactly like M.
                    path.MoveTo(At(index + 1), At(index + 2));
                    index += 3;
                    break;
                // Straight line
                case "L":
                    path.LineTo(At(index + 1), At(index + 2));
                    index += 3;
                    break;
                // Quadratic Bezier curve
                case "Q":
                    path.QuadTo(At(index + 1), At(index + 2), At(index + 3), At(index + 4));
                    index += 5;
                    break;
                // Cubic Bezier curve
                case "B":
                    path.CubicTo(At(index + 1), At(index + 2), At(index + 3), At(index + 4), At(index + 5), At(index + 6));
                    index += 7;
                    break;
                // arc
                case "A":
                    // Operands follow the SVG arc form: radii, rotation, large-arc flag, sweep
                    // flag, then the end point. A nonzero flag selects Large or Clockwise.
                    path.ArcTo(
                        At(index + 1), At(index + 2),
                        At(index + 3),
                        At(index + 4) != 0 ? SKPathArcSize.Large : SKPathArcSize.Small,
                        At(index + 5) != 0 ? SKPathDirection.Clockwise : SKPathDirection.CounterClockwise,
                        At(index + 6),
                        At(index + 7));
                    index += 8;
                    break;
                // Closed graphics
                case "C":
                    path.Close();
                    index++;
                    break;
                default:
                    index++;     // Token that isn't part of the command
                    break;
            }
        }
        // The path is built in object coordinates, and Enter applies the boundary and CTM. Fill is
        // drawn before stroke, so the outline sits on top.
        Enter(canvas, element);
        if (fill is { } afterFill)
        {
            using var paint = new SKPaint { Color = afterFill, IsAntialias = true, Style = SKPaintStyle.Fill };
            canvas.DrawPath(path, paint);
        }
        if (stroke is { } afterStroke)
        {
            using var paint = new SKPaint
            {
                Color = afterStroke, IsAntialias = true, Style = SKPaintStyle.Stroke,
                StrokeWidth = (float)Math.Clamp(width, 0.05, 20),
            };
            canvas.DrawPath(path, paint);
        }
        canvas.Restore();
    }

    private void DrawImage(SKCanvas canvas, XElement element, Resources res)
    {
        // Returns early when there is no ResourceID, no media entry, or no bytes within the 32 MiB
        // read cap.
        if (Attr(element, "ResourceID") is not { } id
            || res.Media(id) is not { } name
            || _package.Read(name, 32 * 1024 * 1024) is not { } bytes)
        {
            return;
        }
        using var codec = SKCodec.Create(new MemoryStream(bytes));
        if (codec == null)
        {
            return;
        }
        // The long multiply avoids int overflow; for example, 100000 × 100000 is 10^10.
        if (codec.Info.Width * (long)codec.Info.Height > MaxPicturePixels)
        {
            // A picture claiming a trillion pixels would exhaust memory inside the decoder
            return;
        }
        using var image = SKBitmap.Decode(codec);
        if (image == null)
        {
            return;
        }
        Enter(canvas, element);
        // The bitmap fills the unit square, so the object's CTM alone sets its size and position.
        canvas.DrawBitmap(image, new SKRect(0, 0, 1, 1));
        canvas.Restore();
    }

    /// <summary>
    /// Walks the same path grammar as DrawPath but records only straight segments in page
    /// coordinates. Curves and arcs only move the current point and set the curved flag.
    /// </summary>
    private static void PathObject(XElement element, Resources res, PageContent page, string? layerDraw)
    {
        var state = new PageState { page = page };
        // Nothing is read once the page's segment budget is spent, or when the path data is empty.
        if (page.Segments > MaxSegments || Child(element, "AbbreviatedData")?.Value is not { Length: > 0 } data)
        {
            return;
        }
        state.box = Box(Attr(element, "Boundary")) ?? default;
        state.ctm = Matrix.Parse(Attr(element, "CTM"));
        var res1 = res.Draw(Attr(element, "DrawParam"));
        var res2 = res.Draw(layerDraw);
        // Stroke defaults to "#000000", while fill has no default and stays null if no colour is
        // found.
        state.stroke = Attr(element, "Stroke") == "false" ? null : ColorOf(Child(element, "StrokeColor")) ?? res1.Stroke ?? res2.Stroke ?? "#000000";
        state.fill = Attr(element, "Fill") != "true" ? null : ColorOf(Child(element, "FillColor")) ?? res1.Fill ?? res2.Fill;
        // Width is scaled by the average of the CTM's scale factors; for example, 0.5 with ScaleX
        // 2 and ScaleY 1 gives 0.75.
        state.lineWidth = (Number(Attr(element, "LineWidth")) ?? res1.LineWidth ?? res2.LineWidth ?? 0.353) * (state.ctm.ScaleX + state.ctm.ScaleY) / 2;
        state.tokens = data.Split([' ', '\t', '\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries);
        state.lines = [];
        state.curved = false;
        (double X, double Y)? figureStart = null, current = null;
        // The budget is checked again on each step, since flushing adds to page.Segments.
        for (var i = 0; i < state.tokens.Length && page.Segments <= MaxSegments;)
        {
            switch (state.tokens[i])
            {
                // Start / move
                case "M" or "S":
                    // Segments pending from the previous figure are flushed before a new figure
                    // starts.
                    FlushPendingRules(ref state);
                    current = figureStart = TransformPoint(ReadTokenNumber(i + 1, ref state), ReadTokenNumber(i + 2, ref state), ref state);
                    i += 3;
                    break;
                // Straight line
                case "L":
                {
                    var p = TransformPoint(ReadTokenNumber(i + 1, ref state), ReadTokenNumber(i + 2, ref state), ref state);
                    // A line with no current point only sets the start and adds no segment.
                    if (current is var (a1, a2))
                    {
                        state.lines.Add(((a1, a2), p));
                    }
                    // Sets the figure start when a path opens with L instead of M.
                    figureStart ??= p;
                    current = p; i += 3; break;
                }
                // Quadratic Bezier curve
                case "Q":
                    state.curved = true; 
                    // Only the end point is read; control points are skipped over by the index
                    // step.
                    current = TransformPoint(ReadTokenNumber(i + 3, ref state), ReadTokenNumber(i + 4, ref state), ref state); i += 5; break;
                // Cubic Bezier curve
                case "B":
                    state.curved = true; 
                    current = TransformPoint(ReadTokenNumber(i + 5, ref state), ReadTokenNumber(i + 6, ref state), ref state); i += 7; break;
                // arc
                case "A":
                    state.curved = true; 
                    current = TransformPoint(ReadTokenNumber(i + 6, ref state), ReadTokenNumber(i + 7, ref state), ref state); i += 8; break;
                // Closed graphics
                case "C":
                    // Close adds a segment back to the figure start; for example, M 0 0 L 10 0 L
                    // 10 5 L 0 5 C yields four segments.
                    if (current is var (cx, cy) && figureStart is var (sx, sy))
                    {
                        state.lines.Add(((cx, cy), (sx, sy)));
                    }
                    current = figureStart; i++; break;
                default:
                    i++; break;
            }
        }
        FlushPendingRules(ref state);
    }

    /// <summary>
    /// Turns a path's straight segments into rules, and a filled rectangle into a rule or a shade.
    /// </summary>
    private static void AddRules(
        PageContent page,
        List<((double X, double Y) From, (double X, double Y) To)> lines,
        bool curved,
        string? stroke,
        string? fill,
        double lineWidth)
    {
        // Segments are counted before the early return, so even a path over the budget uses it up.
        page.Segments += lines.Count;
        if (lines.Count == 0 || page.Segments > MaxSegments)
        {
            return;
        }
        // Near-white strokes, with every channel at 242 or more such as #F5F5F5, make no rules.
        if (stroke != null && !IsWhite(stroke))
        {
            // A thin line still needs room to survive text extraction
            var thickness = Math.Max(0.05, lineWidth);
            foreach (var ((xa, ya), (xb, yb)) in lines)
            {
                // Horizontal and vertical lines become grid rules; anything else is a diagram
                if (Math.Abs(ya - yb) <= 0.2 && Math.Abs(xa - xb) >= 1.5)
                {
                    // For example, (10, 50)–(80, 50.1) becomes a horizontal rule at y 50.05
                    // running from 10 to 80.
                    page.Rules.Add(new Rule(true, (ya + yb) / 2, Math.Min(xa, xb), Math.Max(xa, xb), thickness, stroke));
                }
                else if (Math.Abs(xa - xb) <= 0.2 && Math.Abs(ya - yb) >= 1.5)
                {
                    page.Rules.Add(new Rule(false, (xa + xb) / 2, Math.Min(ya, yb), Math.Max(ya, yb), thickness, stroke));
                }
            }
        }

        // A filled, axis-aligned polygon without curves: a thin one is a rule,
        // a larger one a shaded area.
        if (fill == null || curved || lines.Count < 3 || IsWhite(fill)
            || !lines.All(l => Math.Abs(l.From.X - l.To.X) <= .2 || Math.Abs(l.From.Y - l.To.Y) <= .2))
        {
            return;
        }
        var left = lines.Min(l => Math.Min(l.From.X, l.To.X));
        var right = lines.Max(l => Math.Max(l.From.X, l.To.X));
        var bottom = lines.Min(l => Math.Min(l.From.Y, l.To.Y));
        var top = lines.Max(l => Math.Max(l.From.Y, l.To.Y));
        var width1 = right - left;
        var height = top - bottom;
        var shortSide = width1;
        // A 100 × 0.8 box becomes a horizontal rule of thickness 0.8, a 0.8 × 50 box a vertical
        // rule, and a 20 × 10 box a shade. A 1.5 × 1.0 box fails every branch and adds nothing.
        if (height <= 1.5 && shortSide >= 1.5 && shortSide > 2 * height)
        {
            page.Rules.Add(new Rule(true, (bottom + top) / 2, left, right, Math.Max(0.05, height), fill));
        }
        else if (shortSide <= 1.5 && height >= 1.5 && height > 2 * shortSide)
        {
            page.Rules.Add(new Rule(false, (left + right) / 2, bottom, top, Math.Max(0.05, shortSide), fill));
        }
        else if (shortSide > 1.5 && height > 1.5)
        {
            page.Shades.Add(new Shade(left, bottom, right, top, fill));
        }
    }

    /// <summary>
    /// Expects "#RRGGBB" and reads characters one to six as three hex pairs.
    /// </summary>
    private static bool IsWhite(string color) =>
        Convert.ToInt32(color.Substring(1, 2), 16) >= 242
        && Convert.ToInt32(color.Substring(3, 2), 16) >= 242
        && Convert.ToInt32(color.Substring(5, 2), 16) >= 242;

    /// <summary>
    /// Joins rules on the same line whose ends nearly touch into one, so a border
    /// drawn cell by cell becomes a single rule.
    /// </summary>
    private static List<Rule> JoinRules(List<Rule> rules) =>
        [.. rules.GroupBy(r => r.Horizontal).SelectMany(l =>
        {
            // Within each orientation, rules are sorted by position and chained while neighbours
            // differ by at most 0.5, so one cluster can drift further than 0.5 in total.
            var ordered = l.OrderBy(r => r.Position).ToList();
            var rules = new List<Rule>();
            for (var i = 0; i < ordered.Count;)
            {
                int start = i, end = start + 1;
                while (end < ordered.Count && ordered[end].Position - ordered[end - 1].Position <= .5)
                {
                    end++;
                }
                Rule? current = null;
                foreach (var r in ordered.Slice(start, end - start).OrderBy(r => r.Start))
                {
                    // Pieces sorted by start merge when a piece starts within RuleGap of the
                    // current end. The merged rule keeps the largest end and thickness, plus the
                    // position and colour of whichever piece has the larger Length.
                    if (current != null && r.Start <= current.End + RuleGap)
                    {
                        current = current with 
                        {
                            End = Math.Max(current.End, r.End), 
                            Thickness = Math.Max(current.Thickness, r.Thickness), 
                            Position = r.Length > current.Length ? r.Position : current.Position, 
                            Color = r.Length > current.Length ? r.Color : current.Color 
                        };
                    }
                    else
                    {
                        if (current != null)
                        {
                            rules.Add(current);
                        }
                        current = r;
                    }
                }
                // The slice holds at least one rule, so current is set here.
                rules.Add(current);
                i = end;
            }
            return rules;
        })];

    /// <summary>
    /// Builds tables from the page's rules, largest first, and moves the fragments
    /// each table holds out of the free text.
    /// </summary>
    private static List<RuledTable> RuledTables(PageContent page, List<Fragment> fragments)
    {
        var tables = new List<RuledTable>();
        // With fewer than four rules no table is tried, and an empty list is returned.
        if (page.Segments > MaxSegments || page.Rules.Count < 4)
        {
            return tables;
        }
        // Grids come from the joined rules and are ordered by extent area, largest first, so a
        // larger table claims a shared region before the smaller grids inside it.
        foreach (var group in Grids(JoinRules(page.Rules)).Select(g => (Grid: g, Box: Extent(g))).OrderByDescending(g => Area(g.Box)))
        {
            // A grid overlapping a table already taken is skipped
            if (tables.Any(t => Overlap(t.Left, t.Right, group.Box.Left, group.Box.Right) > 1
                && Overlap(t.Top, t.Bottom, group.Box.Bottom, group.Box.Top) > 1))
            {
                continue;
            }
            if (Table(group.Grid, group.Box, fragments, page.Shades) is not { } table)
            {
                continue;
            }
            tables.Add(table);
            var taken = table.Cells.SelectMany(c => c.Fragments).ToHashSet();
            // The caller's fragment list is changed in place, so later grids and the caller only
            // see text that no table has claimed.
            fragments.RemoveAll(taken.Contains);
        }
        return tables;
    }
}
