using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Pelritor.Core.Presets;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Media;

/// <summary>
/// What the editor's preview shows and what the exported file contains: one
/// <c>-filter_complex</c>, so the picture and the sound are always the same.
/// </summary>
public static partial class ClipPreview
{
    /// <summary>The rate frames arrive at, whatever the source's was.</summary>
    public const int Fps = 25;

    /// <summary>How finely the waveform is sampled, in samples a second.</summary>
    private const int PeakRate = 2000;

    /// <summary>What counts as silent: a level under thirty-five dB below full scale.</summary>
    public const double SilenceThreshold = -35;

    /// <summary>The volume handed to the player, if one is set.</summary>
    internal static int? PlayerVolume { get; set; }

    /// <summary>Told how many bytes of sound were passed to the player.</summary>
    internal static Action<long>? SoundPlayed { get; set; }

    /// <summary>Whether the sound can be heard: <c>ffplay</c> is found next to <c>ffmpeg</c>.</summary>
    public static bool HasSound => Player() is not null;

    /// <summary><c>ffplay</c> next to the bundled <c>ffmpeg</c>.</summary>
    private static string? Player()
    {
        var found = FfmpegConverter.Locate();
        if (found is null)
        {
            return null;
        }
        var path = Path.Combine(Path.GetDirectoryName(found.Value.Ffmpeg) ?? "",
            EngineEnvironment.ProgramName("ffplay.exe"));
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Plays the clip: the sound goes to <c>ffplay</c>, and the frames are handed over at their
    /// time, stepping over those that come too late.
    /// </summary>
    public static async Task PlayAsync(string path, ClipEdit edit, int height,
        Action<byte[], int, int, double> onFrame, CancellationToken cancellationToken)
    {
        var tools = FfmpegConverter.Locate()
            ?? throw new InvalidOperationException("FFmpeg was not found.");
        var input = MediaInput.For(path);
        var info = await MediaInfo.ProbeAsync(tools.Ffprobe, input, cancellationToken).ConfigureAwait(false);
        if (info.Video is null && info.Audio is null)
        {
            throw new InvalidOperationException("The file has no video or sound stream.");
        }
        ClipEdit clip;
        try
        {
            clip = edit.Clamped(info.Duration?.TotalSeconds);
        }
        catch (InvalidOperationException)
        {
            return;
        }
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        Process? pictures = null;
        var width = 0;
        var frameHeight = 0;
        if (info.Video is not null)
        {
            pictures = Start(tools.Ffmpeg, MediaEncoding.ClipPreviewVideo(input, clip, info.Video,
                height, Fps, out width, out frameHeight));
        }
        Process? decoder = null;
        Process? player = null;
        var pump = Task.CompletedTask;
        try
        {
            if (info.Audio is not null || clip.Music is not null)
            {
                if (Player() is { } ffplay)
                {
                    decoder = Start(tools.Ffmpeg, await PreviewSoundArgumentsAsync(tools.Ffprobe, input, clip,
                        info.Video, info.Audio, stop.Token).ConfigureAwait(false));
                    var arguments = new List<string> { "-hide_banner", "-loglevel", "error", "-nodisp", "-autoexit" };
                    if (PlayerVolume is { } volume)
                    {
                        arguments.AddRange(["-volume", volume.ToString(CultureInfo.InvariantCulture)]);
                    }
                    arguments.AddRange(["-i", "-"]);
                    player = Start(ffplay, arguments, stdin: true);
                    pump = Pump(decoder, player, stop.Token);
                }
            }
            var delay = player is null ? TimeSpan.Zero : SoundStart;
            if (pictures is null)
            {
                var started = Stopwatch.StartNew();
                while (!stop.IsCancellationRequested)
                {
                    var position = (started.Elapsed - delay).TotalSeconds;
                    if (position >= clip.Length)
                    {
                        break;
                    }
                    if (position > 0)
                    {
                        onFrame([], 0, 0, position);
                    }
                    await Task.Delay(TimeSpan.FromSeconds(0.040), stop.Token).ConfigureAwait(false);
                }
            }
            else
            {
                var frame = new byte[width * frameHeight * 4];
                Stopwatch? started = null;
                for (var index = 0; !stop.IsCancellationRequested; index++)
                {
                    if (!await ReadFully(pictures.StandardOutput.BaseStream, frame, stop.Token).ConfigureAwait(false))
                    {
                        break;
                    }
                    started ??= Stopwatch.StartNew();
                    var wait = delay + TimeSpan.FromSeconds(index / (double)Fps) - started.Elapsed;
                    if (wait > TimeSpan.Zero)
                    {
                        await Task.Delay(wait, stop.Token).ConfigureAwait(false);
                    }
                    else if (wait < TimeSpan.FromSeconds(-0.2))
                    {
                        // The UI is too far behind to put up every frame: stepping over them beats
                        // pushing every one of them into a queue and then playing all of it back.
                        continue;
                    }
                    onFrame(frame, width, frameHeight, index / (double)Fps);
                }
            }
            // The sound is given up to a second more to finish after the last frame.
            if (!stop.IsCancellationRequested && player is not null)
            {
                await Task.WhenAny(player.WaitForExitAsync(stop.Token),
                    Task.Delay(TimeSpan.FromSeconds(1), stop.Token)).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            await stop.CancelAsync().ConfigureAwait(false);
            foreach (var process in new[] { pictures, decoder, player })
            {
                if (process is not null)
                {
                    Kill(process);
                    process.Dispose();
                }
            }
            try
            {
                await pump.ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// The decoder's arguments for the sound of the preview, with the music's own audio track
    /// looked up when the clip has music.
    /// </summary>
    internal static async Task<List<string>> PreviewSoundArgumentsAsync(string ffprobe, string input,
        ClipEdit clip, VideoStreamInfo? video, AudioStreamInfo? audio,
        CancellationToken cancellationToken)
    {
        var music = clip.Music;
        // The track the mix keys off is counted among its own audio streams, not among the ones
        // of the source: the two graphs look at different inputs.
        var track = music is null ? 0 : await MediaInfo.AudioTrackAsync(
            ffprobe, Path.GetFullPath(music.Path), cancellationToken).ConfigureAwait(false);
        return MediaEncoding.ClipPreviewAudio(input, clip, video, audio is not null,
            audio?.Ordinal ?? 0, track);
    }

    /// <summary>
    /// The loudness of the sound: <paramref name="count"/> numbers, one for each equal span of
    /// the file, scaled so that the loudest is one.
    /// </summary>
    public static Task<float[]> ReadLoudnessAsync(string path, double duration, int count,
        string workFolder, CancellationToken cancellationToken)
    {
        return ReadLoudnessAsync(path, 0, duration, count, workFolder, cancellationToken);
    }

    /// <summary>
    /// The same for the part of the file between <paramref name="start"/> and <paramref name="end"/>.
    /// </summary>
    public static async Task<float[]> ReadLoudnessAsync(string path, double start, double end, int count,
        string workFolder, CancellationToken cancellationToken)
    {
        var tools = FfmpegConverter.Locate()
            ?? throw new InvalidOperationException("FFmpeg was not found.");
        return await ReadLoudnessAsync(tools, path, start, end, count, workFolder, cancellationToken)
            .ConfigureAwait(false);
    }

    internal static async Task<float[]> ReadLoudnessAsync((string Ffmpeg, string Ffprobe) tools,
        string path, double start, double end, int count, string workFolder, CancellationToken cancellationToken)
    {
        var input = MediaInput.For(path, workFolder: workFolder);
        var track = await MediaInfo.AudioTrackAsync(tools.Ffprobe, input, cancellationToken).ConfigureAwait(false);
        var samples = Path.Combine(workFolder, Guid.NewGuid().ToString("N") + ".f32");
        try
        {
            // Decoded down to raw one-channel floats at a low rate.
            var arguments = MediaEncoding.Common.ToList();
            if (start > 0)
            {
                arguments.AddRange(["-ss", ClipRange.Ffmpeg(start)]);
            }
            if (end > start)
            {
                arguments.AddRange(["-to", ClipRange.Ffmpeg(end)]);
            }
            arguments.AddRange(["-i", input, "-map", $"0:a:{track}", "-ac", "1",
                "-ar", PeakRate.ToString(CultureInfo.InvariantCulture), "-c:a", "pcm_f32le", "-f", "f32le", samples]);
            var result = await FfmpegRunner.RunAsync(tools.Ffmpeg, arguments, cancellationToken: cancellationToken);
            if (result.ExitCode != 0 || !File.Exists(samples))
            {
                return [];
            }
            var bytes = await File.ReadAllBytesAsync(samples, cancellationToken);
            return Loudness(MemoryMarshalFloats(bytes), PeakRate, end > start ? end - start : 0, count);
        }
        finally
        {
            try
            {
                File.Delete(samples);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// How long a file with sound lasts, as probed.
    /// </summary>
    public static async Task<double> ReadSoundLengthAsync(string path, CancellationToken cancellationToken)
    {
        var tools = FfmpegConverter.Locate()
            ?? throw new InvalidOperationException("FFmpeg was not found.");
        var info = await MediaInfo.ProbeAsync(tools.Ffprobe, MediaInput.For(path), cancellationToken);
        if (info.Audio is null)
        {
            throw new InvalidOperationException("The file has no sound.");
        }
        double length = info.Duration?.TotalSeconds ?? 0;
        if (length <= 0)
        {
            throw new InvalidOperationException("The file doesn't say how long it is.");
        }
        return length;
    }

    /// <summary>
    /// The quiet places of what plays between the two points, counted from the start of the
    /// source.
    /// </summary>
    public static async Task<IReadOnlyList<ClipRange>> FindSilencesAsync(string path,
        double start, double end, CancellationToken cancellationToken)
    {
        var tools = FfmpegConverter.Locate()
            ?? throw new InvalidOperationException("FFmpeg was not found.");
        return await FindSilencesAsync(tools, path, start, end, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<IReadOnlyList<ClipRange>> FindSilencesAsync(
        (string Ffmpeg, string Ffprobe) tools, string path, double start, double end,
        CancellationToken cancellationToken)
    {
        var input = MediaInput.For(path);
        var track = await MediaInfo.AudioTrackAsync(tools.Ffprobe, input, cancellationToken).ConfigureAwait(false);
        var result = await ProcessRunner.RunAsync(tools.Ffmpeg, SilenceArguments(input, start, end, track),
            TimeSpan.FromMinutes(10), cancellationToken);
        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException("FFmpeg failed: " + FfmpegRunner.Summarize(result.StandardError));
        }
        return ParseSilences(result.StandardError, start, end);
    }

    internal static List<string> SilenceArguments(string input, double start, double end, int audioTrack = 0) =>
    [
        // What is decoded for the pass is the edited span and nothing else: the graph counts what
        // it returns from zero, and a region is told where in the source it ought to start.
        "-hide_banner", "-nostdin", "-nostats", "-v", "info", "-ss", ClipRange.Ffmpeg(start),
        "-to", ClipRange.Ffmpeg(end), "-i", input, "-map", $"0:a:{audioTrack}",
        "-af", "silencedetect=noise=" + SilenceThreshold.ToString(CultureInfo.InvariantCulture)
            + "dB:d=" + 0.4.ToString(CultureInfo.InvariantCulture),
        "-f", "null", "-",
    ];

    /// <summary>
    /// What silencedetect logged, turned into spans counted from the start of the source and
    /// cut off at <paramref name="end"/>; a silence still open at the end runs up to it.
    /// </summary>
    internal static IReadOnlyList<ClipRange> ParseSilences(string log, double offset, double end)
    {
        var result = new List<ClipRange>();
        double? opened = null;
        foreach (Match match in SilenceLine().Matches(log))
        {
            if (!double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var moment))
            {
                continue;
            }
            // Clamped to the start: ffmpeg can report a moment before it.
            var at = Math.Max(offset, offset + moment);
            if (match.Groups[1].Value == "start")
            {
                opened = at;
            }
            else if (opened is { } start)
            {
                // A span that closes where it opens is dropped.
                var finish = Math.Min(at, end);
                if (finish > start)
                {
                    result.Add(new ClipRange(start, finish));
                }
                opened = null;
            }
        }
        if (opened is { } rest && end > rest)
        {
            // Still quiet at the end the graph was given: told of the end itself, so that taking
            // the silences out leaves nothing of it.
            result.Add(new ClipRange(rest, end));
        }
        return result;
    }

    [GeneratedRegex(@"silence_(start|end):\s*(-?[0-9.]+(?:e-?[0-9]+)?)")]
    private static partial Regex SilenceLine();

    /// <summary>
    /// The root mean square of each of <paramref name="count"/> spans over <paramref name="duration"/>
    /// seconds, scaled so that the loudest is one.
    /// </summary>
    internal static float[] Loudness(ReadOnlySpan<float> samples, int rate, double duration, int count)
    {
        if (count <= 0 || samples.Length == 0)
        {
            return [];
        }
        var result = new float[count];
        var length = duration > 0 ? duration * rate : samples.Length;
        for (var index = 0; index < count; index++)
        {
            var from = (int)Math.Min(samples.Length, Math.Floor(length * index / count));
            var to = (int)Math.Min(samples.Length, Math.Floor(length * (index + 1) / count));
            if (to <= from)
            {
                continue;
            }
            double sum = 0;
            for (var i = from; i < to; i++)
            {
                sum += samples[i] * samples[i];
            }
            result[index] = (float)Math.Sqrt(sum / (to - from));
        }
        var peak = result.Max();
        if (peak > 0)
        {
            for (var index = 0; index < count; index++)
            {
                result[index] /= peak;
            }
        }
        return result;
    }

    /// <summary>
    /// The bytes read as floats, leaving out a trailing part that makes no whole float.
    /// </summary>
	private static ReadOnlySpan<float> MemoryMarshalFloats(byte[] bytes) =>
		MemoryMarshal.Cast<byte, float>(bytes.AsSpan(0, bytes.Length / 4 * 4));

    /// <summary>
    /// A process whose standard output is what the caller reads — framed pictures, or PCM going
    /// out to <c>ffplay</c> — or whose standard input is what it is handed.
    /// </summary>
    private static Process Start(string executable, IEnumerable<string> arguments, bool stdin = false)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = !stdin,
            RedirectStandardInput = stdin,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(executable) ?? "",
        };
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }
        var process = new Process { StartInfo = info };
        if (!process.Start())
        {
            throw new InvalidOperationException("Could not start " + executable + ".");
        }
        // Read and dropped: a full error pipe would stall the process.
        process.ErrorDataReceived += static (sender, _) => { };
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Copies the decoder's output into the player's input.
    /// </summary>
    private static async Task Pump(Process decoder, Process player, CancellationToken cancellationToken)
    {
        long passed = 0;
        try
        {
            var buffer = new byte[65536];
            int read;
            while ((read = await decoder.StandardOutput.BaseStream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await player.StandardInput.BaseStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                passed += read;
            }
        }
        finally
        {
            SoundPlayed?.Invoke(passed);
            try
            {
                player.StandardInput.Close();
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException)
            {
            }
        }
    }

    private static async Task<bool> ReadFully(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var step = await stream.ReadAsync(buffer.AsMemory(read), cancellationToken).ConfigureAwait(false);
            if (step == 0)
            {
                return false;
            }
            read += step;
        }
        return true;
    }

    private static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }
    }

    /// <summary>How long the picture waits for the player to start sounding.</summary>
    private static readonly TimeSpan SoundStart = TimeSpan.FromMilliseconds(180);
}
