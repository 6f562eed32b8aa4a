using System.Globalization;
using Pelritor.Core.Presets;

namespace Pelritor.Engines.Media;

/// <summary>
/// The commands behind joining, picture slideshows and music. Every maker
/// here returns an argument list; none of them run FFmpeg.
/// </summary>
internal static class MediaJoining {
    /// <summary>Output frame rate of a joined slideshow.</summary>
    public const int SlideshowFps = 30;
    private const int JoinSampleRate = 48000;
    internal const int MaxInlineGraph = 8000;
    public const int SlideshowWidth = 1920;
    public const int SlideshowHeight = 1080;

    /// <summary>
    /// The clips, if exactly two .m4s files came in and one of them holds
    /// only video while the other holds only audio.
    /// </summary>
    public static (
        (string Path, MediaInfo Info) Video,
        (string Path, MediaInfo Info) Audio)?
        M4sPair(IReadOnlyList<(string, MediaInfo)> clips) {
        if (clips.Count != 2 || clips.Any(c =>
            !Path.GetExtension(c.Item1).Equals(
                ".m4s", StringComparison.OrdinalIgnoreCase))) {
            return null;
        }
        var video = clips.Where(c => c.Item2.Video != null &&
                                            c.Item2.Audio == null).ToList();
        var audio = clips.Where(c => c.Item2.Video == null &&
                                            c.Item2.Audio != null).ToList();
        return video.Count != 1 || audio.Count != 1 ? null
            : (video[0], audio[0]);
    }

    /// <summary>
    /// One encode muxing the two fragments. Both streams are copied into
    /// a single mp4.
    /// </summary>
    public static List<string> MuxM4sPair(
        (string Path, MediaInfo Info) video,
        (string Path, MediaInfo Info) audio,
        string output) =>
        [..MediaEncoding.Common,
            "-i", video.Path, "-i", audio.Path,
            "-map", "0:V:0", "-map", $"1:a:{audio.Info.Audio!.Ordinal}", "-c", "copy",
            .. video.Info.Video?.Codec == "hevc" ? new[] { "-tag:v", "hvc1" } : [],
            .. MediaEncoding.MetadataArguments(0), .. MediaEncoding.ContainerArguments("mp4"),
            "-max_muxing_queue_size", "4096",
            "-f", "mp4", "-progress", "pipe:1", output];

    /// <summary>
    /// Joining by copy needs every file to be a file the output can hold
    /// and to agree with the first down to the picture's header hash, and
    /// their soundtracks to agree as well.
    /// </summary>
    public static bool CanCopyVideos(IReadOnlyList<MediaInfo> clips, MediaOptions options) {
        if (clips.Count == 0 || clips[0].Video is not { } first) { return false; }
        if (!clips.All(c => c.Video is { } v && MediaEncoding.CanCopyVideo("mp4", v, options)
            && v.Codec == first.Codec && v.Width == first.Width && v.Height == first.Height
            && v.PixelFormat == first.PixelFormat && v.Rotation == first.Rotation
            && Math.Abs(v.SampleAspect - first.SampleAspect) < 0.01
            && Math.Abs(v.FrameRate - first.FrameRate) < 0.01
            && v.HeaderHash != null && v.HeaderHash == first.HeaderHash)) {
            return false;
        }
        var audio = clips[0].Audio;
        return audio == null
            ? clips.All(c => c.Audio == null)
            : clips.All(c => c.Audio is { } a && MediaEncoding.CanCopyAudio("mp4", a, options)
                && a.Codec == audio.Codec && a.SampleRate == audio.SampleRate
                && a.Channels == audio.Channels && a.Ordinal == audio.Ordinal);
    }

    public static string ConcatList(IEnumerable<string> paths) =>
        string.Concat(paths.Select(path => "file '" +
            (MediaInput.IsUrl(path) ? path : Path.GetFullPath(path))
                .Replace("'", @"'\''", StringComparison.Ordinal) + "'\n"));

