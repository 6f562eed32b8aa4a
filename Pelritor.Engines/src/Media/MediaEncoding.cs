using System.Globalization;
using Pelritor.Core.Presets;

namespace Pelritor.Engines.Media;

/// <summary>
/// The FFmpeg argument lists of single conversions, frames and the clip editor. Every maker here
/// returns arguments; none of them run FFmpeg.
/// </summary>
internal static class MediaEncoding
{
    /// <summary>What every run starts with: quiet, no questions, overwrite.</summary>
    public static readonly string[] Common = ["-hide_banner", "-nostdin", "-nostats", "-loglevel", "error", "-y"];

    /// <summary>Video containers: the muxer and the encoders a conversion writes by default.</summary>
    public static readonly IReadOnlyDictionary<string, MediaTarget> VideoTargets = new Dictionary<string, MediaTarget>
    {
        ["mp4"] = new("mp4", "libx264", "aac"),
        ["m4v"] = new("mp4", "libx264", "aac"),
        ["mov"] = new("mov", "libx264", "aac"),
        ["mkv"] = new("matroska", "libx264", "aac"),
        ["webm"] = new("webm", "libvpx-vp9", "libopus"),
        ["avi"] = new("avi", "mpeg4", "libmp3lame"),
        ["flv"] = new("flv", "libx264", "aac"),
        ["ts"] = new("mpegts", "libx264", "aac"),
        ["m2ts"] = new("mpegts", "libx264", "aac"),
        ["3gp"] = new("3gp", "libx264", "aac"),
        ["3g2"] = new("3g2", "libx264", "aac"),
        ["mpg"] = new("mpeg", "mpeg2video", "mp2"),
        ["wmv"] = new("asf", "wmv2", "wmav2"),
        ["ogv"] = new("ogg", "libtheora", "libvorbis"),
        ["vob"] = new("vob", "mpeg2video", "ac3"),
        ["h264"] = new("h264", "libx264", null),
        ["h265"] = new("hevc", "libx265", null),
        ["gif"] = new("gif", "gif", null),
    };

    /// <summary>Sound containers: the muxer and the encoder a conversion writes by default.</summary>
    public static readonly IReadOnlyDictionary<string, MediaTarget> AudioTargets = new Dictionary<string, MediaTarget>
    {
        ["mp3"] = new("mp3", null, "libmp3lame"),
        ["wav"] = new("wav", null, "pcm_s16le"),
        ["flac"] = new("flac", null, "flac"),
        ["ogg"] = new("ogg", null, "libvorbis"),
        ["opus"] = new("opus", null, "libopus"),
        ["m4a"] = new("ipod", null, "aac"),
        ["m4b"] = new("ipod", null, "aac"),
        ["m4r"] = new("ipod", null, "aac"),
        ["aac"] = new("adts", null, "aac"),
        ["wma"] = new("asf", null, "wmav2"),
        ["aiff"] = new("aiff", null, "pcm_s16be"),
        ["ac3"] = new("ac3", null, "ac3"),
        ["mka"] = new("matroska", null, "libopus"),
        ["weba"] = new("webm", null, "libopus"),
        ["caf"] = new("caf", null, "alac"),
        ["mp2"] = new("mp2", null, "mp2"),
        ["wv"] = new("wv", null, "wavpack"),
        ["tta"] = new("tta", null, "tta"),
        ["w64"] = new("w64", null, "pcm_s16le"),
        ["eac3"] = new("eac3", null, "eac3"),
    };

    // The codecs each container takes as they are, for copying a stream across untouched.
    private static readonly Dictionary<string, string[]> VideoCopyable = new()
    {
        ["mp4"] = ["h264", "hevc", "av1", "mpeg4"], ["m4v"] = ["h264", "hevc", "mpeg4"], ["mov"] = ["h264", "hevc", "prores", "mjpeg", "mpeg4"],
        ["mkv"] = ["h264", "hevc", "av1", "vp8", "vp9", "mpeg4", "mpeg2video", "prores"], ["webm"] = ["vp8", "vp9", "av1"],
        ["ts"] = ["h264", "hevc", "mpeg2video"], ["m2ts"] = ["h264", "hevc", "mpeg2video"], ["flv"] = ["h264"],
        ["mpg"] = ["mpeg2video", "mpeg1video"], ["avi"] = ["mpeg4", "mjpeg", "h264"],
    };

