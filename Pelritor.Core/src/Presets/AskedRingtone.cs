/*
 * Checks whether an m4r preset asks which section of a sound file to use, and stores the chosen
 * section on a copy that no longer asks.
 */
using Pelritor.Core.Formats;

namespace Pelritor.Core.Presets;

/// <summary>What a "pick the part" ringtone preset needs: whether it asks, and the copy of the preset carrying the chosen part.</summary>
public static class AskedRingtone
{
    /// <summary>Whether the preset asks which part of the file becomes the ringtone.</summary>
    public static bool Asks(Preset preset) => preset.Media.AskRingtonePart && preset.TargetFormat == "m4r" && !preset.IsGroup && !preset.IsTool;

    /// <summary>Whether the file is sound — by its registry format, audio only, never by its name.</summary>
    public static bool IsSound(string path) => FormatRegistry.Detect(path)?.Category == FormatCategory.Audio;

    /// <summary>The copy of the preset carrying the chosen part: where it starts, at least 0, and how long it lasts,
    /// 1 to 40 seconds; a value that is not a number falls back to 0 and 30.</summary>
    public static Preset Apply(Preset preset, double start, double length)
    {
        var copy = preset.Clone();
        // A start of -3 becomes 0 and a length of 60 becomes 40. An infinite or NaN start becomes
        // 0 and such a length becomes 30, so the copy always carries a section in range.
        copy.Media.RingtoneStart = double.IsFinite(start) ? Math.Max(0, start) : 0;
        copy.Media.RingtoneLength = double.IsFinite(length) ? Math.Clamp(length, 1, 40) : 30;
        copy.Media.AskRingtonePart = false;
        return copy;
    }
}