    public static List<string> CopyVideos(string listFile, string output, MediaInfo first,
        JoinMusic? music = null, MediaOptions? options = null, string workDirectory = "") {
        List<string> result = [..MediaEncoding.Common, "-protocol_whitelist", "file,crypto,data,subfile,concat,http,https,tcp,tls",
            "-f", "concat", "-safe", "0", "-i", listFile];
        if (music != null) {
            // A music output takes its audio from the graph, so the clips' own soundtrack joins the mix
            // rather than being copied along.
            var graph = new List<string>();
            if (first.Audio is { } sound) {
                graph.Add($"[0:a:{sound.Ordinal}]{Resample("stereo")}[va]");
            }

            graph.AddRange(MusicGraph(music, 1, first.Audio == null ? null : "va"));

            result.AddRange(MusicInputs(music));
            result.AddRange(GraphArguments(string.Join(';', graph), workDirectory));
            result.AddRange(["-map", "0:V:0", "-map", "[a]",
                "-c:v", "copy", "-c:a", "aac", "-b:a", Text(AacKbps(options ?? new(), 2)) + "k"]);
        } else {
            result.AddRange(["-map", "0:V:0"]);
            if (first.Audio is { } audio) {
                result.AddRange(["-map", $"0:a:{audio.Ordinal}"]);
            }

            result.AddRange(["-c", "copy"]);
        }

        if (first.Video?.Codec == "hevc") {
            result.AddRange(["-tag:v", "hvc1"]);
        }

        result.AddRange(MediaEncoding.MetadataArguments(0));
        result.AddRange(MediaEncoding.ContainerArguments("mp4"));
        result.AddRange(["-max_muxing_queue_size", "4096", "-f", "mp4", "-progress", "pipe:1", output]);
        return result;
    }

    /// <summary>
    /// The one frame a join encodes into: the first clip's display shape,
    /// at its display height capped by the max height, with even sides.
    /// </summary>
    internal static (int Width, int Height) JoinFrame(
        VideoStreamInfo first, int maxHeight) {
        var height = (double)Math.Max(2, first.DisplayHeight);
        if (maxHeight > 0) {
            height = Math.Min(height, Math.Max(16, maxHeight));
        }

        return (MediaEncoding.Even(height * first.DisplayAspect),
            MediaEncoding.Even(height));
    }

    /// <summary>
    /// Re-encodes a join so it concats: every clip is scaled into one
    /// frame, padded where its shape disagrees with it, and given one
    /// frame rate, and the result is one mp4. A clip without a soundtrack
    /// gets silence of its own length so concat can spell its audio
    /// segment.
    /// </summary>
    public static List<string> EncodeVideos(IReadOnlyList<(string, MediaInfo)> clips, string output,
        MediaOptions options, string encoder, string workDirectory, JoinMusic? music = null) {
        var first = clips[0].Item2.Video
                    ?? throw new InvalidOperationException(
                        $"{Path.GetFileName(clips[0].Item1)} has no video stream.");
        var (width, height) = JoinFrame(first, options.MaxHeight);
        // The first clip's rate as a standard one, or 30 where there is none.
        var rate = MediaEncoding.NearestRate(first.FrameRate) ?? "30";
        var audio = clips.Any(c => c.Item2.Audio != null);

        List<string> chain = [];
        var parts = "";
        for (var i = 0; i < clips.Count; i++) {
            var (path, info) = clips[i];
            var video = info.Video ?? throw new InvalidOperationException(
                $"{Path.GetFileName(path)} has no video stream.");
            chain.Add($"[{i}:V:0]" + MediaEncoding.SquarePixels(video) +
                      Fit(width, height) + ",fps=" + rate + ",format=yuv420p" + $"[v{i}]");
            parts += $"[v{i}]";
            if (audio) {
                chain.Add(info.Audio is { } sound
                    ? $"[{i}:a:{sound.Ordinal}]{Resample("stereo")}[a{i}]"
                    : $"{Silence(path, info, "stereo")}[a{i}]");
                parts += $"[a{i}]";
            }
        }

        var sound2 = music == null ? "[a]" : "[va]";
        chain.Add($"{parts}concat=n={clips.Count}:v=1:a={(audio ? 1 : 0)}[v]{(audio ? sound2 : "")}");
        if (music != null) {
            // The clips' own soundtracks join the mix first, and the music sits under them.
            chain.AddRange(MusicGraph(music, clips.Count, audio ? "va" : null));
        }

        List<string> result = [..MediaEncoding.Common];
        foreach (var (path, _) in clips) {
            result.AddRange(["-i", path]);
        }

        if (music != null) {
            result.AddRange(MusicInputs(music));
        }

        result.AddRange(GraphArguments(string.Join(';', chain), workDirectory));
        result.AddRange(["-map", "[v]"]);
        result.AddRange(MediaEncoding.VideoCodecArguments("mp4", encoder, options.Quality,
            first, false, false));
        if (audio || music != null) {
            result.AddRange(["-map", "[a]", "-c:a", "aac", "-b:a",
                Text(AacKbps(options, 2)) + "k"]);
        } else {
            result.Add("-an");
        }

        result.AddRange(MediaEncoding.MetadataArguments(0));
        result.AddRange(MediaEncoding.ContainerArguments("mp4"));
        result.AddRange(["-max_muxing_queue_size", "4096",
            "-f", "mp4", "-progress", "pipe:1", output]);
        return result;
    }

