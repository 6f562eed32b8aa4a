namespace Pelritor.Engines.Data;

/// <summary>
/// The one ordered map every tree reader and writer here shares: keys compare exactly, and
/// the order is the order the file had them.
/// </summary>
internal sealed class DataMap() : OrderedDictionary<string, object?>(StringComparer.Ordinal);

/// <summary>
/// A date as the trees carry it: the text it was read from, which is the text it is written
/// back out as.
/// </summary>
internal sealed record DataDate(string Text)
{
	public override string ToString() => Text;
}
