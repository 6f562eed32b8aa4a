/*
 * Joins pictures in two passes. Join reads every input with Read and records its size. Decoded
 * pictures stay in memory up to a pixel budget; the others are released and read again later. Plan
 * then lays the pictures out along one axis from their sizes alone. A second pass draws each
 * picture onto a canvas filled with the background colour. The joined picture is then encoded with
 * the options, written, fitted to any size limits and, for cursors, passed to CursorFile.
 */
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using ImageMagick;
using Pelritor.Engines.Media;

namespace Pelritor.Engines.Magick;

/// <summary>
/// Joins pictures into one, side by side or on top of one another. Each picture keeps its size; a
/// stretch resizes instead. A joined picture of more than <see cref="MaxPixels"/> pixels is refused.
/// </summary>
internal static class ImageJoiner
{
    /// <summary>The largest joined picture, in pixels.</summary>
    internal const long MaxPixels = 200_000_000L;
    /// <summary>How many pixels of the read pictures are held in memory; the rest are read again when drawn.</summary>
    private const long KeptPixels = 50_000_000L;

    /// <summary>One picture's place within the joined picture.</summary>
    internal readonly record struct Placement(int X, int Y, uint Width, uint Height);

    /// <summary>The size of the joined picture and the place of each picture inside it.</summary>
    internal sealed record Layout(uint Width, uint Height, IReadOnlyList<Placement> Pictures);

    /// <summary>Worked out without opening the pictures; <paramref name="sizes"/> are in reading order.</summary>
    internal static Layout Plan(IReadOnlyList<(uint Width, uint Height)> sizes, ImageOptions options)
    {
        // "Across" is the side at right angles to the join and "size" is the side along it. Side
        // by side, a 400×300 picture becomes (Across 300, Size 400); stacked, it becomes (Across
        // 400, Size 300).
        bool side = options.JoinDirection == ImageJoinDirection.SideBySide;
        int spacing = options.JoinSpacing;
        var sizedAsPicturedFlat = sizes
            .Select(s => side ? (Across: (double)s.Height, Size: (double)s.Width) : (Across: (double)s.Width, Size: (double)s.Height))
            .ToList();
        // The joined picture is as deep across as its largest picture. Max throws on an empty
        // list, so at least one size is needed.
        double across = sizedAsPicturedFlat.Max(s => s.Across);
        // A stretch scales every picture to the full depth and keeps its proportions. Side by side
        // with across 300, a 100×50 picture gets Size round(100·300/50) = 600. It never gets less
        // than 1 pixel.
        var placed = sizedAsPicturedFlat
            .Select(s => options.JoinFit == ImageJoinFit.Stretch
                ? (Across: across, Size: Math.Max(1d, Math.Round(s.Size * across / s.Across)))
                : s)
            .ToList();
        // One gap of spacing goes between each pair of neighbours. Sizes 100 and 200 with spacing
        // 10 give along = 310.
        double along = placed.Sum(s => s.Size) + (double)spacing * (placed.Count - 1);
        // The check works in doubles before any cast to uint or int, so a huge layout is refused
        // instead of wrapping around. The message shows width × height in the joined orientation.
        if (across * along > MaxPixels)
        {
            var (w, h) = side ? (along, across) : (across, along);
            throw new ConversionRefusedException("error.merged_image_too_large", $"{w:0} × {h:0} px");
        }

        var at = new List<Placement>();
        double position = 0;
        foreach (var s in placed)
        {
            // A picture shallower than the joined picture is centred, rounding down. With across
            // 300 and a picture 101 deep, shift = floor(199/2) = 99.
            int shift = (int)Math.Floor((across - s.Across) / 2);
            at.Add(side
                ? new Placement((int)position, shift, (uint)s.Size, (uint)s.Across)
                : new Placement(shift, (int)position, (uint)s.Across, (uint)s.Size));
            // Each picture starts where the previous one ended, plus the spacing.
            position += s.Size + spacing;
        }
        // The across and along values are turned back into width and height for the chosen
        // direction.
        return side
            ? new Layout((uint)along, (uint)across, at)
            : new Layout((uint)across, (uint)along, at);
    }

