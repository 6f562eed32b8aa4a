using System.Text.Json;

using Pelritor.Core.Presets;
using Pelritor.Core.Profiles;
using Pelritor.Core.Settings;

namespace Pelritor.Core.Gallery;

/// <summary>
/// A preset file as exported for others to import from the gallery, with the check result
/// shown to the user before anything is written.
/// </summary>
public sealed record GalleryExportFile(
	byte[] Json,
	IReadOnlyList<Preset> Presets,
	PresetCheckResult Check);

/// <summary>
/// Assembles a <see cref="PresetBundle"/> for the app's "Export preset…" command from the
/// chosen presets, the presets a chosen plan or toolbar profile runs, and the profile itself.
/// </summary>
public static class GalleryExport
{
	/// <summary>
	/// Builds the export for <paramref name="chosen"/> from the loaded library.
	/// </summary>
	/// <remarks>
	/// The presets are prepared for sharing here, on the loaded library, so callers pass
	/// them as loaded.
	/// </remarks>
	public static GalleryExportFile Build(
		IReadOnlyList<Preset> library,
		IEnumerable<Preset> chosen,
		ToolbarProfile? profile,
		string? language = null)
	{
		var requested = chosen.Select(p => p.Id).ToHashSet(StringComparer.Ordinal);
		if (profile is not null)
			requested.UnionWith(profile.PresetIds.Concat(profile.BackPresetIds ?? []));

		// Chosen plans come with the presets they run.
		foreach (var plan in library.Where(p => p.IsGroup && requested.Contains(p.Id)).ToList())
			requested.UnionWith(plan.SubPresetIds);

		var presets = library.Where(p => requested.Contains(p.Id)).ToList();

		var bundle = new PresetBundle
		{
			SettingsSchema = 94,
			Language = language is not null && SharedPresetFolderCheck.Languages.Contains(language) ? language : null,
			Presets = presets.Select(p => p.ForSharing()).ToList(),
			Profiles = profile is null ? new() : [profile.Clone()],
		};

		var json = JsonSerializer.SerializeToUtf8Bytes(bundle, PelritorJsonContext.Default.PresetBundle);
		return new GalleryExportFile(json, presets, SharedBundleCheck.Check(json));
	}

	/// <summary>Writes the built file to <paramref name="path"/>.</summary>
	public static void Save(string path, GalleryExportFile file) => File.WriteAllBytes(path, file.Json);
}
