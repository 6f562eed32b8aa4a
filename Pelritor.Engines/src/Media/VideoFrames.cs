namespace Pelritor.Engines.Media;

/// <summary>
/// What's in a video, and single frames of it: a clip's length, picture size and frame rate,
/// a frame rendered to a JPEG, and the times thumbnails are taken at.
/// </summary>
public static class VideoFrames
{
    private static readonly TimeSpan FrameStall = TimeSpan.FromSeconds(30);

    /// <summary>Whether FFmpeg and ffprobe are there.</summary>
    public static bool IsAvailable =>
        FfmpegConverter.Locate() is (var ffmpeg, var ffprobe) && File.Exists(ffmpeg) && File.Exists(ffprobe);

    /// <summary>What's in a clip: its length, and the resolution and frame rate its one picture has.</summary>
    public static async Task<VideoSummary> ProbeAsync(string path, CancellationToken cancellationToken)
    {
        if (FfmpegConverter.Locate() is not (var ffmpeg, var ffprobe))
            throw new InvalidOperationException("FFmpeg was not found.");

        var info = await MediaInfo.ProbeAsync(ffprobe, MediaInput.For(path), cancellationToken);
        if (info.Video is not { } video)
        {
            if (info.Audio is null)
                throw new InvalidOperationException("The file has no video or sound stream.");

            return new VideoSummary(info.Duration?.TotalSeconds ?? 0, 0, 0, 0);
        }

        // A rotated picture is shown on its side, so its height is the stored width.
        int displayHeight = video.IsRotated ? video.Width : video.Height;
        return new VideoSummary(
            info.Duration?.TotalSeconds ?? 0,
            (int)Math.Round(displayHeight * video.DisplayAspect),
            displayHeight,
            video.FrameRate);
    }

    /// <summary>Renders the frame at a time to a JPEG and says whether the encoder gave one.</summary>
    public static async Task<bool> WriteFrameAsync(
        string path, double seconds, string output, int maxHeight,
        CancellationToken cancellationToken)
    {
        if (FfmpegConverter.Locate() is not (var ffmpeg, _))
            throw new InvalidOperationException("FFmpeg was not found.");

        var arguments = MediaEncoding.FrameAt(MediaInput.For(path), Math.Max(0, seconds), output, maxHeight);
        var run = await FfmpegRunner.RunAsync(ffmpeg, arguments, null, cancellationToken, FrameStall);
        // A run that wrote no image, or an empty one, gave no frame.
        return run.ExitCode == 0 && File.Exists(output) && new FileInfo(output).Length > 0;
    }

    /// <summary>The middle of the index-th of count equal parts of the clip.</summary>
    public static double ThumbnailTime(int index, int count, double duration) =>
        count <= 0 || duration <= 0 ? 0 : duration * (index + 0.5) / count;
}

/// <summary>What's in a container: its length and the one picture it carries.</summary>
public sealed record VideoSummary(double Duration, int Width, int Height, double FrameRate)
{
    public bool HasPicture => Width > 0 && Height > 0;

    /// <summary>How long one frame lasts; a thirtieth of a second when the rate is missing or implausible.</summary>
    public double FrameLength => FrameRate is > 1 and < 1000 ? 1.0 / FrameRate : 1.0 / 30;

    /// <summary>The time of the last frame that can be shown.</summary>
    public double LastFrameTime => Math.Max(0, Duration - FrameLength);
}