    private static readonly Dictionary<string, string[]> AudioCopyable = new()
    {
        ["mp4"] = ["aac", "mp3", "alac", "ac3", "eac3", "opus"], ["m4v"] = ["aac", "mp3", "ac3"], ["mov"] = ["aac", "mp3", "alac", "pcm_s16le", "pcm_s24le"],
        ["mkv"] = ["aac", "mp3", "opus", "vorbis", "flac", "ac3", "eac3", "dts", "truehd", "alac", "pcm_s16le"], ["webm"] = ["opus", "vorbis"],
        ["ts"] = ["aac", "mp3", "ac3", "eac3", "mp2"], ["m2ts"] = ["aac", "ac3", "eac3", "dts"], ["flv"] = ["aac", "mp3"],
        ["mpg"] = ["mp2", "mp3", "ac3"], ["avi"] = ["mp3", "ac3", "pcm_s16le"],
        ["mp3"] = ["mp3"], ["flac"] = ["flac"], ["ogg"] = ["vorbis", "opus", "flac"], ["opus"] = ["opus"],
        ["m4a"] = ["aac", "alac"], ["m4b"] = ["aac", "alac"], ["m4r"] = ["aac"], ["aac"] = ["aac"], ["ac3"] = ["ac3"],
        ["mka"] = ["aac", "mp3", "opus", "vorbis", "flac", "ac3", "alac"], ["wma"] = ["wmav2", "wmav1"],
    };

    private static readonly (double Rate, string Text)[] StandardRates =
    [
        (24000 / 1001d, "24000/1001"), (24, "24"), (25, "25"), (30000 / 1001d, "30000/1001"), (30, "30"),
        (48, "48"), (50, "50"), (60000 / 1001d, "60000/1001"), (60, "60"), (120, "120"),
    ];

    /// <summary>Whether the picture goes into the target as it is: the preset keeps the source's
    /// quality, the container takes the codec, and nothing asks for another size or codec.</summary>
    public static bool CanCopyVideo(string target, VideoStreamInfo video, MediaOptions options) =>
        options.Quality == MediaQuality.Source
        && VideoCopyable.TryGetValue(target, out var codecs) && codecs.Contains(video.Codec)
        && (options.MaxHeight <= 0 || video.DisplayHeight <= Math.Max(16, options.MaxHeight))
        && MediaCodecs.Effective(target, options.VideoCodec) is var codec
        && (codec == VideoCodec.Default || video.Codec == (codec == VideoCodec.Av1 ? "av1" : "hevc"))
        && options.MaxSizeMb <= 0 && options.MaxSizePercent <= 0;

    /// <summary>Whether the sound goes into the target as it is: asked for, the container takes
    /// the codec, and nothing asks for another rate, layout or bitrate.</summary>
    public static bool CanCopyAudio(string target, AudioStreamInfo audio, MediaOptions options) =>
        (options.CopyAudioWhenPossible || options.Quality == MediaQuality.Source)
        && AudioCopyable.TryGetValue(target, out var codecs) && codecs.Contains(audio.Codec)
        && options.AudioBitrateKbps <= 0 && options.AudioChannels <= 0 && options.AudioSampleRate <= 0
        && (MediaCodecs.Effective(target, options.AudioCodec) != AudioCodec.Alac || audio.Codec == "alac");

