namespace Pelritor.Engines.Magick;

/// <summary>
/// A FITS picture to something a viewer can show (<see cref="ToMagick"/>) and
/// to a TIFF (<see cref="WriteTiff"/>).
/// A frame is black until something stretches it, so the viewer's picture is
/// always stretched.
/// </summary>
internal static class FitsRendering
{
    /// <summary>Where <see cref="Stretch"/> puts the sky, in 0-1: dim, without
    /// burying what is in it.</summary>
    public const double TargetBackground = 0.2;

    /// <summary>How many median-absolute-deviations below the sky are judged to be sky.</summary>
    public const double ShadowClipping = -2.8;

    /// <summary>The brightness histogram used to find the background - enough bins for
    /// the level to be read off within a fraction of one ADU of a 16-bit frame.</summary>
    const int HistogramBins = 65536;

    /// <summary>Draws the stretched picture, turned right side up where the file was
    /// stored bottom-up, as grey or RGB. A single-plane frame whose Bayer pattern the
    /// file stated is debayered if <c>debayer</c> is set.</summary>
    public static ImageMagick.MagickImage ToMagick(FitsImage image, bool debayer,
        CancellationToken cancellationToken = default)
    {
        var planes = Stretch(image, debayer, cancellationToken);
        if (image.BottomUp) planes = [.. planes.Select(p => FlipVertically(p, image.Width, image.Height))];

        var samples = image.Width * image.Height;
        var rgb = new byte[samples * 3];
        ForChunks(samples, (start, end) =>
        {
            for (var i = start; i < end; i++)
                for (var channel = 0; channel < 3; channel++)
                    rgb[i * 3 + channel] = (byte)(planes[planes.Length == 3 ? channel : 0][i] * 255f + 0.5f);
        });

        var result = new ImageMagick.MagickImage();
        result.ReadPixels(rgb, new ImageMagick.PixelReadSettings(
            (uint)image.Width, (uint)image.Height, ImageMagick.StorageType.Char, ImageMagick.PixelMapping.RGB));
        if (planes.Length == 1) result.ColorType = ImageMagick.ColorType.Grayscale;
        return result;
    }

    /// <summary>Writes the picture as one TIFF. By default it holds the samples as
    /// decoded, in the narrowest kind that keeps them; in the stretched mode it holds the
    /// display stretch, scaled to the range of the kind the file's BITPIX suggests. A
    /// bottom-up file is turned right side up, and the preset's rotation and flip are
    /// applied.</summary>
    public static IReadOnlyList<string> WriteTiff(Core.Conversion.ConversionStep step,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var image = Fits.Read(step.InputPath, cancellationToken);
        progress?.Report(0.3);

        TiffSampleKind kind;
        float[][] planes;
        if (step.Preset.Image.FitsTiff == Core.Presets.FitsTiffMode.Stretched)
        {
            kind = image.Bitpix switch
            {
                8 => TiffSampleKind.UInt8,
                16 => TiffSampleKind.UInt16,
                _ => TiffSampleKind.Float32,
            };
            planes = Stretch(image, false, cancellationToken); // [0,1]
            // Scale up to the full range of an integer kind.
            var scale = kind switch
            {
                TiffSampleKind.UInt8 => 255f,
                TiffSampleKind.UInt16 => 65535f,
                _ => 1f,
            };
            if (scale != 1f)
                foreach (var plane in planes)
                    for (var i = 0; i < plane.Length; i++)
                        plane[i] *= scale;
        }
        else
        {
            // The decoded samples (BZERO/BSCALE only), with no stretch.
            kind = LinearKind(image);
            planes = image.Planes;
        }

        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(0.6);

        var width = image.Width;
        var height = image.Height;
        if (image.BottomUp) planes = [.. planes.Select(p => FlipVertically(p, width, height))];

        var turned = new float[planes.Length][];
        var (turnedWidth, turnedHeight) = (width, height);
        for (var i = 0; i < planes.Length; i++)
            (turned[i], turnedWidth, turnedHeight) =
                Turn(planes[i], width, height, step.Preset.Image.Rotation, step.Preset.Image.Flip);

        var output = step.Output.Allocate("tiff", null);
        if (output is null) return [];

        TiffWriter.Write(output, turned, turnedWidth, turnedHeight, kind,
            step.Preset.Image.TiffCompression, step.Preset.Image.Dpi ?? 72, cancellationToken);

        progress?.Report(1);
        return [output];
    }

