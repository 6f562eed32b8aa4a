using System.Globalization;
using System.Numerics;
using System.Text;
using Pelritor.Core.Presets;
using SkiaSharp;
using Vec2 = System.Numerics.Vector2;
using Vec3 = System.Numerics.Vector3;

namespace Pelritor.Engines.Gcode;

/// <summary>The drawing, made once and drawn to whichever surface is asked: the GUI shows
/// it, and SVG and PDF write it out, identically.</summary>
internal static class GcodeDrawing
{
    /// <summary>The colormap the height bands are colored along, lowest band first.</summary>
    private static readonly Vec3[] Ramp =
    [
        new(44, 17, 95), new(114, 31, 129), new(183, 55, 121), new(241, 96, 93), new(253, 149, 103),
    ];

    private static readonly SKColor TravelColor = SKColor.Parse("#1C7ED6");
    private static readonly SKColor RapidColor = SKColor.Parse("#E03131");
    private static readonly float Cos30 = MathF.Sqrt(3f) / 2f;
    private const float TravelOpacity = 0.6f;

    /// <summary>Height bands per kind of move; each band of work gets its own color from
    /// <see cref="Ramp"/>.</summary>
    private const int Bands = 24;

    /// <summary>The dither cell, as a share of the drawing's larger dimension.</summary>
    private const float PixelShare = 1f / 6000f;

