/*
 * Converts sound and video with the FFmpeg and ffprobe programs that Locate finds. A conversion
 * probes its source, builds its passes in ArgumentsAsync and runs them in order through
 * RunPassAsync into a temporary file. That file is moved onto the allocated output only once
 * FFmpeg has written it. Live Photo, Motion Photo and frame-sequence steps branch off to their own
 * writers first. The encoder and filter lists are cached for the whole process, keyed by program
 * path, so all instances share one query per FFmpeg program.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;
using Pelritor.Core.Presets;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Magick;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Pelritor.Engines.Media;

/// <summary>
/// Sound and video through FFmpeg: from one container and codec to another, cut and edited clips,
/// ringtones, frames saved as pictures, Live and Motion Photos made and taken apart, and files
/// joined into one.
/// </summary>
public sealed partial class FfmpegConverter : IConverter, IMediaJoiner
{
    private const int MediaCost = 2;

    /// <summary>
    /// These caches hold the task itself rather than its result, so concurrent callers for the same
    /// program wait on one query.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<IReadOnlySet<string>>> Encoders = new();
    private static readonly ConcurrentDictionary<string, Task<IReadOnlySet<string>>> Filters = new();

    private readonly ILogger _logger;

    public FfmpegConverter(ILogger<FfmpegConverter>? logger = null) =>
        _logger = logger ?? NullLogger<FfmpegConverter>.Instance;

    public string Id => "ffmpeg";
    public string DisplayName => "FFmpeg";
    public int MaxParallelism => 2;

    public IReadOnlyList<ConversionEdge> Edges { get; } = BuildEdges();

    private static List<ConversionEdge> BuildEdges()
    {
        // A target counts only when the format registry knows it and can write it.
        bool Known(string id) => FormatRegistry.FindById(id) is { Writable: true };
        var audio = FormatRegistry.Known.Where(f => f.Category == FormatCategory.Audio).Select(f => f.Id).ToList();
        var video = FormatRegistry.Known.Where(f => f.Category == FormatCategory.Video).Select(f => f.Id).ToList();
        var audioTargets = MediaEncoding.AudioTargets.Keys.Where(Known).ToList();
        var videoTargets = MediaEncoding.VideoTargets.Keys.Where(Known).ToList();

        List<ConversionEdge> edges = [];
        // Sound from sound and from video; video from video, and an animated GIF into a video.
        edges.AddRange(audio.Concat(video).SelectMany(from => audioTargets.Select(to => new ConversionEdge(from, to, MediaCost))));
        edges.AddRange(video.SelectMany(from => videoTargets.Select(to => new ConversionEdge(from, to, MediaCost))));
        // A GIF source gets edges to every writable video target except GIF itself.
        if (Known("gif"))
            edges.AddRange(videoTargets.Where(to => to != "gif").Select(to => new ConversionEdge("gif", to, MediaCost)));
        // Frames as pictures, and a Live or Motion Photo made of a clip.
        edges.AddRange(video.SelectMany(from => MediaOptions.FrameTargets.Select(to => new ConversionEdge(from, to, MediaCost) { FrameSequence = true })));
        // The FrameSequence, LivePhoto and MotionPhoto flags on these edges send ConvertAsync down
        // its matching branch.
        edges.AddRange(video.SelectMany(from => new[] { "jpg", "heic" }.Select(to => new ConversionEdge(from, to, MediaCost) { LivePhoto = true })));
        // The clip inside a Motion Photo or a Live Photo package.
        edges.AddRange(MediaOptions.MotionPhotoSources.SelectMany(from => MediaOptions.MotionPhotoTargets.Select(to => new ConversionEdge(from, to, MediaCost) { MotionPhoto = true })));
        return edges;
    }

    public EngineStatus GetStatus() =>
        Locate() is { } tools && File.Exists(tools.Ffmpeg) && File.Exists(tools.Ffprobe)
            ? EngineStatus.Available(tools.Ffmpeg, null)
            : EngineStatus.Unavailable("engine.reason.not_installed");

    /// <summary>FFmpeg and ffprobe: the user's own copy, the one Pelritor downloaded, or the system's.</summary>
    public static (string Ffmpeg, string Ffprobe)? Locate()
    {
        var ffmpeg = EngineEnvironment.OwnProgram("ffmpeg", "ffmpeg.exe")
                     ?? EngineEnvironment.BundledProgram("ffmpeg", "ffmpeg.exe")
                     ?? EngineEnvironment.SystemProgram("ffmpeg", "ffmpeg.exe");
        if (ffmpeg is null)
            return null;
        // ffprobe is looked for beside the chosen FFmpeg first, then on the system. Without
        // ffprobe the whole result is null, even when FFmpeg was found.
        var ffprobe = Path.Combine(Path.GetDirectoryName(ffmpeg) ?? "", EngineEnvironment.ProgramName("ffprobe.exe"));
        if (!File.Exists(ffprobe))
            ffprobe = EngineEnvironment.SystemProgram("ffprobe", "ffprobe.exe");
        return ffprobe is null ? null : (ffmpeg, ffprobe);
    }

    /// <summary>The encoders this FFmpeg build has, asked once per program.</summary>
    internal static Task<IReadOnlySet<string>> EncodersOfAsync(string ffmpeg) =>
        Encoders.GetOrAdd(ffmpeg, path => ListAsync(path, "-encoders"));

    /// <summary>The filters this FFmpeg build has, asked once per program.</summary>
    internal static Task<IReadOnlySet<string>> FiltersOfAsync(string ffmpeg) =>
        Filters.GetOrAdd(ffmpeg, path => ListAsync(path, "-filters"));

    // Both lists put a column of flags before each name.
    private static async Task<IReadOnlySet<string>> ListAsync(string ffmpeg, string list)
    {
        var result = await ProcessRunner.RunAsync(ffmpeg, ["-hide_banner", list], TimeSpan.FromSeconds(30)).ConfigureAwait(false);
        // Each line is split into words. A line with at least two words, whose first word has no
        // '=' and is more than dots, gives its second word as a name; so " V....D libx264 …"
        // yields libx264. Names are compared ordinally.
        return result.StandardOutput.Split('\n')
            .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(words => words.Length >= 2 && !words[0].Contains('=') && words[0].Trim('.').Length > 0)
            .Select(words => words[1])
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Runs one pass and reports its share of the job: from <paramref name="start"/> up by the
    /// pass's weight, as the output time nears <paramref name="duration"/>.
    /// </summary>
    internal static async Task RunPassAsync(string ffmpeg, FfmpegPass pass, TimeSpan? duration,
        IProgress<double>? progress, double start, CancellationToken cancellationToken)
    {
        var seconds = duration?.TotalSeconds ?? 0;
        // Output seconds become start + weight × the finished fraction, clamped to 0-1. For
        // example, a pass starting at 0.4 with weight 0.6 reports 0.7 at 30 of 60 seconds. Without
        // a progress sink or a positive duration, only the report at the end is made.
        Action<double>? report = progress is null || seconds <= 0 ? null
            : done => progress.Report(start + pass.Weight * Math.Clamp(done / seconds, 0, 1));
        var result = await FfmpegRunner.RunAsync(ffmpeg, pass.Arguments, report, cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
        {
            // A non-zero exit throws with the last lines of FFmpeg's error output, or with a plain
            // message when that output is empty.
            var reason = FfmpegRunner.Summarize(result.StandardError);
            throw new InvalidOperationException(
                $"FFmpeg failed (exit code {result.ExitCode}){(reason.Length > 0 ? ": " + reason : ".")}");
        }
        progress?.Report(start + pass.Weight);
    }

    public async Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        var (ffmpeg, ffprobe) = Locate() ?? throw new InvalidOperationException("FFmpeg was not found.");
        Directory.CreateDirectory(step.WorkDirectory);
        // Live Photo steps are handed whole to LivePhotoWriter, with this FFmpeg's encoder list
        // and a filter lookup.
        if (step.LivePhoto)
        {
            var filters = await FiltersOfAsync(ffmpeg);
            return await LivePhotoWriter.ConvertAsync(ffmpeg, ffprobe, step, await EncodersOfAsync(ffmpeg),
                filters.Contains, progress, cancellationToken);
        }

        var source = step.InputPath;
        var from = step.From;
        // After extraction, the extracted clip becomes the source and is treated as MP4 for input
        // handling and probing.
        if (step.MotionPhoto)
        {
            // The clip comes out of the picture as it is, and is then written to the target.
            (source, _) = await LivePhotoSource.ExtractAsync(step.InputPath, step.From, step.WorkDirectory, _logger, cancellationToken);
            from = "mp4";
        }
        var input = MediaInput.For(source, from, step.WorkDirectory, step.Notice);
        var info = await MediaInfo.ProbeAsync(ffprobe, input, cancellationToken);
        // Frame sequences go to FrameSequenceWriter with the probed source, before any output is
        // allocated here.
        if (step.FrameSequence)
            return await FrameSequenceWriter.ConvertAsync(ffmpeg, step, input, info, progress, cancellationToken);

        // Allocate may return null, and then nothing is written and no outputs are returned.
        var output = step.Output.Allocate(step.To);
        if (output is null)
            return [];
        // The temporary file carries the target's primary extension. It replaces the output only
        // after every pass succeeds, and the finally block deletes it otherwise.
        var temp = Path.Combine(step.WorkDirectory, $"ffmpeg-{Guid.NewGuid():N}.{FormatRegistry.Get(step.To).PrimaryExtension}");
        try
        {
            var (passes, length) = await ArgumentsAsync(ffmpeg, ffprobe, step, input, info, temp, cancellationToken);
            var done = 0.0;
            // Each pass starts its progress where the previous one ended, so a two-pass encode
            // reports 0 to 0.4 and then 0.4 to 1.
            foreach (var pass in passes)
            {
                await RunPassAsync(ffmpeg, pass, length, progress, done, cancellationToken);
                done += pass.Weight;
            }
            if (!File.Exists(temp))
                throw new InvalidOperationException("FFmpeg did not write any output.");
            File.Move(temp, output, overwrite: true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
        progress?.Report(1);
        return [output];
    }

    /// <summary>The passes of a single conversion, and how long its output runs.</summary>
    private async Task<(List<FfmpegPass> Passes, TimeSpan? Length)> ArgumentsAsync(string ffmpeg, string ffprobe,
        ConversionStep step, string input, MediaInfo info, string output, CancellationToken cancellationToken)
    {
        var options = step.Preset.Media;
        var to = step.To;
        // Video targets are looked up first, and a target that is in neither table throws.
        var videoTarget = MediaEncoding.VideoTargets.TryGetValue(to, out var videoSpec);
        var spec = videoTarget ? videoSpec! : MediaEncoding.AudioTargets.GetValueOrDefault(to)
            ?? throw new InvalidOperationException($"FFmpeg does not write '{to}'.");
        // An audio target ignores the picture, while a video target without a video stream throws.
        var video = videoTarget ? info.Video : null;
        if (videoTarget && video is null)
            throw new InvalidOperationException("The file has no video stream.");
        // Sound is dropped when the preset removes it or when the target has no audio codec, as
        // with the h264, h265 and gif targets.
        var audio = options.RemoveAudio || spec.AudioCodec is null ? null : info.Audio;
        if (video is null && audio is null)
            throw new InvalidOperationException("The file has no sound to write.");

        // What part of the source plays: a ringtone's window, a plain cut, or an edit.
        ClipEdit? edit = null;
        double? cutStart = null, cutLength = null;
        var sourceSeconds = info.Duration?.TotalSeconds;
        // An m4r gets the preset's ringtone window and ignores any clip edit.
        if (to == "m4r")
        {
            (cutStart, cutLength) = options.RingtoneWindow(sourceSeconds);
        }
        else if (options.Clip is { } requested)
        {
            // The edit is clamped to the source's duration. A plain cut becomes an -ss/-t range
            // instead of a filter graph, which keeps copying possible.
            edit = requested.Clamped(sourceSeconds);
            if (edit.IsPlainCut)
            {
                (cutStart, cutLength) = (edit.Start, edit.End - edit.Start);
                edit = null;
            }
        }
        // This expected length scales the progress reports and the size-limit bitrate.
        var length = edit is not null ? TimeSpan.FromSeconds(edit.Length)
            : cutLength is { } cut ? TimeSpan.FromSeconds(cut) : info.Duration;

        // The picture: copied where it can be, else the preset's encoder, on the graphics card when asked.
        // A fast cut copies what the target takes, from the keyframe before the start; an exact one is encoded.
        var copying = options;
        // For a plain cut, a cloned set of options decides whether to copy. A fast cut asks for
        // Source quality, which CanCopyVideo requires. An exact cut uses Balanced and turns off
        // audio copying, so both streams are encoded, and the encode still uses the preset's own
        // quality.
        if (options.Clip is not null && edit is null)
        {
            copying = options.Clone();
            copying.Quality = options.ExactCut ? MediaQuality.Balanced : MediaQuality.Source;
            copying.CopyAudioWhenPossible &= !options.ExactCut;
        }
        // An edit always sends both streams through the encoder, because they come out of its
        // filter graph.
        var copyVideo = video is not null && edit is null && MediaEncoding.CanCopyVideo(to, video, copying);
        var copyAudio = audio is not null && edit is null && MediaEncoding.CanCopyAudio(to, audio, copying);
        HardwareEncoder? hardware = null;
        var encoder = spec.VideoCodec ?? "";
        if (video is not null && !copyVideo)
        {
            var encoders = await EncodersOfAsync(ffmpeg);
            // The preset's HEVC or AV1 encoder replaces the target's default when this FFmpeg has
            // it.
            encoder = MediaEncoding.VideoEncoder(to, encoder, options.VideoCodec, encoders);
            if (options.HardwareEncoding && MediaCodecs.TakesHardwareEncoding(to, options.VideoCodec))
            {
                // The effective codec is reduced to a family name for the hardware probe, and
                // anything other than HEVC or AV1 counts as h264.
                var codec = MediaCodecs.Effective(to, options.VideoCodec) switch
                {
                    VideoCodec.Hevc or VideoCodec.HevcHardware => "hevc",
                    VideoCodec.Av1 => "av1",
                    _ => "h264",
                };
                // When the probe finds nothing, hardware stays null and the software encoder
                // chosen above is used.
                hardware = await HardwareProbe.SelectAsync(ffmpeg, codec, HardwareVideo.TenBit(codec, video), encoders, _logger, cancellationToken);
            }
        }

        List<string> arguments = [.. MediaEncoding.Common];
        if (hardware is not null)
            arguments.AddRange(HardwareVideo.InputArguments(hardware));
        var chain = new List<string>();
        string? videoFilter = null;
        if (video is not null && !copyVideo)
        {
            // The filter always contains null, so later steps can append with commas. For example,
            // a non-square sample aspect gives "scale=trunc(iw*sar/2)*2:ih,setsar=1,null".
            videoFilter = MediaEncoding.SquarePixels(video) + "null";
            if (options.MaxHeight > 0)
                videoFilter += $",scale=-2:'min(ih,{Math.Max(16, options.MaxHeight)})'";
            if (to == "gif")
            {
                // GIF output drops to 15 fps and gets a palette built from its own frames: the
                // stream is split, one copy makes the palette and the other is mapped through it.
                videoFilter += ",fps=15,split[g0][g1];[g0]palettegen[gp];[g1][gp]paletteuse";
            }
            else if (hardware is not null)
            {
                videoFilter += HardwareVideo.FilterSuffix(hardware, HardwareVideo.TenBit(hardware.Codec, video));
            }
        }

        string videoMap, audioMap;
        if (edit is not null)
        {
            // The edit's graph gives [v] and [a]; the picture's own filters follow it.
            var musicTrack = edit.Music is { } music
                ? await MediaInfo.AudioTrackAsync(ffprobe, Path.GetFullPath(music.Path), cancellationToken) : 0;
            // The graph gets the source's audio only when sound is kept, and with withAudio it can
            // still produce sound from the music alone.
            var graph = MediaEncoding.Clip(input, edit, video, info.Audio is not null && audio is not null,
                info.Audio?.Ordinal ?? 0, musicTrack, video is not null, spec.AudioCodec is not null && !options.RemoveAudio);
            arguments.AddRange(graph.Inputs);
            chain.Add(graph.Filter);
            if (video is not null)
                chain.Add("[v]" + videoFilter + "[vo]");
            videoMap = "[vo]";
            audioMap = graph.HasAudio ? "[a]" : "";
            copyAudio = false;
        }
        else
        {
            if (cutStart is { } start)
                arguments.AddRange(["-ss", ClipRange.Ffmpeg(start)]);
            if (cutLength is { } span)
                arguments.AddRange(["-t", ClipRange.Ffmpeg(span)]);
            arguments.AddRange(["-i", input]);
            // 0:V:0 is the first video stream that is not an attached picture.
            if (videoFilter is not null)
                chain.Add("[0:V:0]" + videoFilter + "[vo]");
            videoMap = videoFilter is null ? "0:V:0" : "[vo]";
            audioMap = audio is null ? "" : $"0:a:{audio.Ordinal}";
        }
        if (chain.Count > 0)
            arguments.AddRange(MediaJoining.GraphArguments(string.Join(';', chain), step.WorkDirectory));

        if (video is not null)
        {
            arguments.AddRange(["-map", videoMap]);
            if (copyVideo)
            {
                arguments.AddRange(["-c:v", "copy"]);
                // Copied HEVC in MP4 or QuickTime is tagged hvc1, matching what the libx265
                // arguments do.
                if (video.Codec == "hevc" && to is "mp4" or "m4v" or "mov")
                    arguments.AddRange(["-tag:v", "hvc1"]);
            }
            else if (hardware is not null)
            {
                arguments.AddRange(HardwareVideo.CodecArguments(hardware, to, options.Quality, video, options.MaxHeight));
            }
            else
            {
                arguments.AddRange(MediaEncoding.VideoCodecArguments(to, encoder, options.Quality, video));
            }
        }
        else
        {
            arguments.Add("-vn");
        }

        if (audioMap.Length > 0)
        {
            arguments.AddRange(["-map", audioMap]);
            // Stereo is assumed when no source audio stream is in use, as with music under an
            // edit.
            var channels = audio?.Channels ?? 2;
            arguments.AddRange(copyAudio ? ["-c:a", "copy"]
                : MediaEncoding.AudioCodecArguments(MediaEncoding.AudioEncoder(to, spec.AudioCodec, options), options, channels));
        }
        else
        {
            arguments.Add("-an");
        }

        arguments.AddRange(["-sn", "-dn"]);
        arguments.AddRange(MediaEncoding.MetadataArguments(0, options.RemoveMetadata));
        arguments.AddRange(MediaEncoding.ContainerArguments(to));
        arguments.AddRange(["-max_muxing_queue_size", "4096"]);

        // A size limit turns the quality setting into the bitrate that fills it: two passes where the encoder takes them.
        var limit = SizeLimit.ForVideo(options, new FileInfo(step.InputPath).Length);
        // The size limit is measured against the step's input file. It applies only to a software
        // video encode other than GIF with a known positive length; every other case is one pass
        // at the preset's quality.
        if (video is null || copyVideo || hardware is not null || to == "gif" || limit <= 0 || length is not { TotalSeconds: > 0 } seconds)
            return ([new FfmpegPass([.. arguments, "-f", spec.Muxer, "-progress", "pipe:1", output], 1)], length);
        // The sound's share is zero without sound or with a lossless encoder, and otherwise it is
        // what AudioKbps gives.
        var soundKbps = audioMap.Length == 0 ? 0
            : MediaEncoding.AudioKbps(MediaEncoding.AudioEncoder(to, spec.AudioCodec, options), options, audio?.Channels ?? 2) ?? 0;
        // Bytes become kbit/s with 4 % of headroom, less the sound. For example, 10 MB (10,485,760
        // bytes) over 60 s with 192 kbit/s of sound gives 10,485,760 × 8 / 1000 / 60 × 0.96 =
        // 1342, minus 192 = 1150 kbit/s. The result never falls below 50.
        var videoKbps = Math.Max(50, (int)(limit * 8 / 1000d / seconds.TotalSeconds * 0.96) - soundKbps);
        // The first occurrence of each quality control is removed with its value, so the bitrate
        // below governs the encode. For libvpx-vp9, both -crf and "-b:v 0" go.
        foreach (var control in new[] { "-crf", "-b:v" })
        {
            if (arguments.IndexOf(control) is var at and >= 0)
                arguments.RemoveRange(at, 2);
        }
        // The rate is held within a two-second buffer, so a short clip's first frames can't overrun the file.
        arguments.AddRange(["-b:v", videoKbps.ToString(CultureInfo.InvariantCulture) + "k",
            "-maxrate", videoKbps.ToString(CultureInfo.InvariantCulture) + "k",
            "-bufsize", (2 * videoKbps).ToString(CultureInfo.InvariantCulture) + "k"]);
        // Only libx264, libvpx-vp9 and libvpx get two passes, and any other software encoder makes
        // one pass at the fixed bitrate.
        if (encoder is not ("libx264" or "libvpx-vp9" or "libvpx"))
            return ([new FfmpegPass([.. arguments, "-f", spec.Muxer, "-progress", "pipe:1", output], 1)], length);
        var log = Path.Combine(step.WorkDirectory, $"pass-{Guid.NewGuid():N}");
        // Both passes share one log prefix in the work directory. The first only analyses, writes
        // to FFmpeg's null muxer and takes 0.4 of the progress; the second writes the file and
        // takes 0.6.
        return ([
            new FfmpegPass([.. arguments, "-pass", "1", "-passlogfile", log, "-f", "null", "-progress", "pipe:1", "-"], 0.4),
            new FfmpegPass([.. arguments, "-pass", "2", "-passlogfile", log, "-f", spec.Muxer, "-progress", "pipe:1", output], 0.6),
        ], length);
    }
}
