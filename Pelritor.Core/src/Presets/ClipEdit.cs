using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Pelritor.Core.Presets;

/// <summary>
/// A composed clip edit: several ranges of the source laid end to end — cuts in
/// the middle, mid-clip mutes, and trimmed ends. <see cref="ClipRange"/> stays as
/// the two-handle value; this is what is used once a file has real edits on it.
///
/// One range is a plain cut. Several is a cut/silence plan.
/// </summary>
public sealed class ClipEdit
{
    public List<ClipPart> Parts { get; set; } = [];

    /// The music that sits under the edited video, if any.
    public ClipMusic? Music { get; set; }

    /// Fades at the ends of the resulting video, in seconds. They follow the
    /// edits — the intro fade and the outro fade, not a fade either side of a cut.
    public const double MaxFade = 10;

    public double FadeIn { get; set; }
    public double FadeOut { get; set; }

    /// What the clip will be, in the edited clock.
    [JsonIgnore]
    public double Length => Parts.Sum(p => p.Length);

    /// The first second that comes from the source.
    [JsonIgnore]
    public double Start => Parts.FirstOrDefault(p => !p.Blank)?.Start ?? 0;

    /// The last second that comes from the source.
    [JsonIgnore]
    public double End => Parts.LastOrDefault(p => !p.Blank)?.End ?? 0;

    /// An edit with nothing to say: one plain source range, no fades and no music.
    [JsonIgnore]
    public bool IsPlainCut =>
        Parts.Count == 1 && Parts[0].IsPlain && Fade(FadeIn) == 0 && Fade(FadeOut) == 0 && Music == null;

    /// A requested fade, in seconds, kept between zero and <see cref="MaxFade"/>.
    public static double Fade(double seconds) =>
        double.IsFinite(seconds) ? Math.Clamp(seconds, 0, MaxFade) : 0;

    public static ClipEdit Of(ClipRange range) => new()
    {
        Parts = new(1) { new() { Start = range.Start, End = range.End } }
    };

    public ClipEdit Clone() => new()
    {
        Parts = Parts.Select(p => p.Clone()).ToList(), FadeIn = FadeIn, FadeOut = FadeOut, Music = Music?.Clone()
    };

    /// <summary>
    /// The edit, fitted to a file with this much. A clip drawn for a long file
    /// cut back to one whose video is shorter is still a clip.
    ///
    /// Parts are put back in order without crossing, clipped to the file, and
    /// dropped when less than a tenth of a second survives. Blanks never decide
    /// where a kept piece starts: they are part of a cut, not a source time.
    /// </summary>
    public ClipEdit Clamped(double? duration)
    {
        var upper = duration is double d && d > 0 && double.IsFinite(d) ? (double?)d : null;
        var kept = new List<ClipPart>();
        var sound = 0.0;
        foreach (var p in Parts)
        {
            if (!double.IsFinite(p.Start) || !double.IsFinite(p.End)) continue;
            var start = Math.Max(p.Start, p.Blank ? p.Start : sound);
            var end = p.End;
            if (upper is { } u) { start = Math.Min(start, u); end = Math.Min(end, u); }
            start = Math.Max(0, start);
            if (end - start < 0.1) continue;
            kept.Add(new() { Start = start, End = end, Blank = p.Blank, Volume = p.Muted ? p.Volume : p.PlayVolume, Muted = p.Muted, Speed = p.PlaySpeed });
            if (!p.Blank) sound = end;
        }
        if (!kept.Any(p => !p.Blank)) throw new InvalidOperationException("The clip has no part of the video left.");
        while (kept[0].Blank) kept.RemoveAt(0);
        while (kept[^1].Blank) kept.RemoveAt(kept.Count - 1);
        var clipped = new ClipEdit { Parts = kept };
        var half = clipped.Length / 2;
        clipped.FadeIn = Math.Min(Fade(FadeIn), half);
        clipped.FadeOut = Math.Min(Fade(FadeOut), half);
        if (Music is { } music && music.Path is { Length: > 0 } && double.IsFinite(music.Offset)
            && double.IsFinite(music.From) && double.IsFinite(music.Length))
        {
            var fitted = music.Clone();
            fitted.Offset = Math.Max(0, fitted.Offset);
            fitted.From = Math.Clamp(fitted.From, 0, Math.Max(0, fitted.Length));
            fitted.Volume = fitted.PlayVolume;
            if (fitted.PlayLength(clipped.Length) >= 0.1) clipped.Music = fitted;
        }
        return clipped;
    }

    /// What is left once everything before this moment of the clip is gone. The
    /// part where the seek lands comes out whole; every cut behind it is still there.
    public ClipEdit From(double seconds)
    {
        var kept = new ClipEdit { FadeOut = FadeOut };
        if (Music != null)
        {
            var music = Music.Clone();
            var added = Math.Max(0, seconds - music.Offset);
            music.From += added;
            music.Offset = Math.Max(0, music.Offset - Math.Max(0, seconds));
            kept.Music = music;
        }
        double passed = 0;
        var at = Math.Max(0, seconds);
        foreach (var part in Parts)
        {
            var length = part.Length;
            if (passed + length <= at) { passed += length; continue; }
            var cut = part.Clone();
            if (passed < at) cut.Start += (at - passed) * part.PlaySpeed;
            kept.Parts.Add(cut);
            passed += length;
        }
        kept.FadeIn = Math.Max(0, Fade(FadeIn) - Math.Max(0, seconds));
        return kept;
    }

    /// Where this moment in the clip is in the source — for a one-step seek.
    public double SourceTimeAt(double seconds)
    {
        var passed = 0.0;
        foreach (var part in Parts)
        {
            var length = part.Length;
            if (seconds <= passed + length) return part.Start + Math.Max(0, seconds - passed) * part.PlaySpeed;
            passed += length;
        }
        return Parts.Count > 0 ? Parts[^1].End : 0;
    }

    /// Where the first source moment at or after <paramref name="sourceTime"/>
    /// is on the clip's own clock. For the marks drawn under the seek bar.
    public double ClipTimeAt(double sourceTime)
    {
        var passed = 0.0;
        foreach (var part in Parts)
        {
            if (sourceTime < part.Start) return passed;
            if (sourceTime <= part.End) return passed + (sourceTime - part.Start) / part.PlaySpeed;
            passed += part.Length;
        }
        return passed;
    }
}
