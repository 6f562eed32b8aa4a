using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace Pelritor.Engines.Vector.Tracing;

/// <summary>
/// Traces a raster image into vector paths: the outline of each flat colour region, or in
/// black-and-white mode the outline of the ink itself.
/// </summary>
internal static class ImageTracer
{
    /// <summary>Traces the RGBA pixels into a layered vector picture, with coordinates in the source image.</summary>
    public static TraceResult Trace(byte[] rgba, int width, int height, TraceSettings settings,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var layers = settings.Mode == Core.Presets.TracingMode.BlackAndWhite
            ? TraceBlackAndWhite(rgba, width, height, settings, progress, ct)
            : TraceColors(rgba, width, height, settings, progress, ct);
        return new TraceResult(width, height, layers);
    }

    // ---- Black and white ------------------------------------------------------------------------
    private static List<TracedLayer> TraceBlackAndWhite(byte[] rgba, int width, int height,
        TraceSettings settings, IProgress<double>? progress, CancellationToken ct)
    {
        var mask = InkMask(rgba, width, height);
        ct.ThrowIfCancellationRequested();
        progress?.Report(0.2);

        var outlines = PixelOutlines.Trace(mask, width, height, settings.SpeckleArea, ct);
        progress?.Report(0.5);

        var paths = FitAll(outlines, settings, ct);
        return paths.Count == 0 ? [] : [new TracedLayer(0, paths)];
    }

    /// <summary>
    /// Which pixels are ink, as a 1-bit mask.
    /// <list type="bullet">
    /// <item>When at least one pixel in a hundred is mostly transparent, only the opaque pixels are
    /// considered: all of them are ink when their greys are close together, otherwise those darker
    /// than the Otsu split of their greys.</item>
    /// <item>Otherwise every pixel is composited onto white and thresholded at mid-grey when the
    /// page is flat, or at the Otsu split of the composited greys.</item>
    /// </list>
    /// </summary>
    internal static byte[] InkMask(byte[] rgba, int width, int height)
    {
        int pixels = width * height;
        var luma = new byte[pixels];
        var over = new long[256];
        var opaque = new long[256];
        long clear = 0;
        for (int i = 0; i < pixels; i++)
        {
            int p = i * 4;
            byte alpha = rgba[p + 3];
            int grey = (rgba[p] * 299 + rgba[p + 1] * 587 + rgba[p + 2] * 114) / 1000;

            // Composited onto white, so translucent pixels read lighter.
            byte lifted = (byte)(255 - ((255 - grey) * alpha / 255));
            luma[i] = lifted;
            over[lifted]++;
            if (alpha >= 128) opaque[grey]++;
            else clear++;
        }

        var ink = new byte[pixels];
        if (clear >= pixels / 100 + 1)
        {
            int threshold = Percentile(opaque, .95) - Percentile(opaque, .05) < 64
                ? 256   // too narrow to split: every opaque pixel is ink
                : Otsu(opaque);
            for (int i = 0; i < pixels; i++)
            {
                int p = i * 4;
                if (rgba[p + 3] >= 128 && (rgba[p] * 299 + rgba[p + 1] * 587 + rgba[p + 2] * 114) / 1000 < threshold)
                    ink[i] = 1;
            }
            return ink;
        }

        int fallback = Percentile(over, .99) - Percentile(over, .01) < 32
            ? 128           // a flat page splits at mid-grey
            : Otsu(over);
        for (int i = 0; i < pixels; i++)
            if (luma[i] < fallback) ink[i] = 1;
        return ink;
    }

    /// <summary>
    /// The grey level a histogram splits into two groups best — Otsu's method.
    /// </summary>
    internal static int Otsu(long[] histogram)
    {
        long total = 0;
        double totalMean = 0;
        for (int i = 0; i < 256; i++)
        {
            total += histogram[i];
            totalMean += i * (double)histogram[i];
        }
        if (total == 0) return 128;

        double backMean = 0, best = -1;
        long back = 0;
        int threshold = 128;
        for (int t = 0; t < 255; t++)
        {
            back += histogram[t];
            if (back == 0) continue;
            long front = total - back;
            if (front == 0) break;

            backMean += t * (double)histogram[t];
            double frontMean = backMean / back;
            double otherMean = (totalMean - backMean) / front;
            double between = back * (double)front * (frontMean - otherMean) * (frontMean - otherMean);
            if (between > best)
            {
                best = between;
                threshold = t + 1;
            }
        }
        return threshold;
    }

    /// <summary>The first level at which the pixels up to it exceed <paramref name="fraction"/> of all pixels.</summary>
    private static int Percentile(long[] histogram, double fraction)
    {
        long total = 0;
        foreach (long n in histogram) total += n;
        if (total == 0) return 0;

        long below = (long)(total * fraction), seen = 0;
        for (int i = 0; i < 256; i++)
        {
            seen += histogram[i];
            if (seen > below) return i;
        }
        return 255;
    }

