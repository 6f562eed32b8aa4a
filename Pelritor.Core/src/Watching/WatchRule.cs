using Pelritor.Core.Presets;

namespace Pelritor.Core.Watching;

/// <summary>What happens to a watched file's original once it is converted.</summary>
public enum AfterConversion { Keep, Move, Trash }

/// <summary>A watched folder: files landing in it are converted with one preset.</summary>
public sealed class WatchRule
{
	public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];

	public bool Enabled { get; set; } = true;

	public string Folder { get; set; } = "";

	public string PresetId { get; set; } = "";

	public bool IncludeSubfolders { get; set; }

	/// <summary>Where the results go; null puts them in a "converted" folder inside the watched one.</summary>
	public string? OutputFolder { get; set; }

	public AfterConversion Originals { get; set; }

	/// <summary>Patterns (such as *.png) a file must match to be converted; null or empty takes every file.</summary>
	public List<string>? Include { get; set; }

	/// <summary>The results' names; null keeps the preset's own.</summary>
	public string? FileNamePattern { get; set; }

	public List<RenameStep>? Renames { get; set; }

	/// <summary>The folder the results go to.</summary>
	public string ResolvedOutputFolder =>
		string.IsNullOrWhiteSpace(OutputFolder) ? Path.Combine(Folder, "converted") : OutputFolder;

	/// <summary>The folder the originals are moved to when <see cref="Originals"/> is Move.</summary>
	public string OriginalsFolder => Path.Combine(Folder, "originals");
}
