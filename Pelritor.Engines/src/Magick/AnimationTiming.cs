using System;
using System.Collections.Generic;
using ImageMagick;

namespace Pelritor.Engines.Magick;

/// <summary>
/// Speed changes for animated pictures.
/// </summary>
internal static class AnimationTiming
{
    /// <summary>Shortest delay a kept frame plays for.</summary>
    public const int MinDelayMs = 20;

    /// <summary>Ticks per second used when a frame or target gives none.</summary>
    private const int ShortDelayShownMs = 100;

    /// <summary>Largest delay written when ticks are hundredths of a second.</summary>
    private const int MaxHundredths = ushort.MaxValue;

    /// <summary>
    /// Ticks per second for the target: milliseconds for WebP, APNG and AVIF, hundredths otherwise.
    /// </summary>
    public static int TicksPerSecond(string targetFormat) =>
        targetFormat is "webp" or "apng" or "avif" ? 1000 : ShortDelayShownMs;

    /// <summary>
    /// Frames with their delays divided by <paramref name="speed"/>, total length preserved: each
    /// frame's start time is rounded to whole ticks and it plays until the next kept frame starts.
    /// A frame starting less than the minimum delay after the previous kept one is dropped, so the
    /// picture may then have fewer frames.
    /// </summary>
    public static List<IMagickImage<byte>> ChangeSpeed(
        IReadOnlyList<IMagickImage<byte>> frames, double speed, string targetFormat)
    {
        if (frames.Count < 2 || !double.IsFinite(speed) || speed <= 0 || speed == 1)
        {
            return [.. frames];
        }

        var ticksPerSecond = TicksPerSecond(targetFormat);
        var minTicks = MinDelayMs * ticksPerSecond / 1000;

        var startMs = new double[frames.Count + 1];
        for (var i = 0; i < frames.Count; i++)
        {
            startMs[i + 1] = startMs[i] + DelayMs(frames[i]) * ticksPerSecond / 1000.0 / speed;
        }

        var kept = new List<(int Frame, long Start)>();
        for (var i = 0; i < frames.Count; i++)
        {
            var start = (long)Math.Round(startMs[i], MidpointRounding.AwayFromZero);
            if (kept.Count == 0 || start - kept[^1].Start >= minTicks)
            {
                kept.Add((i, start));
            }
        }

        var total = (long)Math.Round(startMs[^1], MidpointRounding.AwayFromZero);
        if (kept.Count > 1 && total - kept[^1].Start < minTicks)
        {
            kept.RemoveAt(kept.Count - 1);
        }

        var timed = new List<IMagickImage<byte>>(kept.Count);
        for (var i = 0; i < kept.Count; i++)
        {
            var frame = frames[kept[i].Frame];
            var end = i + 1 < kept.Count ? kept[i + 1].Start : total;
            var length = Math.Max(minTicks, end - kept[i].Start);
            frame.AnimationTicksPerSecond = ticksPerSecond;
            frame.AnimationDelay = (uint)(ticksPerSecond == ShortDelayShownMs
                ? Math.Min(length, MaxHundredths)
                : Math.Min(length, int.MaxValue));
            timed.Add(frame);
        }

        return timed;
    }

    private static double DelayMs(IMagickImage<byte> frame)
    {
        var ticks = frame.AnimationTicksPerSecond > 0 ? frame.AnimationTicksPerSecond : ShortDelayShownMs;
        var ms = frame.AnimationDelay * 1000.0 / ticks;

        // Delays of 10 ms or less are played as 100 ms.
        return ms <= 10 ? 100 : ms;
    }
}
