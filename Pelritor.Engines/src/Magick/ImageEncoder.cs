/*
 * The picture formats the image engine reads and writes, and how a decoded picture is turned into
 * the file the preset asks for: which frames map onto the target, the edits in their order (hidden
 * areas and marks on the original pixels, then the turn, the resize and the colour), the encoder
 * settings, the writing, and the fitting to a size limit.
 */
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Engines.Annotations;
using ImageMagick;
using ImageMagick.Formats;

namespace Pelritor.Engines.Magick;

public static class ImageEncoder
{
    /// <summary>Every picture format the engine reads, by format id.</summary>
    public static readonly IReadOnlyList<string> Sources =
    [
        "png", "apng", "jpg", "webp", "gif", "bmp", "tiff", "ico", "cur", "ani", "heic", "avif", "jxl", "tga",
        "psd", "psb", "dds", "dcm", "raw", "emf", "wmf", "exr", "hdr", "jp2", "qoi", "pcx", "xcf", "pdn", "kra",
        "vtf", "exe", "fits", "livp", "miff", "sgi", "pnm", "xbm", "xpm", "wbmp",
    ];

    /// <summary>Every picture format the engine writes.</summary>
    public static readonly IReadOnlyList<string> Writable =
    [
        "png", "apng", "jpg", "webp", "gif", "bmp", "tiff", "ico", "cur", "avif", "jxl", "tga", "psd", "dds",
        "qoi", "jp2", "pcx", "exr", "pdn", "xcf",
    ];

    /// <summary>Formats ImageMagick can't tell by their bytes, read through the coder named for them.</summary>
    public static readonly IReadOnlySet<string> ExplicitCoder = new HashSet<string>(StringComparer.Ordinal)
    {
        "tga", "ico", "cur", "dds", "pcx", "sgi", "wbmp", "xbm", "xpm", "emf", "wmf", "jxl", "qoi",
    };

    /// <summary>Targets that can't hold transparency: it is flattened onto the background colour.</summary>
    private static readonly HashSet<string> Opaque = ["jpg", "bmp", "pcx"];

    /// <summary>Targets whose size follows the quality setting.</summary>
    private static readonly HashSet<string> Lossy = ["jpg", "webp", "avif", "heic", "jxl", "jp2"];

    public static ConversionEdge Edge(string source, string target) => new(source, target, 10);

    public static MagickFormat ToMagickFormat(string formatId) => formatId switch
    {
        "jpg" or "jpeg" => MagickFormat.Jpeg,
        "tif" or "tiff" => MagickFormat.Tiff,
        "apng" => MagickFormat.APng,
        "avis" => MagickFormat.Avif,
        "raw" => MagickFormat.Dng,
        _ => Enum.TryParse<MagickFormat>(formatId, ignoreCase: true, out var format) ? format : MagickFormat.Unknown,
    };

    /// <summary>The encoder and the file extension a target is written with.</summary>
    public static (MagickFormat Format, string Extension) OutputFormat(string target, ImageOptions options, string? sourcePath)
    {
        if (target is "" or "*" && sourcePath is not null)
        {
            target = Path.GetExtension(sourcePath).TrimStart('.').ToLowerInvariant();
        }

        return target switch
        {
            "apng" => (MagickFormat.APng, "png"),
            "cur" => (MagickFormat.Ico, "cur"),
            "avis" => (MagickFormat.Avif, "avif"),
            "jpeg" => (MagickFormat.Jpeg, "jpg"),
            "tif" => (MagickFormat.Tiff, "tiff"),
            _ => (ToMagickFormat(target), target),
        };
    }

    /// <summary>The longest side the target's encoder takes.</summary>
    public static int MaxSide(string format) => format switch
    {
        "ico" or "cur" => 256,
        "webp" => 16383,
        "jpg" => 65500,
        "avif" or "heic" => 16384,
        "gif" or "png" or "apng" or "tga" or "pcx" or "bmp" => 65535,
        _ => MagickSecurity.MaxSide,
    };

    /// <summary>Whether an animation is carried over from the source to the target.</summary>
    public static bool KeepsAnimation(string sourceFormat, string targetFormat) =>
        sourceFormat is "gif" or "webp" or "apng" or "ani" or "avis"
        && targetFormat is "gif" or "webp" or "apng";