    /// <summary>The video encoder for the preset's codec when this FFmpeg has it; the fallback otherwise.</summary>
    public static string VideoEncoder(string target, string fallback, VideoCodec codec, IReadOnlySet<string> encoders) =>
        MediaCodecs.Effective(target, codec) switch
        {
            VideoCodec.Hevc or VideoCodec.HevcHardware when encoders.Contains("libx265") => "libx265",
            VideoCodec.Av1 when encoders.Contains("libsvtav1") => "libsvtav1",
            VideoCodec.Av1 when encoders.Contains(AvifSequenceWriter.Encoder) => AvifSequenceWriter.Encoder,
            _ => fallback,
        };

    /// <summary>The audio encoder: ALAC where the preset asks for it, or the target's own.</summary>
    public static string AudioEncoder(string target, string? encoder, MediaOptions options)
    {
        if (MediaCodecs.Effective(target, options.AudioCodec) == AudioCodec.Alac)
            return "alac";
        return encoder ?? "aac";
    }

    /// <summary>The bitrate an encoder is given, in kbit/s; null for a lossless one.</summary>
    public static int? AudioKbps(string encoder, MediaOptions options, int channels)
    {
        if (encoder is "flac" or "alac" or "wavpack" or "tta" || encoder.StartsWith("pcm_", StringComparison.Ordinal))
            return null;
        if (options.AudioBitrateKbps > 0)
            return Math.Clamp(options.AudioBitrateKbps, 16, 512);
        var stereo = Math.Clamp(options.AudioChannels > 0 ? options.AudioChannels : channels, 1, 2);
        var kbps = encoder is "libopus" ? Choose(options.Quality, 160, 128, 96) : Choose(options.Quality, 256, 192, 128);
        return kbps * stereo / 2;
    }

    /// <summary>The sound's encoder settings: codec, bitrate, channels and rate.</summary>
    public static List<string> AudioCodecArguments(string encoder, MediaOptions options, int channels)
    {
        List<string> arguments = ["-c:a", encoder];
        if (AudioKbps(encoder, options, channels) is { } kbps)
            arguments.AddRange(encoder == "libmp3lame" && options.AudioBitrateKbps <= 0
                ? ["-q:a", Text(Choose(options.Quality, 0, 2, 5))]
                : ["-b:a", Text(kbps) + "k"]);
        if (options.AudioChannels > 0)
            arguments.AddRange(["-ac", Text(options.AudioChannels)]);
        if (options.AudioSampleRate > 0)
            arguments.AddRange(["-ar", Text(options.AudioSampleRate)]);
        else if (encoder == "libopus")
            arguments.AddRange(["-ar", "48000"]);
        return arguments;
    }

    /// <summary>The encoder settings of a software video encode.</summary>
    /// <param name="keepDepth">Keep more than 8 bits where the encoder can.</param>
    /// <param name="keepColor">Carry the source's colour tags over.</param>
    public static List<string> VideoCodecArguments(string target, string encoder, MediaQuality quality, VideoStreamInfo video,
        bool keepDepth = true, bool keepColor = true)
    {
        var tenBit = keepDepth && video.IsHighBitDepth && encoder is "libx265" or "libsvtav1" or "libaom-av1" or "libvpx-vp9";
        var alpha = video.HasAlpha && encoder is "libvpx-vp9" or "libvpx";
        List<string> arguments = ["-c:v", encoder];
        switch (encoder)
        {
            case "libx264":
                arguments.AddRange(["-preset", "medium", "-crf", Text(Choose(quality, 18, 23, 28)), "-profile:v", "high"]);
                break;
            case "libx265":
                arguments.AddRange(["-preset", "medium", "-crf", Text(Choose(quality, 22, 26, 30)), "-x265-params", "log-level=error"]);
                if (target is "mp4" or "m4v" or "mov")
                    arguments.AddRange(["-tag:v", "hvc1"]);
                break;
            case "libsvtav1":
                arguments.AddRange(["-preset", "8", "-crf", Text(Choose(quality, 28, 34, 42))]);
                break;
            case "libaom-av1":
                arguments.AddRange(["-crf", Text(Choose(quality, 28, 34, 42)), "-b:v", "0", "-cpu-used", "6", "-row-mt", "1"]);
                break;
            case "libvpx-vp9":
                arguments.AddRange(["-crf", Text(Choose(quality, 28, 33, 38)), "-b:v", "0", "-deadline", "good", "-cpu-used", "4", "-row-mt", "1"]);
                break;
            case "libvpx":
                arguments.AddRange(["-crf", Text(Choose(quality, 6, 10, 20)), "-b:v", "4M"]);
                break;
            case "libtheora":
                arguments.AddRange(["-q:v", Text(Choose(quality, 9, 7, 5))]);
                break;
            case "gif":
                return arguments;
            default:
                arguments.AddRange(["-q:v", Text(Choose(quality, 2, 4, 7))]);
                break;
        }
        arguments.AddRange(["-pix_fmt", alpha ? "yuva420p" : tenBit ? "yuv420p10le" : "yuv420p"]);
        if (keepColor)
            arguments.AddRange(ColorArguments(video));
        return arguments;
    }

