/*
 * Which files a preset can run on in this build: a format is usable when the converters that can
 * run here plan a route from it to the preset's target. When none is, Check says why: an engine
 * to set up, or no route at all.
 */
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;

namespace Pelritor.App.Services;

/// <summary>How a preset can be used: usable, waiting for an engine to be set up (it can still be
/// placed), or not at all.</summary>
public enum PresetUse { Usable, NeedsEngine, Unusable }

public sealed class PresetAvailability(ConverterCatalog catalog, ILocalizer loc)
{
    /// <summary>The formats among <paramref name="formats"/> the preset turns into its target with the converters that can run.</summary>
    public IReadOnlyList<FileFormat> UsableFormats(Preset preset, IEnumerable<FileFormat> formats)
    {
        var planner = new RoutePlanner(catalog.All.Where(c => catalog.StatusOf(c).IsAvailable));
        return formats.Where(f => Reaches(planner, preset, f.Id)).ToList();
    }

    /// <summary>Why the preset can run on none of <paramref name="formats"/>, spelled out; null when it can run on some.</summary>
    public string? Check(Preset preset, IReadOnlyList<FileFormat> formats)
    {
        if (UsableFormats(preset, formats).Count > 0)
            return null;
        // With every converter, those that cannot run here are the engines it waits for.
        var all = catalog.Planner();
        var missing = formats
            .Select(f => Route(all, preset, f.Id))
            .OfType<Route>()
            .SelectMany(r => r.Steps.Select(s => s.Converter))
            .Where(c => !catalog.StatusOf(c).IsAvailable)
            .Select(c => c.DisplayName)
            .Distinct()
            .ToList();
        var target = preset.TargetFormat == "*" ? preset.TargetFormat : FormatRegistry.Get(preset.TargetFormat).DisplayName;
        return missing.Count > 0
            ? loc.Format("presets.needs_engine", string.Join(", ", missing))
            : loc.Format("presets.unreachable", target);
    }

    /// <summary>Whether a file of <paramref name="from"/> can be run through the preset.</summary>
    private static bool Reaches(RoutePlanner planner, Preset preset, string from) =>
        preset.TargetFormat == "*" || from == preset.TargetFormat || Route(planner, preset, from) is not null;

    private static Route? Route(RoutePlanner planner, Preset preset, string from) =>
        planner.Plan(from, preset.TargetFormat, preset.SavesFramesOf(from), false, preset.ExtractsMotionOf(from),
            preset.MakesLivePhotoOf(from), preset.RecognizesTextOf(from), preset.CaptionsVideo(from), preset.TranslatesDocument(from));
}