    /// <summary>The narrowest kind the stored samples fit in (8 or 16 bit integers);
    /// anything else - float, or a stored range too wide - stays float.</summary>
    public static TiffSampleKind LinearKind(FitsImage image) => image.Bitpix switch
    {
        8 when image.Integral && image.Min >= 0 && image.Max <= 255 => TiffSampleKind.UInt8,
        16 when image.Integral && image.Min >= 0 && image.Max <= 65535 => TiffSampleKind.UInt16,
        _ => TiffSampleKind.Float32,
    };

    /// <summary>The astronomy reading of the picture: mapped from the picture's minimum
    /// and maximum onto 0-1, then each plane taken from its own black point and
    /// stretched so its sky comes out dim but not buried. Every plane is stretched with
    /// its own parameters.</summary>
    /// <param name="debayer">Demosaics a raw single-plane Bayer frame into RGB before the
    /// stretch.</param>
    public static float[][] Stretch(FitsImage image, bool debayer,
        CancellationToken cancellationToken = default)
    {
        var low = image.Min;
        var high = image.Max;
        var scale = high > low ? 1 / ((double)high - low) : 0;

        var planes = new float[image.Planes.Length][];
        for (var plane = 0; plane < planes.Length; plane++)
        {
            var source = image.Planes[plane];
            var target = planes[plane] = new float[source.Length];
            ForChunks(target.Length, (start, end) =>
            {
                for (var i = start; i < end; i++)
                    target[i] = float.IsFinite(source[i])
                        ? (float)Math.Clamp((source[i] - low) * scale, 0, 1)
                        : 0; // blank pixels have no value
            });
        }
        cancellationToken.ThrowIfCancellationRequested();

        // Before the stretch, not after, so each colour plane gets its own stretch.
        if (debayer && planes.Length == 1 && image.BayerPattern is { } pattern &&
            image.Width >= 2 && image.Height >= 2)
            planes = Debayer(planes[0], image.Width, image.Height, pattern,
                image.BayerOffsetX, image.BayerOffsetY);
        cancellationToken.ThrowIfCancellationRequested();

        Parallel.ForEach(planes, plane =>
        {
            var (shadows, midtones) = StretchParameters(plane);
            var range = 1 - shadows;
            ForChunks(plane.Length, (start, end) =>
            {
                for (var i = start; i < end; i++)
                    plane[i] = (float)Midtones(midtones, Math.Clamp((plane[i] - shadows) / range, 0, 1));
            });
        });
        return planes;
    }

    /// <summary>Runs <c>body</c> over 0 to <c>length</c> in parallel chunks of
    /// <see cref="HistogramBins"/> items.</summary>
    static void ForChunks(int length, Action<int, int> body) =>
        Parallel.For(0, (length + HistogramBins - 1) / HistogramBins, c =>
            body(c * HistogramBins, Math.Min(length, (c + 1) * HistogramBins)));

    /// <summary>The black point and midtone balance for one plane, from the sky's level
    /// (its median) and its spread (the median of each pixel's distance from that median,
    /// scaled to an ordinary standard deviation).</summary>
    internal static (double Shadows, double Midtones) StretchParameters(float[] values)
    {
        var histogram = new int[HistogramBins];
        foreach (var v in values) histogram[Bin(v)]++;
        var background = Median(histogram, values.Length);

        Array.Clear(histogram);
        foreach (var v in values) histogram[Bin(Math.Abs(v - background))]++;
        var spread = 1.4826 * Median(histogram, values.Length);

        // A plane with no spread at all (a dark corner, or a synthetic flat) has no
        // noise to clip, and a black point dragged to its dimmest value would erase it.
        var shadows = spread > 0
            ? Math.Clamp(background + ShadowClipping * spread, 0, 0.99)
            : 0d;

        // Where the sky's level sits after the clipping above, and the midtone balance
        // that puts it at the target.
        var backgroundAfter = (background - shadows) / (1 - shadows);
        var confused = backgroundAfter > 0 ? Midtones(TargetBackground, backgroundAfter) : 0.5;
        return (shadows, confused is > 0 and < 1 ? confused : 0.5);
    }