    /// <summary>The source's colour tags, for those it has.</summary>
    public static List<string> ColorArguments(VideoStreamInfo video)
    {
        List<string> arguments = [];
        if (video.Color is not { } color)
            return arguments;
        if (color.Primaries is { } primaries)
            arguments.AddRange(["-color_primaries", primaries]);
        if (color.Transfer is { } transfer)
            arguments.AddRange(["-color_trc", transfer]);
        if (color.Matrix is { } matrix)
            arguments.AddRange(["-colorspace", matrix]);
        if (color.Range is { } range)
            arguments.AddRange(["-color_range", range]);
        return arguments;
    }

    /// <summary>Keeps the input's tags and chapters, or drops them.</summary>
    public static string[] MetadataArguments(int input, bool remove = false) =>
        remove ? ["-map_metadata", "-1", "-map_chapters", "-1"] : ["-map_metadata", Text(input)];

    /// <summary>Muxer settings a container needs: the index up front for MP4 and QuickTime.</summary>
    public static string[] ContainerArguments(string target) =>
        target is "mp4" or "m4v" or "mov" or "m4a" or "m4b" or "m4r" or "3gp" or "3g2" ? ["-movflags", "+faststart"] : [];

    /// <summary>A size rounded to an even number of pixels, at least two.</summary>
    public static int Even(double value) => Math.Max(2, (int)Math.Round(value / 2) * 2);

    /// <summary>The standard frame rate nearest to the one given, within 2 %, or null when there is none.</summary>
    public static string? NearestRate(double rate)
    {
        if (!(rate > 0) || !double.IsFinite(rate))
            return null;
        var nearest = StandardRates.MinBy(r => Math.Abs(r.Rate - rate));
        return Math.Abs(nearest.Rate - rate) <= rate * 0.02 ? nearest.Text : null;
    }

    /// <summary>A scale that makes the pixels square, ending in a comma; empty when they already are.</summary>
    public static string SquarePixels(VideoStreamInfo video) =>
        Math.Abs(video.SampleAspect - 1) > 0.01 && video.SampleAspect > 0 ? "scale=trunc(iw*sar/2)*2:ih,setsar=1," : "";

    public static T Choose<T>(MediaQuality quality, T high, T balanced, T small) => quality switch
    {
        MediaQuality.High or MediaQuality.Source => high,
        MediaQuality.Small => small,
        _ => balanced,
    };

    /// <summary>One frame at a time as a JPEG, no taller than <paramref name="maxHeight"/>.</summary>
    public static List<string> FrameAt(string input, double seconds, string output, int maxHeight) =>
    [
        .. Common, "-ss", Seconds(seconds), "-i", input, "-map", "0:V:0", "-frames:v", "1",
        "-vf", "scale=trunc(iw*sar/2)*2:ih,setsar=1" + (maxHeight > 0 ? $",scale=-2:'min(ih,{Text(maxHeight)})'" : "") + ",format=yuvj420p",
        "-q:v", "3", "-update", "1", "-f", "image2", output,
    ];

