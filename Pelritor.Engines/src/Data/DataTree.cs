using System.Globalization;
using System.Numerics;

namespace Pelritor.Engines.Data;

/// <summary>
/// The one tree every loose-format engine here reads and writes: a map (ordered, with text
/// keys), a list, or a scalar — text, an integer, a fraction, true, false or nothing.
/// </summary>
internal static class DataTree
{
	/// <summary>Deep enough for any document worth reading, short enough that a bracket run can't recurse the engine away — shared by every reader that nests (JSON, YAML, TOML).</summary>
	public const int MaxDepth = 256;

	/// <summary>
	/// The value a number token reads as: a whole one that fits a 64-bit signed integer as one
	/// (BigInteger past that, so nothing is rounded), else a double under the style every text
	/// here shares — plain digits with a dot, never culture-dependent. "1e999999999" parses to
	/// infinity; the checker's job, not the reader's.
	/// </summary>
	public static object Number(string text)
	{
		if (long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var whole))
			return whole;
		if (text.IndexOfAny(['.', 'e', 'E']) < 0 && BigInteger.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var big))
			return big;
		return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// A double as every machine-readable format here spells one: the plainest decimal that
	/// reads back as the same double ("R"), with a '.0' so it stays a decimal somewhere a
	/// reader would otherwise weigh "1" as an integer and drop the kind.
	/// </summary>
	public static string FormatDouble(double value)
	{
		var text = value.ToString("R", CultureInfo.InvariantCulture);
		return text.IndexOfAny(['.', 'E', 'e']) >= 0 ? text : text + ".0";
	}

	/// <summary>A scalar tree value as the string every CSV cell and XML text node carries.</summary>
	public static string Text(object? value) => value switch
	{
		null => "",
		string text => text,
		bool flag => flag ? "true" : "false",
		double number when double.IsNaN(number) => "NaN",
		double number when double.IsPositiveInfinity(number) => "Infinity",
		double number when double.IsNegativeInfinity(number) => "-Infinity",
		double number => FormatDouble(number),
		IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
		_ => value.ToString() ?? "",
	};

	/// <summary>True for a value that is neither a map nor a list.</summary>
	public static bool IsScalar(object? value) => value is not (DataMap or List<object?>);

	/// <summary>
	/// A map holding nothing but one map, or one list with maps in it — {"logEntries": [ … ]} —
	/// is an envelope, and its content is taken instead, level by level; anything else is
	/// returned unchanged.
	/// </summary>
	public static object? UnwrapRecords(object? root)
	{
		var current = root;
		for (var level = 0; level < MaxDepth; level++)
		{
			if (current is not DataMap { Count: 1 } map)
				break;
			var inner = map.GetAt(0).Value;
			if (inner is DataMap) { current = inner; continue; }
			if (inner is List<object?> list && list.Any(item => item is DataMap)) { current = inner; continue; }
			break;
		}
		return current;
	}
}