    /// <summary>
    /// Works out what to make of a song set as a whole. When the songs
    /// are to loop and their length is unknown or shorter than the video,
    /// they are first made into one piece of the video's length, which
    /// then repeats; otherwise the songs are read as they are, and cut
    /// when they may run past the video.
    /// </summary>
    public static (JoinMusic Music, List<string>? Prepare) PlanMusic(
        IReadOnlyList<(string Path, MediaInfo Info)> songs, double videoSeconds,
        bool loop, string prepared) {
        if (songs.FirstOrDefault(s => s.Info.Audio == null) is { Path: { } broken }) {
            throw new InvalidOperationException(Path.GetFileName(broken) + " has no sound.");
        }

        var seekable = songs.All(s => s.Info.Duration is { TotalSeconds: > 0 });
        var length = songs.Sum(s => s.Info.Duration?.TotalSeconds ?? 0);
        if (loop && (!seekable || length < videoSeconds - 0.04)) {
            var pieces = new List<(string Path, int Ordinal)> { (prepared, 0) };
            return (new(pieces, videoSeconds, true, true), PrepareMusic(songs, prepared, videoSeconds));
        }

        List<(string, int)> files = [];
        files.AddRange(songs.Select(s => (s.Path, s.Info.Audio!.Ordinal)));
        return (new JoinMusic(files, videoSeconds, false, !seekable || length > videoSeconds), null);
    }

    /// <summary>
    /// A song set as one FLAC file, at most as long as the video this job
    /// is about to make, so a later pass can read and loop it as it is.
    /// </summary>
    public static List<string> PrepareMusic(IReadOnlyList<(string Path, MediaInfo Info)> songs,
        string output, double maxSeconds) {
        var music = new JoinMusic(
            songs.Select(s => (s.Path, s.Info.Audio!.Ordinal)).ToList(), maxSeconds, false, false);
        return [
            ..MediaEncoding.Common,
            ..MusicInputs(music),
            "-filter_complex", string.Join(';', MusicGraph(music, 0, null)),
            "-map", "[a]", "-vn",
            "-c:a", "flac", "-f", "flac", output];
    }

    private static List<string> MusicInputs(JoinMusic music) {
        List<string> result = [];
        foreach (var (path, _) in music.Files) {
            if (music.Repeat) {
                result.AddRange(["-stream_loop", "-1"]);
            }

            result.AddRange(["-i", path]);
        }

        return result;
    }

