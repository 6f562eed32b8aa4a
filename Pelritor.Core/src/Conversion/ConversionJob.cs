using Pelritor.Core.Presets;

namespace Pelritor.Core.Conversion;

/// <summary>Where a whole job stands.</summary>
public enum JobState { Queued, Running, Completed, CompletedWithErrors, Failed, Cancelled }

/// <summary>One run of a preset over the files it was given, with a row per file.</summary>
public sealed class ConversionJob
{
	public string Id { get; init; } = Guid.NewGuid().ToString("N")[..12];

	public DateTime CreatedAt { get; init; } = DateTime.Now;

	public required Preset Preset { get; init; }

	/// <summary>The preset's name as the user saw it.</summary>
	public string PresetDisplayName { get; init; } = "";

	public JobState State { get; set; } = JobState.Queued;

	public IReadOnlyList<string> Sources { get; init; } = [];

	public List<FileResult> Files { get; init; } = [];

	/// <summary>Every output the rows wrote, in row order.</summary>
	public IEnumerable<string> Outputs => Files.SelectMany(f => f.Outputs);
}