    /// <summary>
    /// The frames of a read collection that map onto the target: the largest size of an icon, every frame of an
    /// animation the target keeps, every page of a multi-page file going to TIFF, the first frame otherwise.
    /// </summary>
    public static IReadOnlyList<IMagickImage<byte>> SelectFrames(
        IEnumerable<IMagickImage<byte>> read, string sourceFormat, string targetFormatId)
    {
        var frames = read.ToList();
        if (frames.Count <= 1)
        {
            return [.. frames];
        }

        if (sourceFormat is "ico" or "cur" or "exe")
        {
            return [frames.MaxBy(f => (long)f.Width * f.Height)!];
        }

        if (KeepsAnimation(sourceFormat, targetFormatId) || sourceFormat == targetFormatId
            || (targetFormatId == "tiff" && sourceFormat is "tiff" or "dcm"))
        {
            return [.. frames];
        }

        return [frames[0]];
    }

    /// <summary>Makes every frame carry alpha once one does, so an encoder sees one layout.</summary>
    public static void MatchAlpha(IEnumerable<IMagickImage<byte>> frames)
    {
        if (!frames.Any(f => f.HasAlpha))
        {
            return;
        }

        foreach (var frame in frames.Where(f => !f.HasAlpha))
        {
            frame.Alpha(AlphaAction.Set);
        }
    }

    /// <summary>How far the preset scales a picture of this size.</summary>
    public static double ResizeScale(double width, double height, ImageOptions options)
    {
        if (width <= 0 || height <= 0 || options.Resize == ResizeMode.None)
        {
            return 1;
        }

        double scale = options.Resize switch
        {
            ResizeMode.Percent => Math.Clamp(options.ResizePercent, 1, 1000) / 100.0,
            ResizeMode.LongEdge when options.LongEdge > 0 => Math.Min(1, options.LongEdge / Math.Max(width, height)),
            ResizeMode.Width when options.Width > 0 => Math.Min(1, options.Width / width),
            ResizeMode.Custom when options.CustomSize is { } size => CustomScale(size, width, height),
            _ => 1,
        };
        if (options.ClampedMinShortEdge is { } shortest && Math.Min(width, height) * scale < shortest)
        {
            scale = shortest / Math.Min(width, height);
        }

        return scale;
    }

    private static double CustomScale(CustomImageSize size, double width, double height)
    {
        if (size.Unit == SizeUnit.Pixels)
        {
            return size.FitScale(width, height);
        }

        var frame = new CustomImageSize
        {
            Width = CustomImageSize.ToPixels(size.Width, size.Unit, size.Dpi),
            Height = CustomImageSize.ToPixels(size.Height, size.Unit, size.Dpi),
            ShrinkOnly = size.ShrinkOnly,
        };
        return frame.FitScale(width, height);
    }

    /// <summary>Turns and mirrors the picture as the preset says.</summary>
    public static void Turn(IMagickImage<byte> image, ImageOptions options)
    {
        switch (options.Rotation)
        {
            case ImageRotation.Rotate90:
                image.Rotate(90);
                break;
            case ImageRotation.Rotate180:
                image.Rotate(180);
                break;
            case ImageRotation.Rotate270:
                image.Rotate(270);
                break;
        }

        if (options.Flip == ImageFlip.Horizontal)
        {
            image.Flop();
        }
        else if (options.Flip == ImageFlip.Vertical)
        {
            image.Flip();
        }
    }

