namespace Pelritor.Engines.Ebooks;

/// <summary>
/// One entry of a MOBI INDX table: its key and the values of its tags.
/// </summary>
internal sealed record MobiIndexEntry(string Key, IReadOnlyDictionary<int, List<long>> Tags)
{
	/// <summary>
	/// A tag's value at <paramref name="position"/>, or -1 when the tag is absent or
	/// shorter than requested.
	/// </summary>
	public long Tag(int tag, int position = 0)
		=> Tags.TryGetValue(tag, out var values) && position < values.Count ? values[position] : -1;
}
