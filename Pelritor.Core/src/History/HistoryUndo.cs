namespace Pelritor.Core.History;

/// <summary>
/// Takes back what a logged run wrote: deletes the outputs <see cref="HistoryEntry.Undoable"/>
/// names, as long as each is still the file the run left there.
/// </summary>
public static class HistoryUndo
{
	/// <summary>
	/// Deletes the entry's outputs and marks it undone. An output changed or gone since the run
	/// is left alone, as it is no longer the run's.
	/// </summary>
	/// <returns>The outputs that could not be deleted.</returns>
	public static IReadOnlyList<string> Run(HistoryEntry entry)
	{
		var kept = new List<string>();
		foreach (var output in entry.Undoable.Where(o => o.Unchanged()))
		{
			try
			{
				File.Delete(output.Path);
			}
			catch (Exception error) when (error is IOException or UnauthorizedAccessException)
			{
				kept.Add(output.Path);
			}
		}
		entry.Undone = true;
		return kept;
	}
}
