/*
 * Strips formats the registry marks as not user-visible from saved presets and toolbar profiles,
 * editing both lists in place and returning whether anything changed. Presets are removed first,
 * so their ids can then be dropped from group presets and from each profile that survives.
 */
using Pelritor.Core.Formats;
using Pelritor.Core.Profiles;

namespace Pelritor.Core.Presets;

/// <summary>Removes formats that are not user-visible from user presets and toolbars.</summary>
public static class ProductFormatPolicy
{
    public static bool Sanitize(List<Preset> presets, List<ToolbarProfile> profiles)
    {
        // Only non-group presets whose format is found with UserVisible false are collected; a
        // format the registry does not find is kept. Ids match case-insensitively.
        var removedPresets = presets
            .Where(p => !p.IsGroup && FormatRegistry.FindById(p.TargetFormat) is { UserVisible: false })
            .Select(p => p.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var changed = presets.RemoveAll(p => removedPresets.Contains(p.Id)) > 0;
        foreach (var group in presets.Where(p => p.IsGroup))
            changed |= group.SubPresetIds.RemoveAll(removedPresets.Contains) > 0;

        // The loop runs over a copy because it removes profiles from the original list.
        foreach (var profile in profiles.ToList())
        {
            var implicitExtensions = profile.Extensions.Count > 0;
            var removedExtensions = profile.Extensions.RemoveAll(@extension => FormatRegistry.FindByExtension(@extension) is { UserVisible: false });
            changed |= removedExtensions > 0;
            // A profile is dropped when its id is "hwp", or when it had extensions and this pass
            // emptied them; a profile that began with no extensions is kept.
            if (profile.Id.Equals("hwp", StringComparison.OrdinalIgnoreCase) || (implicitExtensions && removedExtensions > 0 && profile.Extensions.Count == 0))
            {
                profiles.Remove(profile);
                changed = true;
            }
            else
            {
                changed |= profile.PresetIds.RemoveAll(removedPresets.Contains) > 0;
            }
        }
        return changed;
    }
}
