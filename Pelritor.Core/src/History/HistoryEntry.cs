using Pelritor.Core.Conversion;
using Pelritor.Core.Platform;
using Pelritor.Core.Presets;

namespace Pelritor.Core.History;

/// <summary>
/// One entry in the conversion log: what ran, what it produced, and what failed.
/// </summary>
public sealed class HistoryEntry
{
	/// <summary>The most outputs one entry can remove with <see cref="HistoryUndo"/>.</summary>
	/// <remarks>
	/// Every output an entry names is read from disk to build it, so past this number an
	/// entry offers no undo at all.
	/// </remarks>
	public const int MaxUndoable = 500;

	public string JobId { get; set; } = "";
	public DateTime FinishedAt { get; set; }

	public string PresetId { get; set; } = "";
	public string PresetName { get; set; } = "";

	/// <summary>The preset's name as a key, for when it was a translation.</summary>
	public string? PresetNameKey { get; set; }

	/// <summary>The settings the job ran with, kept when the job had failures.</summary>
	public Preset? Preset { get; set; }

	public JobState State { get; set; }

	public List<string> Sources { get; set; } = new();
	public List<string> Outputs { get; set; } = new();

	/// <summary>Which files failed and why, as text captured when the job ended.</summary>
	public List<string> Errors { get; set; } = new();

	/// <summary>Which files failed, with the message live display would have shown for each.</summary>
	public List<HistoryFailure> Failures { get; set; } = new();

	/// <summary>
	/// Which folder-watching rule this ran for, so <see cref="WatchResults"/> can tell what
	/// that rule did. Null for a run by hand.
	/// </summary>
	public string? WatchRuleId { get; set; }

	/// <summary>
	/// The outputs <see cref="HistoryUndo"/> can remove for this entry; empty when there is
	/// nothing it can undo.
	/// </summary>
	public List<HistoryOutput> Undoable { get; set; } = new();

	/// <summary>Whether the originals went to the Trash.</summary>
	public bool OriginalsInTrash { get; set; }

	/// <summary>Whether <see cref="HistoryUndo"/> has been run for this entry.</summary>
	public bool Undone { get; set; }

	/// <summary>
	/// Builds the entry for a finished job.
	/// </summary>
	public static HistoryEntry From(ConversionJob job)
	{
		// The files that failed.
		var failed = job.Files.Where(f => f.State == FileState.Failed);

		// Each failure with the message live display would have shown.
		var failures = failed.Select(f => new HistoryFailure { Source = f.SourcePath, ErrorKey = f.ErrorKey, ErrorDetail = f.ErrorDetail }).ToList();

		var now = DateTime.Now;

		return new HistoryEntry
		{
			JobId = job.Id,
			FinishedAt = now,
			PresetId = job.Preset.Id,
			PresetName = job.PresetDisplayName,
			State = job.State,
			Sources = job.Sources.ToList(),
			Outputs = job.Outputs.ToList(),
			Failures = failures,

			// The settings are kept, without their password, only for a job that failed
			// somewhere and that neither hides areas, annotates, adds a backdrop nor edits
			// metadata.
			Preset = failures.Count > 0 && !job.Preset.Image.HidesAreas && !job.Preset.Image.HasAnnotations && !job.Preset.Image.AddsBackdrop && !job.Preset.EditsMetadata
				? job.Preset.Clone().WithoutPassword(true) : null,
			Undoable = UndoableOutputs(job),
			OriginalsInTrash = job.Files.Any(f => f.OriginalInTrash)
		};
	}

	/// <summary>
	/// The outputs this run produced that <see cref="HistoryUndo"/> can remove, one path
	/// each and in the order the run wrote them, or nothing when there are too many to read
	/// back or one of them cannot be removed on its own.
	/// </summary>
	/// <remarks>
	/// An output written over its own source is left out unless the original went to the
	/// Trash, because removing it would remove the original. An output that is gone, or
	/// that has a "_files" folder beside it, makes the whole run not undoable. A path
	/// written twice is listed once.
	/// </remarks>
	private static List<HistoryOutput> UndoableOutputs(ConversionJob job)
	{
		var paths = new List<HistoryOutput>();
		var seen = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
		foreach (var file in job.Files)
			foreach (var output in file.Outputs)
				if (file.OriginalInTrash || !string.Equals(Path.GetFullPath(output), Path.GetFullPath(file.SourcePath), Platform.FileSystemPaths.Comparison))
				{
					if (!File.Exists(output) || Directory.Exists(Path.Combine(Path.GetDirectoryName(output)!, Path.GetFileNameWithoutExtension(output) + "_files")))
						return new List<HistoryOutput>();
					if (seen.Add(output))
					{
						if (paths.Count == MaxUndoable)
							return new List<HistoryOutput>();
						var info = new FileInfo(output);
						paths.Add(new HistoryOutput { Path = output, Length = info.Length, WrittenUtc = info.LastWriteTimeUtc });
					}
				}
		return paths;
	}
}

/// <summary>One file a job produced, as far as the log remembers it.</summary>
public sealed class HistoryOutput
{
	public string Path { get; set; } = "";

	/// <summary>The file's size when the job finished.</summary>
	public long Length { get; set; }

	/// <summary>When the job wrote it.</summary>
	/// <remarks>
	/// The size and the date are what say the file is the one the job made rather than
	/// something that has landed on the path since.
	/// </remarks>
	public DateTime WrittenUtc { get; set; }

	public bool Trashed { get; set; }

	/// <summary>Whether the file on disk is still the one the job left there.</summary>
	public bool Unchanged()
	{
		var info = new FileInfo(this.Path);
		return info.Exists && info.Length == this.Length && info.LastWriteTimeUtc == this.WrittenUtc;
	}
}

/// <summary>One file a job failed to convert, as it was reported live.</summary>
public sealed class HistoryFailure
{
	public string Source { get; set; } = "";
	public string? ErrorKey { get; set; }
	public string? ErrorDetail { get; set; }
}

/// <summary>A failure together with the preset of the job it came from.</summary>
public sealed record WatchFailure(HistoryFailure Failure, Preset? Preset);

/// <summary>
/// What one watching rule has done, drawn from the conversion log.
/// </summary>
public sealed record WatchResults(int Converted, IReadOnlyList<WatchFailure> Failures)
{
	/// <summary>
	/// What <paramref name="history"/> recorded for <paramref name="ruleId"/>, counting each
	/// file once.
	/// </summary>
	public static WatchResults Of(IEnumerable<HistoryEntry> history, string ruleId)
	{
		// Each file counts once, from the first entry that names it.
		var seen = new HashSet<string>(FileSystemPaths.Comparer);
		var converted = 0;
		var failures = new List<WatchFailure>();
		foreach (var entry in history.Where(e => e.WatchRuleId == ruleId))
			foreach (var source in entry.Sources)
				if (seen.Add(source))
				{
					// A file with no failure recorded counts as converted.
					if (entry.Failures.FirstOrDefault(f => FileSystemPaths.Comparer.Equals(f.Source, source)) is { } failure)
						failures.Add(new WatchFailure(failure, entry.Preset));
					else
						converted++;
				}
		return new WatchResults(converted, failures);
	}

	/// <summary>Whether the rule has reported anything yet, and so anything worth showing.</summary>
	public bool IsEmpty => Converted == 0 && Failures.Count == 0;
}
