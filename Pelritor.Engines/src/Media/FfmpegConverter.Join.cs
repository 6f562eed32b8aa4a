/*
 * Joins several inputs into one output file with FFmpeg. JoinAsync picks a plan: pictures made
 * into JPEG slides for a slideshow, sound files into an m4a, or VideoJoinAsync's plan for clips.
 * Each plan yields the final pass's arguments, its expected length and the share of progress that
 * earlier passes have used. The final pass writes a temporary file, which replaces the output only
 * once it exists.
 */
using Pelritor.Core.Presets;

namespace Pelritor.Engines.Media;

public sealed partial class FfmpegConverter
{
    /// <summary>
    /// Joins files into one: sounds into an m4a; pictures into a slideshow; clips into an mp4,
    /// copied where they all agree and encoded into one frame where they don't, with any sound
    /// files among them laid under the video as music. Two DASH fragments, one of picture and one
    /// of sound, are muxed together.
    /// </summary>
    public async Task JoinAsync(IReadOnlyList<string> inputPaths, string outputPath, string format,
        Preset preset, string workDirectory, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var (ffmpeg, ffprobe) = Locate() ?? throw new InvalidOperationException("FFmpeg was not found.");
        var options = preset.Media;
        Directory.CreateDirectory(workDirectory);
        // MediaJoining writes to this unique name, and the finally block removes it after a
        // failure or cancellation, so outputPath is replaced only by a finished file.
        var temp = Path.Combine(workDirectory, $"join-{Guid.NewGuid():N}.{format}");
        try
        {
            List<string> arguments;
            TimeSpan? length;
            var start = 0.0;
            // A slideshow needs both the preset's flag and an mp4 target; otherwise the inputs are
            // probed and joined as sound or clips.
            if (options.Slideshow && format == "mp4")
            {
                // Every picture first becomes one frame-sized JPEG.
                List<string> slides = [];
                for (var i = 0; i < inputPaths.Count; i++)
                {
                    var slide = Path.Combine(workDirectory, $"slide-{i:D4}.jpg");
                    // Slide passes share 0.3 of the progress and report only when each ends,
                    // because no duration is given. With four pictures each slide adds 0.075, and
                    // the final pass gets the remaining 0.7.
                    await RunPassAsync(ffmpeg, new FfmpegPass(MediaJoining.PrepareSlide(inputPaths[i], slide,
                        MediaJoining.SlideshowWidth, MediaJoining.SlideshowHeight), 0.3 / inputPaths.Count), null, progress, start, cancellationToken);
                    start += 0.3 / inputPaths.Count;
                    slides.Add(slide);
                }
                var encoder = MediaEncoding.VideoEncoder("mp4", "libx264", options.VideoCodec, await EncodersOfAsync(ffmpeg));
                arguments = MediaJoining.Slideshow(slides, temp, options, encoder, workDirectory);
                // The length comes from the slide count and the preset, so the final pass can
                // report progress against it.
                length = MediaJoining.SlideshowDuration(slides.Count, options);
            }
            else
            {
                List<(string Path, MediaInfo Info)> files = [];
                foreach (var path in inputPaths)
                    files.Add((path, await MediaInfo.ProbeAsync(ffprobe, MediaInput.For(path, null, workDirectory), cancellationToken)));
                // Missing durations count as zero, and the total is the expected length of an m4a
                // join.
                var total = TimeSpan.FromSeconds(files.Sum(f => f.Info.Duration?.TotalSeconds ?? 0));
                (arguments, length, start) = format == "m4a"
                    ? (MediaJoining.EncodeAudio(files.Select(f => (f.Path, f.Info)).ToList(), temp, options, workDirectory), total, 0)
                    : await VideoJoinAsync(ffmpeg, files, temp, options, workDirectory, progress, cancellationToken);
            }
            await RunPassAsync(ffmpeg, new FfmpegPass(arguments, 1 - start), length, progress, start, cancellationToken);
            if (!File.Exists(temp))
                throw new InvalidOperationException("FFmpeg did not write any output.");
            File.Move(temp, outputPath, overwrite: true);
            progress?.Report(1);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
    }

    private static async Task<(List<string>, TimeSpan?, double)> VideoJoinAsync(string ffmpeg,
        List<(string Path, MediaInfo Info)> files, string output, MediaOptions options, string workDirectory,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // When MediaJoining.M4sPair matches the files as a picture fragment and a sound fragment,
        // they are muxed directly, with the picture fragment's duration as the length.
        if (MediaJoining.M4sPair(files.Select(f => (f.Path, f.Info)).ToList()) is { } pair)
            return (MediaJoining.MuxM4sPair(pair.Video, pair.Audio, output), pair.Video.Info.Duration, 0);

        // Files with a video stream are clips, and every other file is treated as music.
        var clips = files.Where(f => f.Info.Video is not null).ToList();
        var songs = files.Where(f => f.Info.Video is null).ToList();
        if (clips.Count == 0)
            throw new InvalidOperationException("None of the files has a video stream.");
        // The clips' durations, with missing ones counted as zero, give the time the music must
        // cover and the output's expected length.
        var seconds = clips.Sum(c => c.Info.Duration?.TotalSeconds ?? 0);

        // Sound files among the clips play under the joined video.
        JoinMusic? music = null;
        var start = 0.0;
        if (songs.Count > 0)
        {
            // PlanMusic may ask for a preparatory pass that writes the music to a FLAC file. That
            // pass takes the first 0.1 of the progress, measured against the clips' length.
            var (planned, prepare) = MediaJoining.PlanMusic(songs, seconds, options.LoopMusic,
                Path.Combine(workDirectory, $"music-{Guid.NewGuid():N}.flac"));
            if (prepare is not null)
            {
                await RunPassAsync(ffmpeg, new FfmpegPass(prepare, 0.1), TimeSpan.FromSeconds(seconds), progress, 0, cancellationToken);
                start = 0.1;
            }
            music = planned;
        }

        // Zero seconds makes the length null, so the final pass reports progress only when it
        // ends.
        var length = seconds > 0 ? TimeSpan.FromSeconds(seconds) : (TimeSpan?)null;
        // When CanCopyVideos accepts the clips, they are concatenated from a list file without
        // being encoded again, and the first clip's stream info describes the output.
        if (MediaJoining.CanCopyVideos(clips.Select(c => c.Info).ToList(), options))
        {
            var list = Path.Combine(workDirectory, $"join-{Guid.NewGuid():N}.txt");
            await File.WriteAllTextAsync(list, MediaJoining.ConcatList(clips.Select(c => c.Path)), cancellationToken);
            return (MediaJoining.CopyVideos(list, output, clips[0].Info, music, options, workDirectory), length, start);
        }
        // Otherwise every clip is encoded, with the preset's HEVC or AV1 encoder when this FFmpeg
        // has it and libx264 when it doesn't.
        var encoder = MediaEncoding.VideoEncoder("mp4", "libx264", options.VideoCodec, await EncodersOfAsync(ffmpeg));
        return (MediaJoining.EncodeVideos(clips.Select(c => (c.Path, c.Info)).ToList(), output, options, encoder, workDirectory, music),
            length, start);
    }
}
