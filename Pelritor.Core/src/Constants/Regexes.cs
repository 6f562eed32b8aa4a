/*
 * Source-generated regexes that validate hex colors, locale lists, language codes, identifiers and
 * resource ids as whole strings, plus one that spots metadata field names.
 */
using System.Text.RegularExpressions;

namespace Pelritor.Core.Constants;

public static partial class Regexes
{
	[GeneratedRegex(@"^#([0-9A-Fa-f]{3}|[0-9A-Fa-f]{6})$", RegexOptions.CultureInvariant)]
	public static partial Regex HexColorRegex();

	/// <summary>
	/// Allows one to six plus-joined entries, each three lowercase letters with an optional
	/// three-to-four-letter suffix, so "eng+fra_can" matches.
	/// </summary>
	[GeneratedRegex(@"^[a-z]{3}(_[a-z]{3,4})?(\+[a-z]{3}(_[a-z]{3,4})?){0,5}$", RegexOptions.CultureInvariant)]
	public static partial Regex LocaleListRegex();

	[GeneratedRegex(@"^(auto|[a-z]{2,3}([_\-][A-Za-z]{2,4})?)$", RegexOptions.CultureInvariant)]
	public static partial Regex LanguageCodeRegex();

	[GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._\-]{0,79}$", RegexOptions.CultureInvariant)]
	internal static partial Regex IdentifierRegex();

	[GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._:/\-]{0,99}$", RegexOptions.CultureInvariant)]
	internal static partial Regex ResourceIdRegex();

	/// <summary>
	/// Unanchored and case-insensitive, so any substring hits: "PhotoGPSData" matches.
	/// </summary>
	[GeneratedRegex("(?i)(author|artist|creator|copyright|rights|by-?line|owner|credit|contact|e-?mail|phone|address|gps|latitude|longitude|altitude|location|city|country|province)",
		RegexOptions.CultureInvariant)]
	public static partial Regex MetadataFieldRegex();
}