    /// <summary>The midtone transfer function: <c>m(x) = (m-1)x / ((2m-1)x - m)</c>,
    /// which takes the endpoints to themselves and <c>m</c> to 0.5.</summary>
    internal static double Midtones(double balance, double x) =>
        x <= 0 ? 0 : x >= 1 ? 1 : (balance - 1) * x / ((2 * balance - 1) * x - balance);

    static int Bin(double value) => (int)(Math.Clamp(value, 0, 1) * (HistogramBins - 1) + 0.5);

    /// <summary>The median of the values whose bins the histogram counts.</summary>
    static double Median(int[] histogram, long count)
    {
        var target = (count + 1) / 2;
        long seen = 0;
        for (var bin = 0; bin < HistogramBins; bin++)
            if ((seen += histogram[bin]) >= target) return bin / (double)(HistogramBins - 1);
        return 0;
    }

    /// <summary>Interpolates a Bayer-filtered frame into three colour planes: where a site
    /// recorded its own colour the raw value is kept, and the two colours it did not are
    /// the average of the <em>same-coloured</em> sites among its eight neighbours, fewer at
    /// the borders.</summary>
    internal static float[][] Debayer(float[] mosaic, int width, int height,
        string pattern, int offsetX, int offsetY)
    {
        // 0 = red, 1 = green, 2 = blue, in the site's (row, column) order.
        var colours = pattern.Select(c => c == 'G' ? 1 : c == 'R' ? 0 : 2).ToArray();
        var planes = new float[][]
        {
            new float[mosaic.Length], new float[mosaic.Length], new float[mosaic.Length],
        };

        Parallel.For(0, height, y =>
        {
            Span<double> sum = stackalloc double[3];
            Span<int> samples = stackalloc int[3];
            for (var x = 0; x < width; x++)
            {
                sum.Clear();
                samples.Clear();
                for (var dy = -1; dy <= 1; dy++)
                {
                    var sy = y + dy;
                    if (sy < 0 || sy >= height) continue;
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var sx = x + dx;
                        if ((dx == 0 && dy == 0) || sx < 0 || sx >= width) continue;

                        var colour = colours[(((sy + offsetY) & 1) * 2) + ((sx + offsetX) & 1)];
                        sum[colour] += mosaic[sy * width + sx];
                        samples[colour]++;
                    }
                }

                var index = y * width + x;
                var own = colours[(((y + offsetY) & 1) * 2) + ((x + offsetX) & 1)];
                for (var plane = 0; plane < 3; plane++)
                    planes[plane][index] = plane == own
                        ? mosaic[index]
                        : samples[plane] > 0 ? (float)(sum[plane] / samples[plane]) : 0f;
            }
        });

        return planes;
    }

    static float[] FlipVertically(float[] plane, int width, int height)
    {
        var flipped = new float[plane.Length];
        for (var y = 0; y < height; y++)
            Array.Copy(plane, y * width, flipped, (height - 1 - y) * width, width);
        return flipped;
    }

    /// <summary>
    /// Rotates and flips a plane. The flip is applied to the output coordinates,
    /// which are then rotated back into the source.
    /// </summary>
    internal static (float[] Pixels, int Width, int Height) Turn(float[] plane, int width,
        int height,
        Core.Presets.ImageRotation rotation, Core.Presets.ImageFlip flip)
    {
        if (rotation == Core.Presets.ImageRotation.None && flip == Core.Presets.ImageFlip.None)
            return (plane, width, height);

        bool quarter = rotation is
            Core.Presets.ImageRotation.Rotate90 or Core.Presets.ImageRotation.Rotate270;
        int w = quarter ? height : width;
        int h = quarter ? width : height;

        var output = new float[plane.Length];
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var sx = flip == Core.Presets.ImageFlip.Horizontal ? w - 1 - x : x;
                var sy = flip == Core.Presets.ImageFlip.Vertical ? h - 1 - y : y;

                var (srcX, srcY) = rotation switch
                {
                    Core.Presets.ImageRotation.Rotate90 => (sy, height - 1 - sx),
                    Core.Presets.ImageRotation.Rotate270 => (width - 1 - sy, sx),
                    Core.Presets.ImageRotation.Rotate180 => (width - 1 - sx, height - 1 - sy),
                    _ => (sx, sy),
                };
                output[y * w + x] = plane[srcY * width + srcX];
            }
        }
        return (output, w, h);
    }
}
