/*
 * The image engine: reads a picture with ImageReader, maps its frames onto the target, applies the
 * preset and writes through ImageEncoder. Layered documents going to another layered format keep
 * their layers, an animated cursor going to a cursor keeps its first cursor as it is, a FITS going
 * to TIFF keeps its samples, and HEIC is encoded by FFmpeg (HeicWriter). It also joins pictures.
 */
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;
using Pelritor.Core.Presets;
using Pelritor.Engines.Heic;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Media;
using ImageMagick;

namespace Pelritor.Engines.Magick;

/// <summary>
/// Each conversion either takes a dedicated route for a handful of source and target pairs or goes
/// through the generic read, edit and write path.
/// </summary>
public sealed class MagickImageConverter : IConverter, IImageTransformer, IImageJoiner
{
    public string Id => "magick";
    public string DisplayName => "ImageMagick";

    /// <summary>
    /// Half the processors, but at least one: 8 cores give 4, and 1 core gives max(1, 0) = 1.
    /// </summary>
    public int MaxParallelism => Math.Max(1, Environment.ProcessorCount / 2);

    /// <summary>
    /// Pairs every readable format with every writable one plus heic, which is not in Writable
    /// because FFmpeg encodes it.
    /// </summary>
    public IReadOnlyList<ConversionEdge> Edges { get; } =
    [
        .. ImageEncoder.Sources.SelectMany(source => ImageEncoder.Writable.Append("heic"),
            (source, target) => ImageEncoder.Edge(source, target)),
    ];

    /// <summary>
    /// Only the target decides; the source format is not consulted.
    /// </summary>
    public bool Transforms(string from, string to) => ImageEncoder.Writable.Contains(to) || to == "heic";

    public EngineStatus GetStatus() => EngineStatus.Available(
        "Pictures: PNG, JPEG, WebP, GIF, AVIF, HEIC, TIFF, ICO and more",
        EngineVersions.Library("Magick.NET", typeof(MagickImage)) + " · ImageMagick " + MagickNET.ImageMagickVersion.Split(' ')[0]);