    /// <summary>
    /// Joins, shortens and ducks a song set into the one soundtrack a
    /// video carries, mixed under the clips' own sound when there is one.
    /// </summary>
    private static List<string> MusicGraph(JoinMusic music, int firstInput, string? sound) {
        List<string> chain = [];
        for (var i = 0; i < music.Files.Count; i++) {
            chain.Add($"[{firstInput + i}:a:{music.Files[i].Ordinal}]{Resample("stereo")}[m{i}]");
        }

        var joined = string.Concat(Enumerable.Range(0, music.Files.Count).Select(j => $"[m{j}]"));
        string length() => (music.Files.Count == 1 ? "[m0]" : $"{joined}concat=n={music.Files.Count}:v=0:a=1,") +
            "atrim=duration=" + Seconds(music.Seconds) + ",asetpts=PTS-STARTPTS";

        var tail = length();
        if (sound != null) {
            // The clips' own sound plays over the music, so the music is brought down beneath it.
            tail += ",volume=" + Seconds(0.6);
        }

        // Music that is cut short fades itself out instead of stopping.
        if (music.Cut) {
            var fade = Math.Min(1.0, music.Seconds / 2.0);
            tail += ",afade=t=out:st=" + Seconds(music.Seconds - fade) + ":d=" + Seconds(fade);
        }

        if (sound == null) {
            return [.. chain, tail + "[a]"];
        }

        chain.Add(tail + "[m]");
        // Amix's inputs must agree in rate, layout and format, which resampling both of them to the same
        // settings before joining guarantees.
        chain.Add("[" + sound + "][m]amix=inputs=2:duration=first:dropout_transition=0:normalize=0[a]");
        return chain;
    }

    /// <summary>
    /// Joins sounds end to end into one m4a. Clips are resampled to a
    /// common rate and layout first; a clip with no stream at all gets
    /// silence of its own length.
    /// </summary>
    public static List<string> EncodeAudio(IReadOnlyList<(string, MediaInfo)> clips,
        string output, MediaOptions options, string workDirectory) {
        // Mono only when every input has a mono stream; otherwise all of
        // them become stereo, because concat needs one layout.
        var mono = clips.All(c => c.Item2.Audio is { Channels: 1 });
        var layout = mono ? "mono" : "stereo";

        List<string> chain = [];
        var parts = "";
        for (var i = 0; i < clips.Count; i++) {
            var (path, info) = clips[i];
            chain.Add(info.Audio is { } audio
                ? $"[{i}:a:{audio.Ordinal}]{Resample(layout)}[a{i}]"
                : $"{Silence(path, info, layout)}[a{i}]");
            parts += $"[a{i}]";
        }

        chain.Add($"{parts}concat=n={clips.Count}:v=0:a=1[a]");

        List<string> result = [..MediaEncoding.Common];
        foreach (var (path, _) in clips) {
            result.AddRange(["-i", path]);
        }

        result.AddRange(GraphArguments(string.Join(';', chain), workDirectory));
        result.AddRange(["-map", "[a]", "-vn"]);
        if (MediaCodecs.Effective("m4a", options.AudioCodec) == AudioCodec.Alac) {
            result.AddRange(["-c:a", "alac"]);
        } else {
            result.AddRange(["-c:a", "aac", "-b:a", Text(AacKbps(options, mono ? 1 : 2)) + "k"]);
        }

        result.AddRange(MediaEncoding.MetadataArguments(0));
        result.AddRange(MediaEncoding.ContainerArguments("m4a"));
        result.AddRange(["-f", "ipod", "-progress", "pipe:1", output]);
        return result;
    }

    private static int AacKbps(MediaOptions options, int channels) =>
        options.AudioBitrateKbps > 0
            ? Math.Clamp(options.AudioBitrateKbps, 16, 512)
            : MediaEncoding.Choose(options.Quality, 256, 192, 128) * channels / 2;

    private static string Resample(string layout) =>
        $"aresample={JoinSampleRate},aformat=sample_fmts=fltp:" +
        $"sample_rates={JoinSampleRate}:channel_layouts={layout}";

    private static string Silence(string path, MediaInfo info, string layout) {
        var seconds = info.Duration?.TotalSeconds ?? 0;
        if (seconds <= 0) {
            throw new InvalidOperationException(
                $"{Path.GetFileName(path)} has no sound, and FFmpeg can't tell how long it is.");
        }

        return $"aevalsrc=0:c={layout}:s={JoinSampleRate}:d={Seconds(seconds)}," +
               Resample(layout);
    }

    /// <summary>
    /// How long a slideshow is: each picture gets its own time, and
    /// neighbours give a little of it back to cross-fade into one another.
    /// </summary>
    public static TimeSpan SlideshowDuration(int count, MediaOptions options) =>
        count <= 0
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds(count * options.SlideDuration -
                                   (count - 1) * options.FadeDuration);

