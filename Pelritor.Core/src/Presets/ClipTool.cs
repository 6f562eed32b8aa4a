using System.Collections.Generic;
using System.Linq;
using Pelritor.Core.Conversion;

namespace Pelritor.Core.Presets;

/// <summary>
/// Trim mode is an ordinary actioner — the tool itself — not a conversion:
/// there is no target format of its own. Picking it on a file submits a normal
/// job with the range it was told.
///
/// It runs the same preset a rule runs, so a trim joins into a chain like any
/// other step. It writes the container it was fed when one step can cut it: a
/// clip of a .webm is a .webm. A video that cannot be cut in its own format is
/// turned into mp4, and a sound that cannot be comes out as mp3.
/// </summary>
public static class ClipTool
{
    /// What a video asks for when its own format has no cutting lane in this build.
    public const string FallbackTarget = "mp4";

    /// What a sound asks for when it has no cutting lane either.
    public const string SoundFallbackTarget = "mp3";

    /// The only converter that may write a sound's cut in one step.
    private const string ClipEngine = "ffmpeg";

    /// Whether the source format is a sound.
    public static bool IsSound(string? sourceFormat) =>
        Formats.FormatRegistry.FindById(sourceFormat)?.Category == Formats.FormatCategory.Audio;

    /// The format a file's clip asks for: its own format when one step writes it,
    /// else <see cref="SoundFallbackTarget"/> for a sound and <see cref="FallbackTarget"/> for the rest.
    public static string TargetFor(string? sourceFormat, RoutePlanner planner) =>
        WritesInOneStep(sourceFormat, sourceFormat, planner) ? sourceFormat!
        : IsSound(sourceFormat) ? SoundFallbackTarget
        : FallbackTarget;

    /// Whether a video or animation can be cut in one step to its target format.
    public static bool CanCut(string? sourceFormat, RoutePlanner planner) =>
        Formats.FormatRegistry.FindById(sourceFormat)?.Category
            is Formats.FormatCategory.Video or Formats.FormatCategory.Animation
        && WritesInOneStep(sourceFormat, TargetFor(sourceFormat, planner), planner);

    private static bool WritesInOneStep(string? from, string to, RoutePlanner planner)
    {
        var route = planner.Plan(from, to, motionPhoto: false, frames: false);
        return route is { Steps.Count: 1 }
               && (!IsSound(from) || route.Steps[0].Converter.Id == ClipEngine);
    }

    /// The preset to submit for one clip: the tool's own preset, turned into a
    /// conversion to the target format with the clip on it.
    public static Preset ConversionOf(Preset tool, string targetFormat, ClipRange clip) =>
        ConversionOf(tool, targetFormat, ClipEdit.Of(clip));

    public static Preset ConversionOf(Preset tool, string targetFormat, ClipEdit clip)
    {
        var preset = tool.Clone();
        preset.Kind = PresetKind.Convert;
        preset.Tool = null;
        preset.SubPresetIds = new List<string>();
        preset.TargetFormat = targetFormat;
        preset.Media.SaveEveryFrame = false;
        preset.Media.ExtractMotionPhoto = false;
        preset.Media.LivePhoto = LivePhotoKind.None;
        preset.Media.Clip = clip.Clone();
        return preset;
    }
}