    /// <summary>Reads the pictures, joins them and writes <paramref name="outputPath"/>.</summary>
    internal static void Join(IReadOnlyList<(string Path, string FormatId)> inputs,
        string outputPath, string format, ImageOptions options,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // Read takes a Preset, so the options are wrapped once and used for every read.
        var reading = new Preset { Image = options };
        // A slot is left null when its picture is released after the first pass. Each slot owns
        // its picture until it is drawn or the finally block runs.
        var pictures = new IMagickImage<byte>[inputs.Count];
        try
        {
            var sizes = new (uint, uint)[inputs.Count];
            long kept = 0;
            // The joined picture takes its density from the first picture read.
            Density? density = null;
            for (int i = 0; i < inputs.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var picture = Read(inputs[i], reading, options, cancellationToken);
                sizes[i] = (picture.Width, picture.Height);
                density ??= picture.Density;
                long pixels = (long)picture.Width * picture.Height;
                // The budget is checked for each picture, so a large one can be released while a
                // later, smaller one is kept. With 30M, 30M and 10M pixels, the first and third
                // are kept (40M) and the second is read again when drawn.
                if (kept + pixels <= KeptPixels) { pictures[i] = picture; kept += pixels; } else picture.Dispose();
                // Reading fills progress from 0 to 0.4, drawing fills 0.4 to 0.8, and the final
                // report after writing gives 1.
                progress?.Report(0.4 * (i + 1) / inputs.Count);
            }

            // Plan may refuse the layout here, before the large canvas is allocated.
            var layout = Plan(sizes, options);
            using var merged = new MagickImage(Background(options.JoinBackground), layout.Width, layout.Height);
            for (int i = 0; i < inputs.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using var picture = pictures[i] ?? Read(inputs[i], reading, options, cancellationToken);
                // The slot is cleared so that the finally loop does not dispose what the using
                // statement already disposes.
                pictures[i] = null;
                var place = layout.Pictures[i];
                // Only stretched pictures differ from their place. Plan has already rounded the
                // target size, so the aspect ratio is ignored to hit it exactly.
                if (picture.Width != place.Width || picture.Height != place.Height)
                    picture.Resize(new MagickGeometry(place.Width, place.Height) { IgnoreAspectRatio = true });
                // Over lets transparent parts of a picture show the background beneath.
                merged.Composite(picture, place.X, place.Y, CompositeOperator.Over);
                progress?.Report(0.4 + 0.4 * (i + 1) / inputs.Count);
            }
            if (density is not null) merged.Density = density;

            // The options are cloned so the caller's options are left unchanged. Each picture was
            // already turned in Read, so rotation and flip are neutralised for the whole.
            var applied = options.Clone();
            applied.Rotation = ImageRotation.None;
            applied.Flip = ImageFlip.None;
            ImageEncoder.ApplyOptions(merged, applied, format);

            cancellationToken.ThrowIfCancellationRequested();
            ImageEncoder.WriteImage(merged, outputPath, format);
            // Size limits are applied to the written file, except in the pdn, xcf and vtf formats.
            if ((options.MaxSizeMb > 0 || options.MinSizeMb > 0) && format is not ("pdn" or "xcf" or "vtf"))
                ImageEncoder.FitToSize(merged, outputPath,
                    ImageEncoder.OutputFormat(format, applied, null).Extension,
                    SizeLimit.Bytes(options.MaxSizeMb), SizeLimit.MinimumBytes(options.MinSizeMb),
                    options.MaxSizeKeepsPixels);
            if (format == "cur")
                CursorFile.Write(outputPath, null, options: null);
            progress?.Report(1);
        }
        finally
        {
            // This disposes pictures still held when reading, planning or drawing stops early.
            foreach (var picture in pictures) picture?.Dispose();
        }
    }

    /// <summary>
    /// Returns one picture in its own object, upright and in sRGB, whatever the source held. The
    /// first frame chosen as for a PNG target is cloned because the collection is disposed on
    /// return. A colour profile not described as sRGB is converted to sRGB. Without such a profile,
    /// a CMYK picture is only relabelled sRGB. ResetPage clears any page offset so that Composite
    /// places the picture exactly at its planned position.
    /// </summary>
    private static IMagickImage<byte> Read(
        (string Path, string FormatId) input, Preset reading, ImageOptions options, CancellationToken cancellationToken)
    {
        using var frames = ImageReader.Read(input.Path, input.FormatId, reading, cancellationToken);
        if (frames.Count == 0) throw new InvalidOperationException("The picture has no image in it.");
        var first = ImageEncoder.SelectFrames(frames, input.FormatId, targetFormatId: "png")[0].Clone();
        try
        {
            first.AutoOrient();
            ImageEncoder.Turn(first, options);
            var profile = first.GetColorProfile();
            if (profile is not null && profile.Description?.Contains("sRGB", StringComparison.OrdinalIgnoreCase) != true)
                first.TransformColorSpace(ColorProfiles.SRGB);
            else if (first.ColorSpace == ColorSpace.CMYK)
                first.ColorSpace = ColorSpace.sRGB;
            first.ResetPage();
            return first;
        }
        catch
        {
            // The clone belongs to no collection, so it must be disposed here if orienting or
            // converting fails.
            first.Dispose();
            throw;
        }
    }

    /// <summary>The colour to fill any area the joined pictures leave empty. "transparent" for none.</summary>
    internal static MagickColor Background(string? colour) =>
        string.Equals(colour, "transparent", StringComparison.OrdinalIgnoreCase)
            ? MagickColors.Transparent
            : TryColor(string.IsNullOrWhiteSpace(colour) ? "#FFFFFF" : colour!.Trim(), out var c) ? c : MagickColors.White;

    /// <summary>
    /// Only an ArgumentException counts as text that cannot be parsed; any other exception is
    /// passed on.
    /// </summary>
    private static bool TryColor(string text, out MagickColor colour)
    {
        try { colour = new MagickColor(text); return true; }
        catch (ArgumentException) { colour = MagickColors.White; return false; }
    }
}