    /// <summary>
    /// The preset's edits and encoder settings: hidden areas and marks on the original pixels, then the turn,
    /// the trim, the resize, the colour and what the target needs.
    /// </summary>
    public static void ApplyOptions(IMagickImage<byte> image, ImageOptions options, string format)
    {
        image.AutoOrient();
        AreaHider.Apply(image, options);
        Annotator.Apply(image, options);
        Turn(image, options);

        if (options.RemoveBackground)
        {
            RemoveBackground(image, options);
        }

        if (options.TrimTransparent && image.HasAlpha)
        {
            image.Trim();
            image.ResetPage();
        }

        // An unlocked custom size replaces both sides exactly; the other modes scale both alike.
        if (options.Resize == ResizeMode.Custom && options.CustomSize is { Width: > 0, Height: > 0, LockAspect: false } custom)
        {
            image.Resize(new MagickGeometry(
                (uint)Math.Clamp(CustomImageSize.ToPixels(custom.Width, custom.Unit, custom.Dpi), CustomImageSize.MinSide, CustomImageSize.MaxSide),
                (uint)Math.Clamp(CustomImageSize.ToPixels(custom.Height, custom.Unit, custom.Dpi), CustomImageSize.MinSide, CustomImageSize.MaxSide))
            { IgnoreAspectRatio = true });
        }

        // No side grows past what the target's encoder takes.
        var scale = Math.Min(
            options.Resize == ResizeMode.Custom && options.CustomSize is { LockAspect: false } ? 1 : ResizeScale(image.Width, image.Height, options),
            MaxSide(format) / (double)Math.Max(image.Width, image.Height));
        if (Math.Abs(scale - 1) > 1e-9)
        {
            image.Resize(new MagickGeometry(
                (uint)Math.Max(1, Math.Round(image.Width * scale)),
                (uint)Math.Max(1, Math.Round(image.Height * scale))) { IgnoreAspectRatio = true });
        }

        if (options.Grayscale)
        {
            image.Grayscale();
        }

        if (options.Backdrop is { } backdrop)
        {
            BackdropComposer.Compose(image, backdrop);
        }

        if (!options.KeepMetadata)
        {
            var profile = options.KeepColorProfile ? image.GetColorProfile() : null;
            image.Strip();
            if (profile is not null)
            {
                image.SetProfile(profile);
            }
        }
        else if (!options.KeepColorProfile)
        {
            image.RemoveProfile("icc");
        }

        if (options.Dpi is > 0 and var dpi)
        {
            image.Density = new Density(dpi, dpi, DensityUnit.PixelsPerInch);
        }

        if (Opaque.Contains(format) && image.HasAlpha)
        {
            image.BackgroundColor = ImageJoiner.Background(options.Background is null or ImageOptions.TransparentJoin ? "#FFFFFF" : options.Background);
            image.Alpha(AlphaAction.Remove);
        }

        if (Lossy.Contains(format) && !options.KeepSourceQuality)
        {
            image.Quality = (uint)Math.Clamp(options.Quality, 1, 100);
        }

        switch (format)
        {
            case "webp":
                image.Settings.SetDefines(new WebPWriteDefines { Lossless = options.WebpLossless });
                break;
            case "png" or "apng":
                image.Settings.SetDefines(new PngWriteDefines { CompressionLevel = options.MaxCompression ? 9u : 6u });
                break;
            case "tiff":
                image.Settings.Compression = CompressionMethod.LZW;
                break;
            case "ico" or "cur":
                var sizes = options.IcoSizes.Where(s => s is > 0 and <= 256 && s <= Math.Max(image.Width, image.Height))
                    .Distinct().OrderByDescending(s => s).ToList();
                if (sizes.Count > 0)
                {
                    image.Settings.SetDefine(MagickFormat.Ico, "auto-resize", string.Join(',', sizes));
                }

                break;
        }
    }

    /// <summary>
    /// Makes the background transparent: the colour of the top-left corner, within the tolerance, from each corner
    /// inwards, or everywhere it appears when the enclosed background is not kept.
    /// </summary>
    private static void RemoveBackground(IMagickImage<byte> image, ImageOptions options)
    {
        image.Alpha(AlphaAction.Set);
        image.ColorFuzz = new Percentage(Math.Clamp(options.BackgroundTolerance, 0, 100));
        using var pixels = image.GetPixels();
        var background = pixels.GetPixel(0, 0).ToColor()!;
        if (!options.KeepEnclosedBackground)
        {
            image.Transparent(background);
            return;
        }

        int right = (int)image.Width - 1, bottom = (int)image.Height - 1;
        foreach (var (x, y) in new[] { (0, 0), (right, 0), (0, bottom), (right, bottom) })
        {
            if (pixels.GetPixel(x, y).ToColor() is { A: > 0 } corner && corner.FuzzyEquals(background, image.ColorFuzz))
            {
                image.FloodFill(MagickColors.Transparent, x, y);
            }
        }
    }

    /// <summary>Writes one picture in a target format, through this engine's own writers where ImageMagick has none.</summary>
    public static void WriteImage(IMagickImage<byte> image, string path, string format)
    {
        switch (format)
        {
            case "pdn":
                PaintNetWriter.Write(image, path);
                break;
            case "xcf":
                XcfWriter.Write(image, path);
                break;
            case "apng":
                Apng.Write([image], path);
                break;
            default:
                image.Write(path, OutputFormat(format, new ImageOptions(), null).Format);
                break;
        }
    }

