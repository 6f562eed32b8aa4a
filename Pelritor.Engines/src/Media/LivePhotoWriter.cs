using ImageMagick;
using System.Globalization;
using System.IO;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Engines.Heic;

namespace Pelritor.Engines.Media;

/// <summary>
/// Writes a Live Photo from a video: a short 30 fps clip and a still rendered from one of its
/// frames. Apple's pair keeps the clip as a <c>.mov</c> beside the picture, both tagged with one
/// shared id (the picture's maker note and the movie's still-image time). The motion photo
/// appends an MP4 clip to the JPEG.<br/>
/// The outputs are staged in the work directory and then published together.
/// </summary>
internal static class LivePhotoWriter
{
    public const int Fps = 30;

    /// <summary>
    /// The clip's short side in pixels.
    /// </summary>
    public const int ShortSide = 1440;

    /// <summary>
    /// zscale's tone map for an HDR picture. It is prefixed to the filter chain of both the clip
    /// and the cover frame, so the clip and the still come from the same tone-mapped frames.
    /// </summary>
    internal const string ToneMap = "zscale=t=linear:npl=100,format=gbrpf32le,zscale=p=bt709,tonemap=tonemap=hable:desat=0,zscale=t=bt709:m=bt709:r=tv,format=yuv420p,";

