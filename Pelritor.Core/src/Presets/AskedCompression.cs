/*
 * Decides which files an "ask compression" preset asks a quality for, applies the answer to a copy
 * of the preset, and estimates result sizes. KindOf is the core test, and Runs uses it to split a
 * selection into files that get the answered copy and files that keep the preset. The size helpers
 * chain as MediaBytes, then Result, then PercentSmaller and SizeText. MediaBytes for 60 s at 128
 * kbps gives 60 × 128 × 1000 / 8 × 1.02 = 979,200 bytes; a length or rate that is zero, negative
 * or NaN gives 0.
 */
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;

namespace Pelritor.Core.Presets;

/// <summary>The quality an "ask compression" preset was answered with.</summary>
/// <param name="ImageQuality">The lossy image format quality, 1 to 100.</param>
/// <param name="VideoQuality">The video quality.</param>
/// <param name="AudioBitrateKbps">The audio bit rate, in kbps.</param>
/// <param name="Pdf">The compression of the PDF.</param>
public sealed record CompressionChoice(int ImageQuality, MediaQuality VideoQuality, int AudioBitrateKbps, PdfCompression Pdf)
{
    /// <summary>The quality settings a preset already carries.</summary>
    public static CompressionChoice Of(Preset preset) => new(
        preset.Image.Quality, preset.Media.Quality, preset.Media.AudioBitrateKbps, preset.Pdf.Compression);
}

/// <summary>What an "ask compression" preset asks about, the copy of the preset carrying the chosen quality,
/// and the estimates of what a result will take.</summary>
public static class AskedCompression
{
    /// <summary>Whether the preset asks for a compression: it is set to, and it is not a group, a tool, a join or a PDF merge.</summary>
    public static bool Asks(Preset preset) => preset.AskCompression && !preset.IsGroup && !preset.IsTool
        && !preset.JoinsIntoOneMedia && !preset.JoinsImages
        && !(preset.TargetFormat == "pdf" && preset.Pdf.MergeIntoSingle);

    /// <summary>The image targets whose quality can be chosen — the lossy image formats.</summary>
    public static readonly IReadOnlySet<string> LossyImageTargets = new HashSet<string> { "jpg", "webp", "avif" };

    /// <summary>What the question for this file would be about, if the preset compresses it at all.</summary>
    public static CompressionKind? KindOf(Preset preset, string path)
    {
        var source = FormatRegistry.Detect(path);
        if (source is null)
        {
            return null;
        }
        // A target of "*" keeps the source's format, so a video kept as itself still counts as
        // video to video. A target the registry does not know gives no category, and so no
        // question.
        var output = preset.TargetFormat == "*" ? source.Id : preset.TargetFormat;
        // A PDF to PDF run that recognizes text or makes sheets is not asked about. Neither is an
        // image whose output is not in LossyImageTargets, such as png.
        var stays = FormatRegistry.FindById(output)?.Category;
        // Only a result of the source's own kind is compressed; images only into a lossy format
        return (source.Category, stays) switch
        {
            (FormatCategory.Pdf, FormatCategory.Pdf) => preset.RecognizesTextOf("pdf") || preset.Pdf.MakesSheets ? null : CompressionKind.Pdf,
            (FormatCategory.Image, FormatCategory.Image) =>
                LossyImageTargets.Contains(output) ? CompressionKind.Image : null,
            (FormatCategory.Video, FormatCategory.Video) => CompressionKind.Video,
            (FormatCategory.Audio, FormatCategory.Audio) => CompressionKind.Audio,
            _ => null,
        };
    }

    /// <summary>The kinds of question the files would be asked about, each once, in order.</summary>
    public static IReadOnlyList<CompressionKind> KindsOf(Preset preset, IEnumerable<string> paths)
    {
        var kinds = new List<CompressionKind>();
        // Distinct and then Order give each kind once, sorted by the enum's order rather than by
        // which file came first.
        kinds.AddRange(paths.Select(path => KindOf(preset, path)).OfType<CompressionKind>().Distinct().Order());
        return kinds;
    }

