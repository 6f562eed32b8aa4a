using System;
using System.Globalization;

namespace Pelritor.Core.Presets;

/// <summary>
/// A source range, measured from the start of the file: the part of the source
/// that becomes the output. It is fitted to a file by <see cref="Clamp"/> and
/// never made shorter than a tenth of a second.
/// </summary>
public readonly record struct ClipRange(double Start, double End)
{
    /// Shorter than a tenth of a second is a point, not a clip.
    public const double MinLength = 0.1;

    public double Length => End - Start;

    /// Puts a range in order and inside the file. No duration disables the cap.
    public static ClipRange Clamp(double start, double end, double? duration)
    {
        var upper = duration is double d && d > 0 && double.IsFinite(d) ? (double?)d : null;
        start = double.IsFinite(start) ? start : 0;
        end = double.IsFinite(end) ? end : upper ?? start + MinLength;
        if (end < start) (start, end) = (end, start);
        start = Math.Max(0, start);
        end = Math.Max(0, end);
        if (upper is { } max) { start = Math.Min(start, max); end = Math.Min(end, max); }
        if (end - start < MinLength)
        {
            end = start + MinLength;
            if (upper is { } limit && end > limit) { end = limit; start = Math.Max(0, end - MinLength); }
        }
        return new(start, end);
    }

    /// A time as m:ss.t; with an hour, the hours lead (1:03:45.6).
    public static string Display(double seconds)
    {
        var ms = double.IsFinite(seconds) && seconds > 0
            ? (long)Math.Round(seconds * 10, MidpointRounding.AwayFromZero) : 0;
        var hours = ms / 36000; var minutes = ms / 600 % 60; var secs = ms / 10 % 60; var tenth = ms % 10;
        var culture = CultureInfo.InvariantCulture;
        return hours > 0
            ? string.Create(culture, $"{hours}:{minutes:00}:{secs:00}.{tenth}")
            : string.Create(culture, $"{minutes}:{secs:00}.{tenth}");
    }

    /// Seconds in invariant digits, so ffmpeg reads them whatever the locale.
    public static string Ffmpeg(double seconds) =>
        Math.Max(0, double.IsFinite(seconds) ? seconds : 0).ToString("0.000", CultureInfo.InvariantCulture);
}