    /// <summary>
    /// One picture, scaled and padded into the slideshow's frame and
    /// written as a single JPEG.
    /// </summary>
    public static List<string> PrepareSlide(string picture, string output, int width,
        int height) =>
        [..MediaEncoding.Common,
            "-i", picture, "-map", "0:V:0",
            "-vf", "premultiply=inplace=1," +
                Fit(width, height, ":flags=lanczos"),
            "-frames:v", "1", "-update", "1",
            "-c:v", "mjpeg", "-q:v", "2",
            "-f", "image2", output];

    public static List<string> Slideshow(IReadOnlyList<string> slides, string output, MediaOptions options,
        string encoder, string workDirectory) {
        const int width = SlideshowWidth, height = SlideshowHeight;
        var duration = Seconds(options.SlideDuration);
        var fade = options.FadeDuration;

        // Each slide is held for its duration and trimmed to exactly that, on the output frame grid.
        List<string> chain = [];
        for (var i = 0; i < slides.Count; i++) {
            chain.Add($"[{i}:v]scale=out_color_matrix=bt709:out_range=tv,format=yuv420p,setsar=1,fps={SlideshowFps}," +
                      $"tpad=stop_mode=clone:stop_duration={duration},trim=duration={duration},setpts=PTS-STARTPTS[s{i}]");
        }

        if (slides.Count == 1) {
            chain.Add("[s0]null[out]");
        } else if (fade > 0) {
            var current = "s0";
            for (var i = 1; i < slides.Count; i++) {
                var last = i == slides.Count - 1 ? "out" : $"x{i}";
                chain.Add($"[{current}][s{i}]xfade=transition=fade:duration={Seconds(fade)}" +
                          $":offset={Seconds(i * (options.SlideDuration - fade))}[{last}]");
                current = last;
            }
        } else {
            chain.Add($"{string.Concat(Enumerable.Range(0, slides.Count).Select(i => $"[s{i}]"))}" +
                      $"concat=n={slides.Count}:v=1:a=0[out]");
        }

        List<string> result = [..MediaEncoding.Common];
        foreach (var slide in slides) {
            result.AddRange(["-i", slide]);
        }

        result.AddRange(GraphArguments(string.Join(';', chain), workDirectory));
        result.AddRange(["-map", "[out]"]);
        var quality = options.Quality == MediaQuality.Source ? MediaQuality.High : MediaQuality.Balanced;
        var stream = new VideoStreamInfo(width, height, 1, 0, SlideshowFps, null, "yuv420p");
        result.AddRange(MediaEncoding.VideoCodecArguments("mp4", encoder, quality, stream));
        result.AddRange(["-r", Text(SlideshowFps), "-colorspace", "bt709",
            "-color_primaries", "bt709", "-color_trc", "bt709", "-an"]);
        result.AddRange(MediaEncoding.ContainerArguments("mp4"));
        result.AddRange(["-f", "mp4", "-progress", "pipe:1", output]);
        return result;
    }

    /// <summary>
    /// Scales into the frame without changing the shape and pads the
    /// leftover with black, centred.
    /// </summary>
    private static string Fit(int width, int height, string scaleOptions = "") =>
        $"scale={width}:{height}:force_original_aspect_ratio=decrease:force_divisible_by=2{scaleOptions}," +
        $"pad={width}:{height}:(ow-iw)/2:(oh-ih)/2:black,setsar=1";

    internal static string[] GraphArguments(string graph, string workDirectory) {
        if (graph.Length <= MaxInlineGraph) {
            return ["-filter_complex", graph];
        }

        Directory.CreateDirectory(workDirectory);
        var path = System.IO.Path.Combine(
            workDirectory,
            $"graph-{Guid.NewGuid():N}.txt");
        File.WriteAllText(path, graph);
        return ["-/filter_complex", path];
    }

    private static string Seconds(double seconds) =>
        seconds.ToString("0.###", CultureInfo.InvariantCulture);

    private static string Text(int value) =>
        value.ToString(CultureInfo.InvariantCulture);
}