    /// <summary>A copy of the preset carrying the chosen quality, no longer asking.</summary>
    public static Preset Apply(Preset preset, CompressionChoice choice)
    {
        var copy = preset.Clone();
        // Kept within the values the presets take.
        copy.Image.Quality = Math.Clamp(choice.ImageQuality, 1, 100);
        copy.Media.Quality = choice.VideoQuality;
        copy.Media.AudioBitrateKbps = Math.Max(0, choice.AudioBitrateKbps);
        copy.Pdf.Compression = choice.Pdf;
        copy.AskCompression = false;
        return copy;
    }

    /// <summary>The groups of files with the preset each of them runs as: the files the question is about run the copy with
    /// the chosen quality; every other file keeps the preset. <paramref name="output"/>, when given, goes onto every group's
    /// preset — then the others run a copy, so the preset itself is left alone.</summary>
    public static IReadOnlyList<(IReadOnlyList<string> Files, Preset Preset)> Runs(Preset preset, CompressionChoice choice, IReadOnlyList<string> files, OutputRule? output = null)
    {
        // Files whose kind is null, such as a PDF turned into images, keep the preset. A group is
        // added only when it has files, so the list holds zero, one or two runs.
        var chosen = files.Where(f => KindOf(preset, f) is not null).ToList();
        var others = files.Where(f => KindOf(preset, f) is null).ToList();
        var runs = new List<(IReadOnlyList<string>, Preset)>();
        if (chosen.Count > 0)
        {
            runs.Add((chosen, Apply(preset, choice)));
        }
        if (others.Count > 0)
        {
            // A copy only where the output is set on it below
            runs.Add((others, output is null ? preset : preset.Clone()));
        }
        if (output is not null)
        {
            foreach (var (_, groups) in runs)
            {
                // The first run's preset is already a copy made by Apply, and the second was
                // cloned above whenever an output rule is given.
                groups.Output = output.Clone();
            }
        }
        return runs;
    }

    /// <summary>The size an audio or video compresses to: its running length times the bit rate, plus the container.</summary>
    public static long MediaBytes(double seconds, double kbps) => !(seconds > 0) || !(kbps > 0)
        ? 0
        : (long)Math.Round(seconds * kbps * 1000 / 8 * ContainerOverhead);

    /// <summary>The share a rough estimate counts above the stream's own bytes, for the container around it.</summary>
    public const double ContainerOverhead = 1.02;

    /// <summary>What a result is estimated to take: no more than the limit, where one is set; with "only if smaller" on,
    /// never more than the source either.</summary>
    public static long Result(long sourceBytes, long encodedBytes, long limitBytes, bool onlyIfSmaller)
    {
        // A limit of 0 or less means no limit. With a 5,000,000-byte source, 6,000,000 bytes
        // encoded and a 4,000,000-byte limit, the result is 4,000,000. With no limit and "only if
        // smaller" on, it is 5,000,000.
        var limited = limitBytes > 0 ? Math.Min(encodedBytes, limitBytes) : encodedBytes;
        // A source size of 0 or less skips the cap by the source. PercentSmaller then turns
        // 2,000,000 and 500,000 into 75.
        return onlyIfSmaller && sourceBytes > 0 ? Math.Min(limited, sourceBytes) : limited;
    }

    /// <summary>How much smaller an estimated result is than the source, in percent.</summary>
    public static int PercentSmaller(long source, long estimated) =>
        source <= 0 || estimated >= source ? 0 : (int)Math.Round((source - estimated) * 100.0 / source);

    /// <summary>A result's size, rough ("2.4 MB"), in the invariant culture's format.</summary>
    public static string SizeText(long bytes)
    {
        // 1,234,000,000 shows "1.2 GB", 150,000,000 shows "150 MB" and 2,400,000 shows "2.4 MB".
        // Anything smaller shows whole kilobytes, never below 1, so 400 bytes shows "1 KB".
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        return bytes >= 1_000_000_000 ? string.Create(culture, $"{bytes / 1_000_000_000.0:0.0} GB")
            : bytes >= 100_000_000 ? string.Create(culture, $"{bytes / 1_000_000.0:0} MB")
            : bytes >= 1_000_000 ? string.Create(culture, $"{bytes / 1_000_000.0:0.0} MB")
            : string.Create(culture, $"{Math.Max(1, Math.Round(bytes / 1000.0)):0} KB");
    }
}