    /// <summary>Every <paramref name="interval"/>-th frame as numbered pictures.</summary>
    public static List<string> FrameSequence(string input, string pattern, string extension, VideoStreamInfo video, int quality, int interval)
    {
        var select = interval > 1 ? $"select=not(mod(n\\,{Text(interval)}))," : "";
        List<string> arguments = [.. Common, "-i", input, "-map", "0:V:0", "-vf", select + SquarePixels(video) + "null", "-fps_mode", "passthrough"];
        if (extension == "png")
            arguments.AddRange(["-c:v", "png", "-pix_fmt", video.HasAlpha ? "rgba" : video.IsHighBitDepth ? "rgb48be" : "rgb24"]);
        else
            arguments.AddRange(["-c:v", "mjpeg", "-q:v", Text(JpegScale(quality)), "-pix_fmt", "yuvj420p"]);
        arguments.AddRange(["-f", "image2", "-progress", "pipe:1", pattern]);
        return arguments;
    }

    /// <summary>A 1-100 picture quality as FFmpeg's JPEG scale, 2 (best) to 31.</summary>
    internal static int JpegScale(int quality) => 2 + (100 - Math.Clamp(quality, 1, 100)) * 29 / 99;

    /// <summary>
    /// The graph of an edited clip: every part trimmed out of the source (a blank part black and
    /// silent), played at its speed and volume, joined end to end, faded in and out, and the music
    /// mixed under it. Its outputs are <c>[v]</c> and <c>[a]</c>, as asked.
    /// </summary>
    public static ClipGraph Clip(string input, ClipEdit clip, VideoStreamInfo? video, bool hasAudio, int audioOrdinal,
        int musicTrack, bool withVideo = true, bool withAudio = true)
    {
        withVideo &= video is not null;
        var sound = withAudio && (hasAudio || clip.Music is not null);
        var parts = clip.Parts;
        List<string> chain = [];
        List<string> inputs = ["-i", input];
        if (withVideo)
            chain.Add($"[0:V:0]split={Text(parts.Count)}" + string.Concat(parts.Select((_, i) => $"[vs{i}]")));
        if (sound && hasAudio)
            chain.Add($"[0:a:{Text(audioOrdinal)}]asplit={Text(parts.Count)}" + string.Concat(parts.Select((_, i) => $"[as{i}]")));
        var joined = "";
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            var speed = part.PlaySpeed;
            if (withVideo)
            {
                chain.Add($"[vs{i}]trim=start={Seconds(part.Start)}:end={Seconds(part.End)},setpts=(PTS-STARTPTS)/{Seconds(speed)}" +
                          (part.Blank ? ",drawbox=t=fill:c=black" : "") + $"[v{i}]");
                joined += $"[v{i}]";
            }
            if (sound)
            {
                var volume = part.Blank ? 0 : part.PlayVolume;
                chain.Add((hasAudio
                    ? $"[as{i}]atrim=start={Seconds(part.Start)}:end={Seconds(part.End)},asetpts=PTS-STARTPTS{Tempo(speed)}"
                    : $"aevalsrc=0:c=stereo:s=48000:d={Seconds(part.Length)}") +
                    $",volume={Seconds(volume)},aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo[a{i}]");
                joined += $"[a{i}]";
            }
        }
        var length = clip.Length;
        var videoLabel = withVideo ? "[vc]" : "";
        var audioLabel = sound ? (clip.Music is null ? "[ac]" : "[am]") : "";
        chain.Add($"{joined}concat=n={Text(parts.Count)}:v={(withVideo ? 1 : 0)}:a={(sound ? 1 : 0)}{videoLabel}{audioLabel}");
        if (withVideo)
            chain.Add("[vc]" + Fades("fade", clip, length) + "[v]");
        if (sound && clip.Music is { } music)
        {
            inputs.AddRange(["-i", music.Path]);
            var play = music.PlayLength(length);
            var fade = music.Fade ? Math.Min(ClipMusic.FadeSeconds, play / 2) : 0;
            chain.Add($"[1:a:{Text(musicTrack)}]atrim=start={Seconds(music.From)}:duration={Seconds(play)},asetpts=PTS-STARTPTS," +
                      $"volume={Seconds(music.PlayVolume)}" +
                      (fade > 0 ? $",afade=t=in:d={Seconds(fade)},afade=t=out:st={Seconds(play - fade)}:d={Seconds(fade)}" : "") +
                      $",adelay={Text((long)Math.Round(music.Offset * 1000))}:all=1,aresample=48000,aformat=sample_fmts=fltp:channel_layouts=stereo[m]");
            chain.Add("[am][m]amix=inputs=2:duration=first:dropout_transition=0:normalize=0[ac]");
        }
        if (sound)
            chain.Add("[ac]" + Fades("afade", clip, length) + "[a]");
        return new ClipGraph(inputs, string.Join(';', chain), sound, length, withVideo);
    }

    private static string Fades(string filter, ClipEdit clip, double length)
    {
        List<string> fades = [];
        if (clip.FadeIn > 0)
            fades.Add($"{filter}=t=in:st=0:d={Seconds(clip.FadeIn)}");
        if (clip.FadeOut > 0)
            fades.Add($"{filter}=t=out:st={Seconds(Math.Max(0, length - clip.FadeOut))}:d={Seconds(clip.FadeOut)}");
        return fades.Count == 0 ? (filter == "fade" ? "null" : "anull") : string.Join(',', fades);
    }

    /// <summary>atempo steps for a speed, each within the 0.5-2 the filter takes.</summary>
    private static string Tempo(double speed)
    {
        var result = "";
        while (speed > 2.0001)
        {
            result += ",atempo=2";
            speed /= 2;
        }
        while (speed < 0.4999)
        {
            result += ",atempo=0.5";
            speed /= 0.5;
        }
        return Math.Abs(speed - 1) < 1e-6 ? result : result + ",atempo=" + Seconds(speed);
    }

    /// <summary>The clip editor's pictures: the edited clip at <paramref name="fps"/>, scaled to a
    /// height, as raw BGRA frames on standard output.</summary>
    public static List<string> ClipPreviewVideo(string input, ClipEdit clip, VideoStreamInfo video, int height, int fps,
        out int width, out int frameHeight)
    {
        frameHeight = Even(Math.Min(Math.Max(16, height), Math.Max(2, video.DisplayHeight)));
        width = Even(frameHeight * video.DisplayAspect);
        var graph = Clip(input, clip, video, false, 0, 0, withAudio: false);
        return
        [
            .. Common, .. graph.Inputs,
            "-filter_complex", graph.Filter + $";[v]scale={Text(width)}:{Text(frameHeight)},setsar=1,fps={Text(fps)},format=bgra[out]",
            "-map", "[out]", "-f", "rawvideo", "-pix_fmt", "bgra", "pipe:1",
        ];
    }

    /// <summary>The clip editor's sound: the edited clip's mix as WAV on standard output, for <c>ffplay</c>.</summary>
    public static List<string> ClipPreviewAudio(string input, ClipEdit clip, VideoStreamInfo? video, bool hasAudio,
        int audioOrdinal, int musicTrack)
    {
        var graph = Clip(input, clip, video, hasAudio, audioOrdinal, musicTrack, withVideo: false);
        return [.. Common, .. graph.Inputs, "-filter_complex", graph.Filter, "-map", "[a]", "-c:a", "pcm_s16le", "-f", "wav", "pipe:1"];
    }

    private static string Seconds(double seconds) => seconds.ToString("0.######", CultureInfo.InvariantCulture);

    private static string Text(long value) => value.ToString(CultureInfo.InvariantCulture);
}
