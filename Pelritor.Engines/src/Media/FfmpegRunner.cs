using System.Globalization;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Media;

/// <summary>
/// Runs FFmpeg and reads the <c>-progress pipe:1</c> lines it writes, telling the caller how many
/// seconds of output are done.
/// </summary>
internal static class FfmpegRunner
{
    /// <summary>A run that writes nothing for this long has hung.</summary>
    private static readonly TimeSpan DefaultStall = TimeSpan.FromMinutes(5);

    public static Task<ProcessResult> RunAsync(string ffmpeg, IEnumerable<string> arguments,
        Action<double>? progress = null, CancellationToken cancellationToken = default, TimeSpan? stall = null) =>
        ProcessRunner.RunAsync(ffmpeg, arguments, Timeout.InfiniteTimeSpan, cancellationToken, null, null,
            line => Report(line, progress), stall ?? DefaultStall);

    /// <summary>An <c>out_time_us</c> (or the older, misnamed <c>out_time_ms</c>) line, handed on in seconds.</summary>
    private static void Report(string line, Action<double>? progress)
    {
        if (progress is null)
            return;
        var separator = line.IndexOf('=');
        if (separator < 0 || line[..separator] is not ("out_time_us" or "out_time_ms"))
            return;
        if (long.TryParse(line.AsSpan(separator + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var micro) && micro >= 0)
            progress(micro / 1_000_000d);
    }

    /// <summary>The last few lines of what FFmpeg said on its error output, on one line.</summary>
    public static string Summarize(string standardError)
    {
        var lines = standardError.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !line.StartsWith("frame=", StringComparison.Ordinal) && !line.StartsWith("size=", StringComparison.Ordinal))
            .TakeLast(3);
        var text = string.Join(" ", lines);
        return text.Length > 500 ? text[^500..] : text;
    }
}
