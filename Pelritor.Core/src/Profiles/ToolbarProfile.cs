using System.Text.Json.Serialization;
using Pelritor.Core.Presets;

namespace Pelritor.Core.Profiles;

/// <summary>
/// A toolbar: the presets the donut shows on its front (and back) for files with one of its
/// extensions. A fallback profile takes files no other profile takes.
/// </summary>
public sealed class ToolbarProfile
{
	public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];

	public string Name { get; set; } = "";

	/// <summary>The name as a text key, for a profile Pelritor ships.</summary>
	public string? NameKey { get; set; }

	/// <summary>The extensions this profile is for, without dots.</summary>
	public List<string> Extensions { get; set; } = [];

	public bool IsFallback { get; set; }

	/// <summary>The presets on the donut's front.</summary>
	public List<string> PresetIds { get; set; } = [];

	/// <summary>The presets on the donut's back; null before the profile had one.</summary>
	public List<string>? BackPresetIds { get; set; }

	[JsonConverter(typeof(LenientEnumJsonConverter<LabelShow>))]
	public LabelShow? LabelShow { get; set; }

	public double LabelScale { get; set; } = 1;

	/// <summary>Whether a file with this extension belongs here.</summary>
	public bool Matches(string extension) =>
		Extensions.Contains(extension.TrimStart('.'), StringComparer.OrdinalIgnoreCase);

	public ToolbarProfile Clone()
	{
		var copy = (ToolbarProfile)MemberwiseClone();
		copy.Extensions = [.. Extensions];
		copy.PresetIds = [.. PresetIds];
		copy.BackPresetIds = BackPresetIds is null ? null : [.. BackPresetIds];
		return copy;
	}
}