    /// <summary>
    /// Writes the pictures: an animation the target keeps, or the pages of a multi-page TIFF, as one file; other
    /// pictures one file each. Each single picture is then fitted to the preset's size limits.
    /// </summary>
    public static IReadOnlyList<string> Write(IReadOnlyList<IMagickImage<byte>> images, string format,
        IOutputAllocator output, ImageOptions options, string? sourcePath, bool treatAsAnimation)
    {
        var (magickFormat, extension) = OutputFormat(format, options, sourcePath);
        if (images.Count > 1 && (treatAsAnimation || (format == "tiff" && options.MultiPageTiff)))
        {
            var path = output.Allocate(extension);
            if (path is null)
            {
                return [];
            }

            if (format == "apng")
            {
                Apng.Write(images, path);
            }
            else
            {
                using var collection = new MagickImageCollection();
                foreach (var image in images)
                {
                    collection.Add(image.Clone());
                }

                if (treatAsAnimation && format == "gif")
                {
                    collection.Optimize();
                }

                collection.Write(path, magickFormat);
            }

            return [path];
        }

        var written = new List<string>();
        for (var i = 0; i < images.Count; i++)
        {
            var path = output.Allocate(extension, images.Count > 1 ? $"_p{i + 1}" : null);
            if (path is null)
            {
                continue;
            }

            WriteImage(images[i], path, format);
            if ((options.MaxSizeMb > 0 || options.MinSizeMb > 0) && format is not ("pdn" or "xcf" or "vtf"))
            {
                FitToSize(images[i], path, extension, SizeLimit.Bytes(options.MaxSizeMb),
                    SizeLimit.MinimumBytes(options.MinSizeMb), options.MaxSizeKeepsPixels);
            }

            written.Add(path);
        }

        return written;
    }

    /// <summary>
    /// Rewrites <paramref name="path"/> until it lies within the limits: lossy targets step their quality, and a
    /// file still too large is shrunk unless <paramref name="keepPixels"/>. A limit of 0 is none.
    /// </summary>
    public static void FitToSize(IMagickImage<byte> image, string path, string extension, long maxBytes,
        long minBytes, bool keepPixels)
    {
        var format = extension == "cur" ? "ico" : extension;
        var magickFormat = OutputFormat(format, new ImageOptions(), null).Format;
        long Size() => new FileInfo(path).Length;
        var lossy = Lossy.Contains(format);

        if (maxBytes > 0 && Size() > maxBytes)
        {
            using var trial = image.Clone();
            if (lossy)
            {
                // The highest quality that fits, found by halving the range.
                uint low = 5, high = Math.Max(5, trial.Quality == 0 ? 92 : trial.Quality);
                uint best = 0;
                while (low <= high)
                {
                    var middle = (low + high) / 2;
                    trial.Quality = middle;
                    if (trial.ToByteArray(magickFormat).LongLength <= maxBytes)
                    {
                        best = middle;
                        low = middle + 1;
                    }
                    else
                    {
                        high = middle - 1;
                    }
                }

                trial.Quality = best > 0 ? best : 5;
            }

            var bytes = trial.ToByteArray(magickFormat);
            while (!keepPixels && bytes.LongLength > maxBytes && trial.Width > 16 && trial.Height > 16)
            {
                var shrink = Math.Clamp(Math.Sqrt((double)maxBytes / bytes.LongLength) * 0.95, 0.1, 0.95);
                trial.Resize(new MagickGeometry(
                    (uint)Math.Max(1, trial.Width * shrink), (uint)Math.Max(1, trial.Height * shrink)) { IgnoreAspectRatio = true });
                bytes = trial.ToByteArray(magickFormat);
            }

            File.WriteAllBytes(path, bytes);
        }
        else if (minBytes > 0 && lossy && Size() < minBytes)
        {
            using var trial = image.Clone();
            for (var quality = Math.Max(trial.Quality, 50u) + 5; quality <= 100; quality += 5)
            {
                trial.Quality = quality;
                var bytes = trial.ToByteArray(magickFormat);
                File.WriteAllBytes(path, bytes);
                if (bytes.LongLength >= minBytes)
                {
                    break;
                }
            }
        }
    }
}
