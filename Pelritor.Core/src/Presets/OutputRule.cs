using System.Text.Json.Serialization;

namespace Pelritor.Core.Presets;

/// <summary>Where a preset's results go, what they are called, and what happens to the originals.</summary>
public sealed class OutputRule
{
	[JsonConverter(typeof(LenientEnumJsonConverter<OutputLocation>))]
	public OutputLocation Location { get; set; } = OutputLocation.SameFolder;

	/// <summary>Ask where to save each time the preset runs.</summary>
	public bool AskEveryTime { get; set; }

	/// <summary>The folder made beside the source, for <see cref="OutputLocation.Subfolder"/>.</summary>
	public string SubfolderName { get; set; } = "converted";

	/// <summary>Use the subfolder only when the run has several files.</summary>
	public bool SubfolderOnlyForSeveralFiles { get; set; }

	/// <summary>The one folder every result goes to, for <see cref="OutputLocation.CustomFolder"/>.</summary>
	public string? CustomFolder { get; set; }

	/// <summary>The folder whose layout below it is kept inside <see cref="CustomFolder"/>; empty keeps none.</summary>
	public string? KeepFoldersFrom { get; set; }

	/// <summary>The result's name, with {name}, {ext}, {preset}, {date}, {time} and {index} filled in.</summary>
	public string FileNamePattern { get; set; } = "{name}";

	/// <summary>Find-and-replace steps run over the name, in order.</summary>
	public List<RenameStep> Renames { get; set; } = [];

	[JsonConverter(typeof(LenientEnumJsonConverter<ConflictPolicy>))]
	public ConflictPolicy Conflict { get; set; } = ConflictPolicy.Rename;

	/// <summary>Give the result the source's dates.</summary>
	public bool KeepDates { get; set; }

	/// <summary>Pack the results into one zip.</summary>
	public bool ZipResult { get; set; }

	/// <summary>Keep a result only when it is smaller than its source.</summary>
	public bool OnlyIfSmaller { get; set; }

	/// <summary>Write the result in place of the original.</summary>
	public bool ReplaceOriginal { get; set; }

	/// <summary>Send the original to the Trash once its result is saved.</summary>
	public bool TrashOriginalAfterConvert { get; set; }

	/// <summary>Copy to folder moves rather than copies.</summary>
	public bool MoveInsteadOfCopy { get; set; }

	/// <summary>The exact file the user chose when asked where to save; null when not asked.</summary>
	[JsonIgnore]
	public string? ConfirmedPath { get; set; }

	public OutputRule Clone()
	{
		var copy = (OutputRule)MemberwiseClone();
		copy.Renames = Renames.Select(r => r.Clone()).ToList();
		return copy;
	}
}

/// <summary>How a rename step finds what it replaces.</summary>
public enum RenameKind { Text, Regex }

/// <summary>One find-and-replace over an output's name.</summary>
public sealed class RenameStep
{
	[JsonConverter(typeof(LenientEnumJsonConverter<RenameKind>))]
	public RenameKind Kind { get; set; }

	public string Find { get; set; } = "";

	public string Replace { get; set; } = "";

	/// <summary>A step with nothing to find does nothing.</summary>
	public bool IsBlank => string.IsNullOrEmpty(Find);

	public RenameStep Clone() => (RenameStep)MemberwiseClone();
}