    // ---- Colour ---------------------------------------------------------------------------------
    private static List<TracedLayer> TraceColors(byte[] rgba, int width, int height, TraceSettings settings,
        IProgress<double>? progress, CancellationToken ct)
    {
        var (palette, labels) = ColorRegions.Quantize(rgba, width, height, settings.Colors, ct);
        if (palette.Length == 0) return [];
        progress?.Report(0.15);

        if (settings.MergeEdgeBands)
            ColorRegions.MergeEdgeBands(labels, rgba, palette, width, height);
        ColorRegions.MergeSmallRegions(labels, palette, width, height, settings.MinRegion, ct);
        progress?.Report(0.3);

        var areas = new long[palette.Length];
        foreach (byte label in labels) if (label != 255) areas[label]++;

        // The biggest region goes first, at the bottom of the stack.
        int[] order = Enumerable.Range(0, palette.Length)
            .Where(c => areas[c] > 0).OrderByDescending(c => areas[c]).ThenBy(c => c).ToArray();

        // Layer k holds the pixels whose colour is at rank k or later, so painting k over k-1 gives
        // every region its own colour. The layers are independent and traced in parallel.
        var rank = new int[256];
        Array.Fill(rank, -1);
        for (int i = 0; i < order.Length; i++) rank[order[i]] = i;

        var results = new TracedLayer[order.Length];
        int done = 0;
        Parallel.For(0, order.Length,
            new ParallelOptions { CancellationToken = ct },
            layer =>
            {
                var mask = new byte[labels.Length];
                for (int i = 0; i < labels.Length; i++)
                    mask[i] = (byte)(rank[labels[i]] >= layer ? 1 : 0);

                var outlines = PixelOutlines.Trace(mask, width, height, settings.SpeckleArea, ct);
                var fitted = new List<TracedPath>(outlines.Count);
                foreach (var outline in outlines) fitted.Add(CurveFitter.Fit(outline, settings));
                results[layer] = new TracedLayer(palette[order[layer]], fitted);

                progress?.Report(0.3 + 0.65 * Interlocked.Increment(ref done) / order.Length);
            });
        return results.Where(l => l.Paths.Count > 0).ToList();
    }

    // ---- Fitting --------------------------------------------------------------------------------
    private static List<TracedPath> FitAll(List<PixelOutline> outlines, TraceSettings settings,
        CancellationToken ct)
    {
        // Written by index, so the paths keep the order of the outlines.
        if (outlines.Count == 0) return [];
        var paths = new TracedPath[outlines.Count];
        Parallel.ForEach(Partitioner.Create(0, outlines.Count),
            new ParallelOptions { CancellationToken = ct },
            range =>
            {
                for (int i = range.Item1; i < range.Item2; i++)
                    paths[i] = CurveFitter.Fit(outlines[i], settings);
            });
        return paths.ToList();
    }

    // ---- SVG ------------------------------------------------------------------------------------
    /// <summary>Writes the result as SVG, scaling from the trace's coordinates to the output size.</summary>
    public static void WriteSvg(TraceResult result, Stream stream, int outputWidth, int outputHeight, string? comment = null)
    {
        double scaleX = outputWidth / (double)result.Width;
        double scaleY = outputHeight / (double)result.Height;

        using var w = new StreamWriter(stream, new UTF8Encoding(false), 1 << 16, leaveOpen: true);
        w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        w.Write(string.Create(CultureInfo.InvariantCulture,
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" width=\"{outputWidth}\" height=\"{outputHeight}\" viewBox=\"0 0 {outputWidth} {outputHeight}\">\n"));
        if (!string.IsNullOrEmpty(comment))
            w.Write("<!-- " + comment.Replace("--", "- -", StringComparison.Ordinal).Replace("--", "- -", StringComparison.Ordinal) + " -->\n");

        var data = new StringBuilder();
        foreach (var layer in result.Layers)
        {
            data.Clear();
            foreach (var path in layer.Paths) AppendPath(data, path, scaleX, scaleY);
            w.Write($"<path fill=\"#{layer.Color:x6}\" d=\"");
            w.Write(data);
            w.Write("\"/>\n");
        }
        w.Write("</svg>\n");
    }

    internal static void AppendPath(StringBuilder data, TracedPath path, double scaleX, double scaleY)
    {
        data.Append('M');
        Point(data, path.Start, scaleX, scaleY);
        foreach (var segment in path.Segments)
        {
            if (segment.IsLine) data.Append('L');
            else
            {
                data.Append('C');
                Point(data, segment.Control1, scaleX, scaleY);
                data.Append(' ');
                Point(data, segment.Control2, scaleX, scaleY);
                data.Append(' ');
            }
            Point(data, segment.End, scaleX, scaleY);
        }
        data.Append('Z');
    }

    private static void Point(StringBuilder data, Vec point, double scaleX, double scaleY)
    {
        Number(data, point.X * scaleX);
        data.Append(' ');
        Number(data, point.Y * scaleY);
    }

    private static void Number(StringBuilder data, double value)
    {
        double rounded = Math.Round(value, 2);
        data.Append((rounded == 0 ? 0 : rounded).ToString("0.##", CultureInfo.InvariantCulture));
    }
}