    public Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress,
        CancellationToken cancellationToken) => Task.Run(async () =>
    {
        var options = step.Preset.Image;
        var layered = PaintNet.KeepsLayers(options);
        // These pairs are handled before the generic read; each case except ani to cur returns
        // directly.
        switch (step.From, step.To)
        {
            case ("ani", "cur") when Ani.KeptAsItIs(options):
                // If no cursor comes back, the break falls through to the generic path below.
                if (Ani.SaveFirstCursor(step, progress) is { } cursor)
                {
                    return cursor;
                }

                break;
            case ("exe", "ico") when ProgramIcon.KeptAsItIs(options):
                return ProgramIcon.Save(step, progress);
            case ("pdn", "psd") when layered:
                return PaintNet.SaveLayered(step, progress, cancellationToken);
            case ("pdn", "xcf") when layered:
                return XcfWriter.SaveFromPdn(step, progress!, cancellationToken);
            case ("psd", "xcf") when layered:
                return XcfWriter.SaveFromPsd(step, progress!, cancellationToken);
            case ("psd", "pdn") when layered:
                return PaintNetWriter.SaveLayered(step, progress, cancellationToken);
            case ("xcf", "psd") when layered:
                return Xcf.SaveLayeredPsd(step, progress, cancellationToken);
            case ("xcf", "pdn") when layered:
                return Xcf.SaveLayeredPdn(step, progress, cancellationToken);
            case ("fits", "tiff"):
                return FitsRendering.WriteTiff(step, progress, cancellationToken);
            case (_, "heic"):
                // Without FFmpeg, a HEIC target is refused rather than attempted.
                var tools = FfmpegConverter.Locate() ?? throw new ConversionRefusedException("error.heic_needs_ffmpeg");
                return await HeicWriter.ConvertAsync(tools.Ffmpeg, step, progress!, cancellationToken);
        }

        // The stated format is refined first, so an animated PNG reads as apng and an AVIF
        // sequence as its own format.
        var from = ReadFormat(step.From, step.InputPath);
        using var images = ImageReader.Read(step.InputPath, from, step.Preset, cancellationToken);
        progress?.Report(0.4);
        // Only cursor sources carry a hotspot; it is passed on so a cur target can keep it.
        var hotspot = from switch
        {
            "cur" => CursorFile.Hotspot(step.InputPath),
            "ani" => Ani.Hotspot(step.InputPath),
            _ => null,
        };
        return await WriteAsync(images, from, step, progress, cancellationToken, hotspot);
    }, cancellationToken);

    /// <summary>
    /// Writes read pictures as the step's target with the step's preset: the frames the target takes, the
    /// animation sped up or slowed down, the edits, and a cursor's hotspot carried over.
    /// </summary>
    public static async Task<IReadOnlyList<string>> WriteAsync(MagickImageCollection images, string from, ConversionStep step,
        IProgress<double>? progress, CancellationToken cancellationToken, (int X, int Y, uint Width, uint Height)? hotspot)
    {
        var options = step.Preset.Image;
        // An empty collection is an error rather than an empty result.
        if (images.Count == 0)
        {
            throw new InvalidOperationException("The picture has no image in it.");
        }

        // An animated AVIF is encoded by FFmpeg, where there is one that can.
        var sequence = step.To == "avif" && images.Count > 1 && ImageEncoder.KeepsAnimation(from, "gif")
            ? await AvifSequenceWriter.FindAsync(FfmpegConverter.Locate)
            : null;
        // A single image is never treated as an animation, even between animated formats.
        var animated = (sequence is not null || ImageEncoder.KeepsAnimation(from, step.To)) && images.Count > 1;
        // With the FFmpeg AVIF writer, frames are chosen as for a gif target so every animation
        // frame is kept.
        IReadOnlyList<IMagickImage<byte>> frames = sequence is not null
            ? ImageEncoder.SelectFrames(images, from, "gif")
            : ImageEncoder.SelectFrames(images, from, step.To);
        // The speed is changed only for an animation, before the edits are applied.
        if (animated && options.ChangesSpeed)
        {
            frames = AnimationTiming.ChangeSpeed(frames, options.PlaybackSpeed, step.To);
        }

        for (var i = 0; i < frames.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ImageEncoder.ApplyOptions(frames[i], options, step.To);
            // Editing moves progress from 0.4 to 0.8; with 4 frames it reports 0.5, 0.6, 0.7 and
            // 0.8.
            progress?.Report(0.4 + (0.4 * (i + 1) / frames.Count));
        }

        if (sequence is not null)
        {
            var output = step.Output.Allocate("avif");
            // A null path from the allocator means nothing is written, and an empty list is
            // returned.
            if (output is null)
            {
                return [];
            }

            await AvifSequenceWriter.WriteAsync(sequence, frames, output, options.Quality, step.WorkDirectory, progress,
                0.8, cancellationToken);
            return [output];
        }

        // The animated flag tells the encoder to write every frame into one file.
        var written = ImageEncoder.Write(frames, step.To, step.Output, options, step.InputPath, animated);
        if (step.To == "cur")
        {
            foreach (var path in written)
            {
                // The cursor header is rewritten in each written file, carrying the source hotspot
                // only when the preset lets it follow; otherwise null is passed.
                CursorFile.Write(path, CursorFile.HotspotFollows(options) ? hotspot : null, options);
            }
        }

        progress?.Report(1);
        return written;
    }

    public bool CanRead(string format) => ImageEncoder.Sources.Contains(format);

    public bool CanWrite(string format) => ImageEncoder.Writable.Contains(format);

    /// <summary>
    /// Each input's format is detected from the file, or from its display name's extension, and
    /// then refined by ReadFormat before joining.
    /// </summary>
    public Task JoinAsync(IReadOnlyList<(string DisplayName, string Path)> inputs, string outputPath, string format,
        ImageOptions options, IProgress<double>? progress, CancellationToken cancellationToken)
        => Task.Run(() => ImageJoiner.Join(
            [.. inputs.Select(input => (input.Path, ReadFormat(FormatOf(input.DisplayName, input.Path), input.Path)))],
            outputPath, format, options, progress, cancellationToken), cancellationToken);

    /// <summary>The format to read a file as: an animated PNG as APNG, an AVIF sequence as one.</summary>
    internal static string ReadFormat(string format, string path) =>
        format == "png" && Apng.IsAnimated(path) ? "apng" : AvifSequence.SourceFormat(format, path);

    /// <summary>
    /// Content detection wins; the display name is used only when the file is not recognised,
    /// because the path may lack a meaningful extension.
    /// </summary>
    private static string FormatOf(string displayName, string path) =>
        FormatRegistry.Detect(path)?.Id ?? Path.GetExtension(displayName).TrimStart('.').ToLowerInvariant();
}