    internal static string FormatNumber(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>One bin's polylines, with their color, width and opacity.</summary>
    /// <param name="Opacity">1 for work; <see cref="TravelOpacity"/> for travel.</param>
    internal sealed record Stroke(List<List<Vec2>> Polylines, SKColor Color, float Width,
                                  float Opacity);

    /// <summary>The finished lines, in millimetres, ready to draw.</summary>
    internal sealed record Scene(float Width, float Height, List<Stroke> Strokes);

    internal static Scene Build(GcodeToolpath.Toolpath toolpath, GcodeView view)
    {
        // GcodeToolpath yields the points already scaled to millimetres.
        var iso = view == GcodeView.Isometric;

        var xMin = float.MaxValue;
        var yMin = float.MaxValue;
        var xMax = float.MinValue;
        var yMax = float.MinValue;
        var low = float.MaxValue;
        var high = float.MinValue;
        foreach (var line in toolpath.Work)
        {
            foreach (var p in line.Points)
            {
                var q = Project(p);
                xMin = MathF.Min(xMin, q.X);
                xMax = MathF.Max(xMax, q.X);
                yMin = MathF.Min(yMin, q.Y);
                yMax = MathF.Max(yMax, q.Y);
                low = MathF.Min(low, p.Z);
                high = MathF.Max(high, p.Z);
            }
        }

        var extent = MathF.Max(MathF.Max(xMax - xMin, yMax - yMin), 1f);

        // The nozzle, a little widened, for a printer; a share of the size for anything else.
        var strokeWidth = toolpath.IsPrinter
            ? (toolpath.NozzleDiameter ?? 0.4f) * 1.1f
            : MathF.Max(extent / 500f, 0.1f);

        // The border is 3% of the larger dimension, but at least two strokes wide.
        var padding = MathF.Max(extent * 0.03f, strokeWidth * 2);

        var xMin2 = xMin - padding;
        var yMin2 = yMin - padding;
        var width2 = xMax - xMin + padding * 2;
        var height2 = yMax - yMin + padding * 2;

        var pixel = extent * PixelShare;

        // Gather the moves, bucketed per (kind, band).
        var origin = new Vec2(xMin2, yMin2);

        // One List per connected run of moves in the same band.
        var bins = new List<List<Vec2>>[2, Bands];
        foreach (var line in toolpath.Lines)
        {
            var deposit = (int)line.Kind; // 0 travel, 1 work.

            List<Vec2>? head = null;
            var band = -1;

            var last = Project(line.Points[0]) - origin;
            for (var i = 1; i < line.Points.Count; i++)
            {
                var p = line.Points[i];
                var b = BandOf(p.Z);
                var to = Project(p) - origin;

                // Within a band, a move shorter than a dither cell is skipped; a band change
                // or a run's last move always records.
                if (b == band && Vec2.DistanceSquared(to, last) < pixel * pixel && i < line.Points.Count - 1)
                {
                    continue;
                }

                if (b != band)
                {
                    band = b;
                    head = [last];
                    (bins[deposit, band] ??= new()).Add(head);
                }

                head!.Add(to);
                last = to;
            }
        }

        // Drop segments that an earlier one of the same kind already covers, cell for cell,
        // in either direction. The highest band is seen first, so it keeps its segments.
        var drop = new Dictionary<List<Vec2>, System.Collections.BitArray>(ReferenceEqualityComparer.Instance);
        var seen = new HashSet<long>();
        var grid = 1f / pixel;

        for (var band = Bands - 1; band >= 0; band--)
        foreach (var kind in new[] { 0, 1 })
        if (bins[kind, band] is { } bin)
        for (var index = bin.Count - 1; index >= 0; index--)
        {
            var head = bin[index];
            System.Collections.BitArray? mask = null;
            for (var j = head.Count - 2; j >= 0; j--)
            {
                if (!seen.Add(Key(head[j], head[j + 1], kind)))
                {
                    (mask ??= new System.Collections.BitArray(head.Count - 1))[j] = true;
                }
            }

            if (mask != null)
            {
                drop[head] = mask;
            }
        }

        // Lowest band first, so higher bands draw over it; within a band, work before travel.
        var strokes = new List<Stroke>();
        for (var band = 0; band < Bands; band++)
        foreach (var kind in new[] { 1, 0 })
        if (bins[kind, band] is { } group)
        {
            var kept = new List<List<Vec2>>();
            foreach (var head in group)
            {
                if (!drop.TryGetValue(head, out var mask))
                {
                    kept.Add(head);
                    continue;
                }

                // Split the polyline at every dropped segment.
                List<Vec2>? pending = null;
                for (var j = 0; j + 1 < head.Count; j++)
                {
                    if (mask[j])
                    { pending = null; continue; }

                    if (pending == null)
                    {
                        pending = [head[j]];
                        kept.Add(pending);
                    }

                    pending.Add(head[j + 1]);
                }
            }

            if (kept.Count > 0)
            {
                strokes.Add(kind == 1
                    ? new Stroke(kept, Color(band), strokeWidth, 1f)
                    : new Stroke(kept, toolpath.IsPrinter ? TravelColor : RapidColor, strokeWidth * 0.2f, TravelOpacity));
            }
        }

        return new Scene(width2, height2, strokes);

        Vec2 Project(Vec3 p) => iso
            ? new Vec2((p.X - p.Y) * Cos30, -((p.X + p.Y) * 0.5f + p.Z))
            : new Vec2(p.X, -p.Y);

        int BandOf(float z) => high - low < 0.001f
            ? 0
            : Math.Clamp((int)((z - low) / (high - low) * Bands), 0, Bands - 1);

        long Key(Vec2 a, Vec2 b, int kind)
        {
            var first = Cell(a);
            var second = Cell(b);
            return (long)kind << 60 | Math.Min(first, second) << 30 | Math.Max(first, second);
        }

        long Cell(Vec2 p) =>
            Math.Clamp((long)(p.X * grid), 0L, 32767L) << 15 | Math.Clamp((long)(p.Y * grid), 0L, 32767L);
    }

    /// <summary>Height band to its color along <see cref="Ramp"/>.</summary>
    private static SKColor Color(int band)
    {
        var f = band / 23f * (Ramp.Length - 1);
        var a = Math.Min((int)f, Ramp.Length - 2);
        var c = Vec3.Lerp(Ramp[a], Ramp[a + 1], f - a);
        return new SKColor((byte)c.X, (byte)c.Y, (byte)c.Z);
    }

    internal static void WritePdf(Scene scene, string output, string title, bool pdfA) =>
        Vector.SvgRenderer.WritePdf(scene.Width * InMm, scene.Height * InMm, canvas =>
        {
            canvas.Scale(InMm);
            Draw(scene, canvas);
        }, output, title, pdfA);

    /// <summary>Writes the scene to <paramref name="writer"/> as SVG, one millimetre per
    /// user unit.</summary>
    internal static void WriteSvg(Scene scene, TextWriter writer)
    {
        static string N(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

        writer.Write(string.Create(CultureInfo.InvariantCulture,
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{N(scene.Width)}mm\" height=\"{N(scene.Height)}mm\" viewBox=\"0 0 {N(scene.Width)} {N(scene.Height)}\">"));
        // The paper.
        writer.Write(string.Create(CultureInfo.InvariantCulture,
            $"<rect width=\"{N(scene.Width)}\" height=\"{N(scene.Height)}\" fill=\"#FFFFFF\"/>"));
        // One builder, cleared between strokes.
        var d = new StringBuilder();
        foreach (var s in scene.Strokes)
        {
            d.Clear();
            foreach (var poly in s.Polylines)
            {
                d.Append(CultureInfo.InvariantCulture, $"M{N(poly[0].X)} {N(poly[0].Y)}");
                for (var i = 1; i < poly.Count; i++)
                {
                    d.Append(CultureInfo.InvariantCulture, $"L{N(poly[i].X)} {N(poly[i].Y)}");
                }
            }

            var color = $"#{s.Color.Red:X2}{s.Color.Green:X2}{s.Color.Blue:X2}";
            var opacity = s.Opacity < 1f ? $" stroke-opacity=\"{N(s.Opacity)}\"" : "";
            writer.Write($"<path d=\"{d}\"");
            writer.Write(string.Create(CultureInfo.InvariantCulture,
                $" fill=\"none\" stroke=\"{color}\"{opacity} stroke-width=\"{N(s.Width)}\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>"));
        }

        writer.Write("</svg>");
    }

    /// <summary>Same document as <see cref="WriteSvg"/> to a <see cref="String"/>.</summary>
    internal static string ToSvg(Scene scene)
    {
        using var writer = new StringWriter(CultureInfo.InvariantCulture);
        WriteSvg(scene, writer);
        return writer.ToString();
    }


    /// <summary>Same <see cref="Scene"/> regardless of backend.</summary>
    internal static void Draw(Scene scene, SKCanvas canvas)
    {
        using (var paint = new SKPaint { Color = SKColors.White })
        {
            canvas.DrawRect(0, 0, scene.Width, scene.Height, paint);
        }

        foreach (var s in scene.Strokes)
        {
            using var paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                IsAntialias = true,
                StrokeWidth = s.Width,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round,
                Color = s.Color.WithAlpha((byte)Math.Round(s.Opacity * 255)),
            };

            using var path = new SKPath();
            foreach (var poly in s.Polylines)
            {
                path.MoveTo(poly[0].X, poly[0].Y);
                for (var i = 1; i < poly.Count; i++)
                {
                    path.LineTo(poly[i].X, poly[i].Y);
                }
            }

            canvas.DrawPath(path, paint);
        }
    }

    /// <summary>Millimetres to PDF points.</summary>
    private const float InMm = 2.8346457f;
}
