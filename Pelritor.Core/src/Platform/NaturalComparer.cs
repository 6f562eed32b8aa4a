namespace Pelritor.Core.Platform;

/// <summary>
/// Like <see cref="StringComparer.OrdinalIgnoreCase"/>, except that the numbers inside
/// names compare as numbers: "photo2" sorts before "photo10". This is the order people
/// expect from a file list, and Ordinal would put "2" after "10" because comparison is by
/// character, and "1" is smaller than "2".
/// </summary>
public sealed class NaturalComparer : IComparer<string>
{
	public static readonly NaturalComparer Instance = new();

	public int Compare(string? x, string? y)
	{
		if (x is null || y is null)
			return string.CompareOrdinal(x, y);

		int i = 0;
		int j = 0;
		while (i < x.Length && j < y.Length)
		{
			if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
			{
				// Compare both numbers to the end before looking at the rest of the strings,
				// so "1x" and "01x" can only tie on the amount of zero padding.
				int start = i, askStart = j;
				while (i < x.Length && char.IsAsciiDigit(x[i]))
					i++;
				while (j < y.Length && char.IsAsciiDigit(y[j]))
					j++;

				string sx = x[start..i].TrimStart('0');
				string sy = y[askStart..j].TrimStart('0');
				// After trimming, a number is its length followed by its digits, so
				// comparing lengths first is comparing the numbers.
				int compared = sx.Length == sy.Length ? string.CompareOrdinal(sx, sy) : sx.Length.CompareTo(sy.Length);
				if (compared != 0)
					return compared;
			}
			else
			{
				int compared = char.ToLowerInvariant(x[i]).CompareTo(char.ToLowerInvariant(y[j]));
				if (compared != 0)
					return compared;

				i++;
				j++;
			}
		}

		// A name that is a prefix of another sorts before it.
		return (x.Length - i).CompareTo(y.Length - j);
	}
}
