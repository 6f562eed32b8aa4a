/*
 * SubtitleTime.cs — timestamp formatting & parsing helpers.
 */

using System;
using System.Globalization;

namespace Pelritor.Engines.Subtitles;

/// <summary>
/// Converts subtitle timestamps between text and TimeSpan: From builds one from captured digit
/// groups, and the three formatters clamp negatives to zero and round before splitting into fields.
/// </summary>
internal static class SubtitleTime
{
    public static TimeSpan From(string hours, string minutes, string seconds, string fraction)
    {
        int millis = 0;
        if (!string.IsNullOrEmpty(fraction))
        {
            // The fraction is read as decimal digits of a second, so "5" gives 500 ms and "05"
            // gives 50 ms.
            millis = (int)Math.Round(double.Parse("0." + fraction, CultureInfo.InvariantCulture) * 1000);
        }
        return new TimeSpan(0, Number(hours), Number(minutes), Number(seconds), millis);
    }

    /// <summary>
    /// Empty text counts as zero.
    /// </summary>
    private static int Number(string text) => text.Length == 0 ? 0 : int.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>Format as HH:MM:SS,mmm (SRT) or HH:MM:SS.mmm.</summary>
    public static string Milliseconds(TimeSpan time, char separator)
    {
        var ms = (long)Math.Round(Math.Max(0, time.TotalMilliseconds));
        // Hours are total hours, at least two digits, never wrapped at 24.
        return string.Create(CultureInfo.InvariantCulture, $"{ms / 3600000:00}:{ms / 60000 % 60:00}:{ms / 1000 % 60:00}{separator}{ms % 1000:000}");
    }

    /// <summary>Format as H:MM:SS.cc (ASS/SSA, centiseconds).</summary>
    public static string Centiseconds(TimeSpan time)
    {
        var cs = (long)Math.Round(Math.Max(0, time.TotalMilliseconds) / 10);
        // For example, 3723456 ms rounds to 372346 cs, giving "1:02:03.46".
        return string.Create(CultureInfo.InvariantCulture, $"{cs / 360000}:{cs / 6000 % 60:00}:{cs / 100 % 60:00}.{cs % 100:00}");
    }

    /// <summary>Format as MM:SS.cc (LRC).</summary>
    public static string Lrc(TimeSpan time)
    {
        var cs = (long)Math.Round(Math.Max(0, time.TotalMilliseconds) / 10);
        // Minutes are not wrapped at 60, so 75 minutes renders as "75:00.00".
        return string.Create(CultureInfo.InvariantCulture, $"{cs / 6000:00}:{cs / 100 % 60:00}.{cs % 100:00}");
    }
}
