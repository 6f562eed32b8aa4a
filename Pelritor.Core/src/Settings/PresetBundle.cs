using Pelritor.Core.Presets;
using Pelritor.Core.Profiles;

namespace Pelritor.Core.Settings;

/// <summary>Presets (and at most a toolbar) exported to a file, as the gallery shares them.</summary>
public sealed class PresetBundle
{
	public int SchemaVersion { get; set; } = 1;

	/// <summary>The settings version of the app that wrote it.</summary>
	public int? SettingsSchema { get; set; }

	/// <summary>The language the names were written in.</summary>
	public string? Language { get; set; }

	public List<Preset> Presets { get; set; } = [];

	public List<ToolbarProfile> Profiles { get; set; } = [];
}
