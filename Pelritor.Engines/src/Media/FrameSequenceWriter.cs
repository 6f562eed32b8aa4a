/*
 * Extracts video frames as numbered still images by running FFmpeg once, after refusing jobs whose
 * estimated frame count exceeds 100,000 or whose estimated size exceeds the drive's free space.
 * Frames go into a hidden, randomly suffixed work folder beside the allocated output. They move
 * into the output only if FFmpeg wrote at least one file, and the work folder is deleted either
 * way.
 */
namespace Pelritor.Engines.Media;

using System.Globalization;

using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;
using Pelritor.Engines.Archives;
using Pelritor.Engines.Infrastructure;

/// <summary>
/// Writes a video out as a frame sequence, staged in a hidden sibling of the output folder.
/// </summary>
internal static class FrameSequenceWriter
{
    public const string FolderSuffix = "_frames";

    public static async Task<IReadOnlyList<string>> ConvertAsync(string ffmpeg, ConversionStep step, string input,
        MediaInfo info, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        VideoStreamInfo video = info.Video ?? throw new InvalidOperationException("The file has no video stream.");

        string extension = FormatRegistry.Get(step.To).PrimaryExtension;

        // Clamped to at least 1, so zero or negative preset values keep every frame and the
        // estimate never divides by zero.
        int interval = Math.Max(1, step.Preset.Media.FrameInterval);

        long? estimated = EstimatedFrames(info, interval);

        // A null estimate compares false, so an unknown duration or frame rate never refuses here.
        if (estimated > 100_000)
        {
            throw new ConversionRefusedException("error.too_many_frames",
                string.Create(CultureInfo.InvariantCulture, $"{estimated:N0} > {100_000:N0}"));
        }

        string? folder = step.Output.Allocate("", FolderSuffix);

        // Allocate returning null ends the step with no outputs and nothing written.
        if (folder is null)
        {
            return [];
        }

        // This check runs only when the frame count, free space and size estimate are all known.
        if (estimated is { } needed && FreeSpace(folder) is { } free &&
            EstimatedBytes(video, extension, needed) is { } bytes && bytes > free)
        {
            throw new ConversionRefusedException("error.not_enough_space",
                $"{Gigabytes(bytes)} > {Gigabytes(free)}");
        }

        // For an output folder /x/clip_frames, frames are staged in
        // /x/.clip_frames.pelritor-1a2b3c4d.
        string work = Path.Combine(Path.GetDirectoryName(folder)!,
            "." + Path.GetFileName(folder) + ".pelritor-" + Guid.NewGuid().ToString("N")[..8]);

        DirectoryInfo directory = Directory.CreateDirectory(work);

        directory.Attributes |= FileAttributes.Hidden;

        try
        {
            string frames = Directory.CreateDirectory(Path.Combine(work, "frames")).FullName;

            // Percent signs in the folder path are doubled so FFmpeg reads them literally, and
            // %06d yields names like frame_000123.
            string pattern = Path.Combine(frames.Replace("%", "%%", StringComparison.Ordinal), $"frame_%06d.{extension}")!;

            var arguments = MediaEncoding.FrameSequence(input, pattern, extension, video, step.Preset.Image.Quality, interval);

            await FfmpegConverter.RunPassAsync(ffmpeg, new FfmpegPass(arguments, Weight: 1),
                info.Duration, progress, 0, cancellationToken);

            // A run that exits normally but writes no files still fails the step.
            if (!Directory.EnumerateFiles(frames).Any())
            {
                throw new InvalidOperationException("FFmpeg did not write any frames.");
            }

            ArchiveFiles.MoveFolder(frames, folder);

            progress?.Report(1);

            return [folder];
        }
        finally
        {
            // Runs on success too, since the frames have already been moved out by then.
            ArchiveFiles.TryDeleteFolder(work);
        }
    }

    /// <summary>Frame count, if the duration and frame rate are known and plausible.</summary>
    internal static long? EstimatedFrames(MediaInfo info, int interval)
        => info.Duration is { TotalSeconds: > 0 } duration && info.Video is { FrameRate: > 0 } video
            ? (long)Math.Ceiling(duration.TotalSeconds * video.FrameRate / Math.Max(1, interval))
            : null;

    /// <summary>
    /// Bytes the frames are going to occupy, roughly.
    /// </summary>
    internal static long EstimatedBytes(VideoStreamInfo video, string extension, long frames)
    {
        // Width is scaled by the sample aspect ratio, and both dimensions floor at 1.
        double pixels = Math.Max(1.0, video.Width * video.SampleAspect) * Math.Max(1, video.Height);

        // For 1920x1080 at 8 bits, PNG estimates 2,073,600 × 1.5 = 3,110,400 bytes per frame, and
        // other formats estimate 518,400.
        double bytes = extension == "png"
            ? pixels * 1.5 * (video.IsHighBitDepth ? 2 : 1)
            : pixels * 0.25;

        // Clamped before the cast so a huge product cannot overflow the conversion to long.
        return (long)Math.Min(bytes * frames, long.MaxValue);
    }

    private static long? FreeSpace(string path)
    {
        try
        {
            string? root = Path.GetPathRoot(Path.GetFullPath(path));

            // Null means unknown, which skips the space check in ConvertAsync.
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Decimal gigabytes, so 3,110,400,000 bytes shows as 3.1 GB.
    /// </summary>
    private static string Gigabytes(long bytes) => string.Create(CultureInfo.InvariantCulture, $"{bytes / 1e9:0.0} GB");
}
