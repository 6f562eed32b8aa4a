using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Pelritor.Core.Presets;
using Pelritor.Core.Profiles;
using Pelritor.Core.Settings;

namespace Pelritor.Core.Gallery;

/// The outcome of installing one shared bundle.
public sealed record GalleryInstallResult(IReadOnlyList<Preset> Presets, ToolbarProfile? Profile, IReadOnlyList<PresetCheckError> Errors)
{
    public bool Ok => Errors.Count == 0;
}

/// Adds one gallery bundle to the local library next to what is already
/// there, under fresh ids and a name nobody has.
public static class GalleryInstaller
{
    /// Check the exact bytes the gallery listed (`sha256` is its hash), then
    /// add what is valid. Nothing is saved when any of it does not check out.
    /// `gallery` names the register when it front a fork, so the installed
    /// preset can be told apart from the site's own.
    public static GalleryInstallResult Install(UserDataStore store, ReadOnlySpan<byte> json, string sha256, Func<Preset, string> presetName, Func<ToolbarProfile, string> profileName, string? gallery = null)
    {
        if (!string.Equals(Convert.ToHexStringLower(SHA256.HashData(json)), sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            return Failed("install.sha256", "is not the file the gallery lists (its SHA-256 differs)");

        var check = SharedBundleCheck.Check(json);
        if (!check.Ok || check.Bundle is not PresetBundle bundle)
            return new GalleryInstallResult([], null, check.Errors);

        foreach (var preset in bundle.Presets)
            preset.Image.ForgetBackdropPictures();
        SettingsMigrations.AddBackFaces(bundle.Presets, bundle.Profiles);

        // Fresh ids that no local preset has.
        var ids = new HashSet<string>(store.Presets.Select(p => p.Id), StringComparer.Ordinal);
        var rename = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var preset in bundle.Presets)
        {
            string id;
            do id = Preset.NewId(); while (!ids.Add(id));
            rename[preset.Id] = id;
            preset.Id = id;
        }

        var names = store.Presets.Select(presetName).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        foreach (var preset in bundle.Presets)
        {
            preset.Gallery = gallery;
            preset.SubPresetIds = [.. preset.SubPresetIds.Select(id => rename.GetValueOrDefault(id, id))];

            // Rename rather than overwrite: someone may already have a preset
            // with this name, and that one is theirs.
            var name = Unique(presetName(preset), names);
            if (name != presetName(preset))
            {
                preset.Name = name;
                preset.NameKey = null;
            }

            names.Add(name);
        }

        var profile = bundle.Profiles.FirstOrDefault();
        if (profile is not null)
        {
            var used = store.Profiles.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
            do profile.Id = Guid.NewGuid().ToString("N")[..12]; while (used.Contains(profile.Id));

            profile.PresetIds = [.. profile.PresetIds.Select(id => rename.GetValueOrDefault(id, id))];
            profile.BackPresetIds = [.. (profile.BackPresetIds ?? []).Select(id => rename.GetValueOrDefault(id, id))];

            var uniqueName = Unique(profileName(profile), store.Profiles.Select(profileName).ToHashSet(StringComparer.CurrentCultureIgnoreCase));
            if (uniqueName != profileName(profile))
            {
                profile.Name = uniqueName;
                profile.NameKey = null;
            }
        }

        store.Presets.AddRange(bundle.Presets);
        if (profile is not null)
            store.Profiles.Add(profile);
        store.SaveLibrary();

        return new GalleryInstallResult(bundle.Presets, profile, []);
    }

    internal static string Unique(string name, IReadOnlySet<string> taken)
    {
        if (!taken.Contains(name))
            return name;

        for (var copy = 2; ; copy++)
        {
            var candidate = $"{name} ({copy})";
            if (!taken.Contains(candidate))
                return candidate;
        }
    }

    private static GalleryInstallResult Failed(string code, string message) =>
        new([], null, [new PresetCheckError(code, "preset.json", "", message)]);
}
