/*
 * Picks the first hardware encoder candidate for a codec whose trial FFmpeg run succeeds, trying
 * candidates in order. Probe results live for the whole process. The cache key includes the
 * binary's modification time, so a replaced FFmpeg is probed again.
 */
namespace Pelritor.Engines.Media;

using System.Collections.Concurrent;

using Pelritor.Engines.Infrastructure;

using Microsoft.Extensions.Logging;

/// <summary>
/// Checks that a hardware encoder really works on this machine.
/// </summary>
/// <remarks>
/// Being compiled into FFmpeg is not enough, so the encoder is actually run, under a timeout so a driver that hangs
/// does not hang the conversion. The verdict is cached per (binary, encoder, rate control, bit depth).
/// </remarks>
internal static class HardwareProbe
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    private static readonly ConcurrentDictionary<string, Lazy<Task<bool>>> Results = new();

    public static async Task<HardwareEncoder?> SelectAsync(string ffmpeg, string codec, bool tenBit,
        IReadOnlySet<string> encoders, ILogger logger, CancellationToken cancellationToken)
    {
        // On Linux, the render node's presence is passed to candidate selection, and on other
        // platforms it is always false.
        bool dri = HardwareVideo.Current == HostPlatform.Linux && File.Exists("/dev/dri/renderD128");

        foreach (var candidate in HardwareVideo.Candidates(codec, HardwareVideo.Current, encoders, dri))
        {
            // Cancellation abandons only this caller's wait, while the shared probe keeps running
            // and its cached result serves later callers.
            if (await WorksAsync(ffmpeg, candidate, tenBit, logger).WaitAsync(cancellationToken))
            {
                return candidate;
            }
        }

        return null;
    }

    internal static Task<bool> WorksAsync(string ffmpeg, HardwareEncoder encoder, bool tenBit, ILogger logger)
    {
        var key = ffmpeg + '|' + File.GetLastWriteTimeUtc(ffmpeg).Ticks + '|' + encoder.Name + '|' + encoder.RateControl + '|' + (tenBit ? 10 : 8);

        // Lazy makes concurrent first callers share one probe task instead of each launching
        // FFmpeg.
        return Results.GetOrAdd(key, _ => new Lazy<Task<bool>>(() => ProbeAsync(ffmpeg, encoder, tenBit, logger))).Value;
    }

    private static async Task<bool> ProbeAsync(string ffmpeg, HardwareEncoder encoder, bool tenBit, ILogger logger)
    {
        int bits = tenBit ? 10 : 8;

        try
        {
            // Only exit code 0 within Timeout counts as working, and a timeout or launch failure
            // lands in the catch below.
            var result = await ProcessRunner.RunAsync(ffmpeg, HardwareVideo.ProbeArguments(encoder, tenBit), Timeout);

            if (result.ExitCode == 0)
            {
                logger.LogInformation("Hardware encoder {Encoder} ({RateControl}, {Bits}-bit) works",
                    encoder.Name, encoder.RateControl, bits);

                return true;
            }

            logger.LogInformation("Hardware encoder {Encoder} ({RateControl}, {Bits}-bit) is not usable: {Reason}",
                encoder.Name, encoder.RateControl, bits, FfmpegRunner.Summarize(result.StandardError));

            return false;
        }
        catch (Exception exception) when (
            exception is TimeoutException or InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            logger.LogInformation("Hardware encoder {Encoder} ({RateControl}, {Bits}-bit) is not usable: {Reason}",
                encoder.Name, encoder.RateControl, bits, exception.Message);

            return false;
        }
    }
}