    /// <summary>
    /// Runs the whole Live Photo. It probes the source, encodes the clip and renders the cover
    /// frame. It then writes either Apple's pair (<c>.jpg</c> or <c>.heic</c> plus <c>.mov</c>) or
    /// a motion photo (one <c>.MP.jpg</c> with the MP4 clip appended). An HDR source is refused
    /// when the build has no zscale filter to tone-map it.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ConvertAsync(string ffmpeg, string ffprobe, ConversionStep step, IReadOnlySet<string> encoders, Func<string, bool> hasFilter,
        IProgress<double>? progress, CancellationToken ct)
    {
        MediaOptions options = step.Preset.Media;
        bool apple = options.LivePhoto == LivePhotoKind.Apple;
        string input = MediaInput.For(step.InputPath, step.From, step.WorkDirectory, step.Notice);
        MediaInfo info = await MediaInfo.ProbeAsync(ffprobe, input, ct);
        VideoStreamInfo video = info.Video ?? throw new InvalidOperationException("The file has no video stream.");
        LivePhotoClip clip = Clip(options, info.Duration?.TotalSeconds);
        if (video.IsHdr && !hasFilter("zscale"))
            throw new ConversionRefusedException("error.live_photo_hdr");
        string toneMap = video.IsHdr ? ToneMap : "";
        progress?.Report(0.02);
        // Apple's pair takes HEIF or JPEG; the motion photo is always a JPEG named with the .MP suffix.
        string photoExtension = step.To == "heic" ? "heic" : "jpg";
        string[]? targets;
        if (!apple)
        {
            string? motionPhoto = step.Output.Allocate("jpg", ".MP");
            targets = motionPhoto is null ? null : [motionPhoto];
        }
        else
        {
            targets = AllocatePair(step.Output, photoExtension, input);
        }
        if (targets is null)
            return [];
        string token = Guid.NewGuid().ToString("N");
        string movie = Path.Combine(step.WorkDirectory, token + (apple ? ".mov" : ".mp4"));
        string png = Path.Combine(step.WorkDirectory, token + ".png");
        string photo = Path.Combine(step.WorkDirectory, token + "." + photoExtension);
        // The preset's video codec wins when the encoder exists; otherwise H.264 is used.
        string encoder = MediaEncoding.VideoEncoder("mov", "libx264", options.VideoCodec, encoders);
        AudioStreamInfo? audio = options.RemoveAudio ? null : info.Audio;
        await FfmpegConverter.RunPassAsync(ffmpeg, new(ClipArguments(input, movie, apple ? "mov" : "mp4", clip, video, audio, options, encoder, toneMap), 0.8),
            TimeSpan.FromSeconds(clip.Length), progress, 0, ct);
        uint frames;
        await using (FileStream clipStream = File.OpenRead(movie))
            frames = MovieBoxes.VideoSampleCount(MovieBoxes.ReadMovieHeader(clipStream, 16 * 1024 * 1024).Item2);
        if (frames == 0)
            throw new InvalidOperationException("FFmpeg wrote a clip without frames.");
        // The cover frame never lies past the clip's last frame.
        int cover = Math.Min(clip.CoverFrame, (int)frames - 1);
        await FfmpegConverter.RunPassAsync(ffmpeg, new(CoverArguments(input, png, clip.Start, cover, video, toneMap), 0.1), null, progress, 0.8, ct);
        if (!File.Exists(png))
            throw new InvalidOperationException("FFmpeg did not write the photo's frame.");
        int quality = Math.Clamp(step.Preset.Image.Quality, 1, 100);
        double coverSeconds = cover / (double)Fps;
        if (apple)
        {
            string id = Guid.NewGuid().ToString("D").ToUpperInvariant();
            ExifProfile exif = new();
            exif.SetValue(ExifTag.MakerNote, AppleLivePhoto.MakerNote(id));
            if (photoExtension == "heic")
            {
                (int width, int height) = PictureSize(png);
                byte[] encoded = await HeicWriter.EncodeAsync(ffmpeg, png, width, height, null, exif.ToByteArray(), quality, step.WorkDirectory, ct);
                await File.WriteAllBytesAsync(photo, encoded, ct);
            }
            else
            {
                await File.WriteAllBytesAsync(photo, Jpeg(png, quality, exif), ct);
            }
            // The movie carries the same id and the still's time.
            AppleLivePhoto.TagMovie(movie, id, coverSeconds);
            Commit([(movie, targets[1]), (photo, targets[0])]);
            step.Notice?.Invoke("notice.live_photo_pair");
        }
        else
        {
            // The motion photo's still time is given in microseconds.
            await MotionPhoto.WriteAsync(Jpeg(png, quality, null), movie, photo,
                (long)Math.Round(coverSeconds * 1_000_000d), ct);
            Commit([(photo, targets[0])]);
        }
        progress?.Report(1);
        return targets;
    }

    /// <summary>
    /// The clip window. It starts at <see cref="MediaOptions.LivePhotoStart"/> and runs for
    /// <see cref="MediaOptions.LivePhotoLength"/> seconds. The length is kept between half a second
    /// and five seconds and is capped at the source's remaining length. A start that leaves less
    /// than two frames is refused. The cover frame defaults to the middle of the clip and is never
    /// past its last frame.
    /// </summary>
    internal static LivePhotoClip Clip(MediaOptions options, double? duration)
    {
        double Finite(double value, double fallback) => double.IsFinite(value) ? value : fallback;
        double start = Math.Max(0, Finite(options.LivePhotoStart, 0));
        double length = Math.Clamp(Finite(options.LivePhotoLength, 3), 0.5, 5);
        if (duration is { } durationSeconds && durationSeconds > 0)
        {
            // two 30 fps frames are the floor for a caller's own start
            if (start > 0 && durationSeconds - start < 2d / Fps)
                throw new ConversionRefusedException("error.live_photo_start");
            length = Math.Min(length, durationSeconds - start);
        }
        int frames = Math.Max(0, (int)Math.Ceiling(length * Fps - 1e-6) - 1);
        double cover = Math.Max(0, Finite(options.LivePhotoCover, length / 2));
        return new(start, length, Math.Min((int)Math.Floor(cover * Fps + 1e-6), frames));
    }

    /// <summary>
    /// The clip canvas for a short side's cap. It uses the source's display dimensions, caps the
    /// short axis to that side and keeps both sides even. The source is never enlarged.
    /// </summary>
    internal static (int Width, int Height) ClipSize(VideoStreamInfo video, int maxShortSide)
    {
        static int Even(double value) => Math.Max(2, (int)Math.Round(value / 2) * 2);
        double width = video.Width * (video.SampleAspect > 0 ? video.SampleAspect : 1);
        double height = video.Height;
        if (video.IsRotated)
            (width, height) = (height, width);
        double scale = Math.Min(1, maxShortSide / Math.Max(1, Math.Min(width, height)));
        return (Even(width * scale), Even(height * scale));
    }

    /// <summary>
    /// The clip's FFmpeg arguments. The source is seeked on the input side and its first video
    /// stream is kept, along with the chosen audio stream when there is one. The clip is forced to
    /// <see cref="Fps"/> fps, scaled to <see cref="ClipSize"/>, and tone-mapped by
    /// <see cref="ToneMap"/> for an HDR source. Video is H.264 or HEVC (tagged <c>hvc1</c>) and
    /// audio is AAC. Subtitles, data streams, chapters and brand metadata are dropped.
    /// </summary>
    internal static List<string> ClipArguments(string input, string output, string muxer, LivePhotoClip clip, VideoStreamInfo video,
        AudioStreamInfo? audio, MediaOptions options, string encoder, string toneMap)
    {
        (int clipWidth, int clipHeight) = ClipSize(video, options.MaxHeight > 0 ? Math.Min(options.MaxHeight, ShortSide) : ShortSide);
        List<string> arguments =
        [
            .. MediaEncoding.Common,
            "-ss", Seconds(clip.Start),
            "-i", input,
            "-map", "0:V:0",
            .. audio is null ? [] : (string[])["-map", $"0:a:{audio.Ordinal}"],
            "-t", Seconds(clip.Length),
            "-vf", $"{toneMap}fps={Fps},scale={clipWidth}:{clipHeight},setsar=1,format=yuv420p",
        ];
        string quality = Choose(options.Quality, encoder == "libx265" ? new[] { 22, 26, 30 } : new[] { 18, 23, 28 });
        arguments.AddRange(encoder == "libx265"
            ? (string[])["-c:v", "libx265", "-preset", "medium", "-crf", quality, "-x265-params", "log-level=error", "-tag:v", "hvc1"]
            : (string[])["-c:v", "libx264", "-preset", "medium", "-crf", quality, "-profile:v", "high"]);
        arguments.AddRange(["-pix_fmt", "yuv420p"]);
        // A tone-mapped clip states its BT.709 colour description.
        if (toneMap.Length > 0)
            arguments.AddRange(["-color_primaries", "bt709", "-color_trc", "bt709", "-colorspace", "bt709"]);
        if (audio is null)
        {
            arguments.Add("-an");
        }
        else
        {
            int audioBits = options.AudioBitrateKbps > 0 ? options.AudioBitrateKbps
                : options.Quality == MediaQuality.Small ? 96 : 160;
            arguments.AddRange(["-c:a", "aac", "-b:a", audioBits.ToString(CultureInfo.InvariantCulture) + "k",
                "-ac", audio.Channels == 1 ? "1" : "2", "-ar", audio.SampleRate is 44100 or 48000 ? audio.SampleRate.ToString(CultureInfo.InvariantCulture) : "48000"]);
        }

        arguments.AddRange(["-sn", "-dn", "-map_chapters", "-1", "-map_metadata", "0", "-metadata", "major_brand=", "-metadata", "minor_version=", "-metadata", "compatible_brands=",
            "-max_muxing_queue_size", "4096",
            "-f", muxer, "-progress", "pipe:1", output]);
        return arguments;
    }

    /// <summary>
    /// The cover frame's FFmpeg arguments: one frame from the same input-side seek as the clip,
    /// tone-mapped when the clip is, forced to the clip's fps and selected at the chosen index.
    /// Non-square pixels are scaled to square, and the frame is written as an RGB PNG.
    /// </summary>
    internal static List<string> CoverArguments(string input, string output, double start, int frame, VideoStreamInfo video, string toneMap)
    {
        string geometry = Math.Abs(video.SampleAspect - 1) > 0.01 && video.SampleAspect > 0
            ? "scale=w='trunc(iw*sar/2)*2':h=ih,setsar=1," : "";
        return
        [
            .. MediaEncoding.Common,
            "-ss", Seconds(start),
            "-i", input,
            "-map", "0:V:0",
            // The HDR tone map and fps run before the frame is selected.
            "-vf", $"{toneMap}fps={Fps},select=eq(n\\,{frame.ToString(CultureInfo.InvariantCulture)}),{geometry}format=rgb24",
            "-frames:v", "1", "-fps_mode", "passthrough", "-update", "1",
            "-c:v", "png", "-f", "image2", "-progress", "pipe:1", output,
        ];
    }

    /// <summary>
    /// The names a Live Photo pair writes: the photo from the output allocator and its
    /// <c>.mov</c> on the same base. It returns null to skip when the allocator gives no name.
    /// A name whose movie, where it is published, is the source itself or a directory is passed
    /// over. So is a new photo name whose movie already exists.
    /// </summary>
    internal static string[]? AllocatePair(IOutputAllocator output, string photoExtension, string input)
    {
        for (int index = 1; index <= 100; index++)
        {
            string? photo = output.Allocate(photoExtension, index == 1 ? null : $" ({index})");
            if (photo is null)
                return null;
            string target = output.TargetOf(photo), movie = Path.ChangeExtension(target, "mov");
            if (!SamePath(movie, input) && !Directory.Exists(movie) && (File.Exists(target) || !File.Exists(movie)))
                return [photo, Path.ChangeExtension(photo, "mov")];
        }
        throw new IOException("No free name for the Live Photo's photo and video.");
    }

    /// <summary>
    /// Publishes a multi-output Live Photo. Every staged file is first moved beside its target
    /// under a hidden temporary name. Only then do the moved files replace their targets. Any
    /// temporary file left behind is deleted.
    /// </summary>
    internal static void Commit(IReadOnlyList<(string Source, string Target)> files)
    {
        List<(string Backup, string Target)> backups = [];
        try
        {
            foreach ((string source, string target) in files)
            {
                string backup = Path.Combine(Path.GetDirectoryName(target)!,
                    $".pelritor-{Guid.NewGuid():N}{Path.GetExtension(target)}");
                backups.Add((backup, target));
                File.Move(source, backup);
            }

            foreach ((string backup, string target) in backups)
                File.Move(backup, target, overwrite: true);
        }
        finally
        {
            foreach ((string backup, _) in backups)
                TryDelete(backup);
        }
    }

    private static byte[] Jpeg(string png, int quality, ExifProfile? exif)
    {
        using MagickImage image = new(png);
        image.Quality = (uint)quality;
        if (exif is not null)
            image.SetProfile(exif);
        return image.ToByteArray(MagickFormat.Jpeg);
    }

    /// <summary>The picture's size, as the HEIC encoder reads it.</summary>
    private static (int Width, int Height) PictureSize(string png)
    {
        MagickImageInfo info = new(png);
        return ((int)info.Width, (int)info.Height);
    }

    private static string Choose(MediaQuality quality, int[] values) => values[
        quality == MediaQuality.High ? 0 : quality == MediaQuality.Small ? 2 : 1].ToString(CultureInfo.InvariantCulture);

    private static string Seconds(double seconds) => seconds.ToString("0.######", CultureInfo.InvariantCulture);

    private static bool SamePath(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }
}
