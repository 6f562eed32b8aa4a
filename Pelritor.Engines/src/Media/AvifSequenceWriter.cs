using System.Globalization;
using Pelritor.Engines.Magick;
using ImageMagick;

namespace Pelritor.Engines.Media;

/// <summary>
/// Writes an animated AVIF by handing FFmpeg's libaom encoder an APNG of the frames, which carries
/// every frame's delay and its alpha channel across.
/// </summary>
internal static class AvifSequenceWriter
{
    /// <summary>The FFmpeg encoder used for animated AVIF.</summary>
    internal const string Encoder = "libaom-av1";

    /// <summary>The frame rate FFmpeg assumes for APNG frames that declare no delay.</summary>
    private const int ZeroDelayFps = 10;

    /// <summary>True when the FFmpeg build can write an animated AVIF.</summary>
    internal static bool CanWrite(IReadOnlySet<string>? available) =>
        available is not null && available.Contains(Encoder);

    /// <summary>The FFmpeg that can write animated AVIF, or <c>null</c> if there isn't one.</summary>
    public static async Task<string?> FindAsync(Func<(string Ffmpeg, string FFprobe)?> locate)
    {
        if (locate() is not { } tools || !File.Exists(tools.Ffmpeg))
            return null;
        return CanWrite(await FfmpegConverter.EncodersOfAsync(tools.Ffmpeg).ConfigureAwait(false))
            ? tools.Ffmpeg
            : null;
    }

    /// <summary>
    /// Encodes the frames as one animated AVIF.
    /// </summary>
    public static async Task WriteAsync(
        string ffmpeg, IReadOnlyList<IMagickImage<byte>> frames, string output,
        int quality, string workDirectory, IProgress<double>? progress,
        double start, CancellationToken cancellationToken)
    {
        ImageEncoder.MatchAlpha(frames);
        var frameWidth = frames.Max(frame => frame.Width);
        var frameHeight = frames.Max(frame => frame.Height);
        var alpha = frames.Any(frame =>
            frame.HasAlpha || frame.Width != frameWidth || frame.Height != frameHeight);
        var stem = Path.Combine(workDirectory, $"avif-{Guid.NewGuid():N}");
        var apng = stem + ".apng";
        var avif = stem + ".avif";
        try
        {
            Apng.Write(frames, apng, cancellationToken);
            var total = frames.Sum(Seconds);
            Action<double>? report = progress is null || total <= 0 ? null
                : seconds => progress.Report(start + (.99 - start) * Math.Clamp(seconds / total, 0, 1));

            var result = await FfmpegRunner.RunAsync(ffmpeg,
                Arguments(apng, avif, alpha, quality, frames[0].AnimationIterations), report, cancellationToken);
            if (result.ExitCode != 0)
            {
                var reason = FfmpegRunner.Summarize(result.StandardError);
                throw new InvalidOperationException(
                    $"FFmpeg failed (exit code {result.ExitCode}){(reason.Length > 0 ? ": " + reason : ".")}");
            }
            if (!File.Exists(avif) || new FileInfo(avif).Length == 0)
                throw new InvalidOperationException("FFmpeg did not write any output.");

            // Replace any file already at the output path.
            File.Move(avif, output, overwrite: true);
        }
        finally { TryDelete(apng); TryDelete(avif); }
    }

    /// <summary>
    /// The command line. Argument order here is significant.
    /// </summary>
    /// <remarks>
    /// <c>-progress pipe:1</c> reports progress as line-oriented <c>out_time_ms</c> values, which
    /// <see cref="FfmpegRunner.RunAsync"/> consumes.
    /// </remarks>
    internal static List<string> Arguments(
        string apng, string output, bool alpha, int quality, uint loops)
    {
        List<string> arguments =
        [
            .. MediaEncoding.Common,
            // Rate for frames that carry no delay.
            "-default_fps", Text(ZeroDelayFps),
            // Force the demuxer, as PNG and APNG share a signature.
            "-f", "apng", "-i", apng,
            "-filter_complex",
            !alpha ? "[0:v]scale=out_color_matrix=bt709:out_range=pc,format=yuv420p,setparams=range=pc:color_primaries=bt709:color_trc=iec61966-2-1:colorspace=bt709[c]"
                : "[0:v]format=rgba,split[rgb][al];[rgb]scale=out_color_matrix=bt709:out_range=pc,format=yuv420p,setparams=range=pc:color_primaries=bt709:color_trc=iec61966-2-1:colorspace=bt709[c];[al]alphaextract,format=gray,setparams=range=pc:colorspace=bt709[a]",
            "-map", "[c]",
        ];
        if (alpha) arguments.AddRange(["-map", "[a]"]);
        arguments.AddRange(
        [
            "-fps_mode", "passthrough",
            "-c:v", Encoder,
            // Constant quality: a CRF with no target bitrate.
            "-crf", Text(Crf(quality)), "-b:v", "0",
            "-cpu-used", "6",
            "-row-mt", "1",
            "-lag-in-frames", "0",
            "-loop", Text(loops),
            "-f", "avif",
            "-progress", "pipe:1",
            output,
        ]);
        return arguments;
    }

    /// <summary>A 1 (worst) to 100 (best) quality setting, mapped to libaom's 63 to 0 CRF range.</summary>
    internal static int Crf(int quality) => ((100 - Math.Clamp(quality, 1, 100)) * 63 + 50) / 100;

    /// <summary>How long a frame is shown, in seconds; a frame without a delay counts as a tenth of a second.</summary>
    private static double Seconds(IMagickImage<byte> frame) => frame.AnimationDelay != 0
        ? (double)frame.AnimationDelay / (frame.AnimationTicksPerSecond > 0 ? frame.AnimationTicksPerSecond : 100)
        : .1;

    private static string Text(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>A best-effort temporary-file cleanup. Nothing depends on it succeeding.</summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
