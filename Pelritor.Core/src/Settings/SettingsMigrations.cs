using Pelritor.Core.Presets;
using Pelritor.Core.Profiles;

namespace Pelritor.Core.Settings;

/// <summary>Brings presets and toolbars saved by an older version up to the current shape.</summary>
public static class SettingsMigrations
{
	/// <summary>Gives every toolbar saved before the donut had a back its (empty) back face.</summary>
	public static void AddBackFaces(List<Preset> presets, List<ToolbarProfile> profiles)
	{
		foreach (var profile in profiles)
			profile.BackPresetIds ??= [];
	}
}
