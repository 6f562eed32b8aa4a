/*
 * Answers font lookups from the platform's system fonts under a fixed key, while listing no
 * families of its own. Every incoming family name first passes through Unaliased. When a system
 * family maps a codepoint, TryMatchCharacter returns a typeface whose family is this collection's
 * key plus that name. The default family's name gets a suffix so it differs from the default, and
 * the suffix is stripped again on later lookups.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Avalonia.Media;
using Avalonia.Media.Fonts;

namespace Pelritor.App;

/// <summary>Exposes the platform's system fonts under the <c>fonts:System</c> key.</summary>
internal sealed class SystemUiFontCollection : IFontCollection
{
	internal const string KeyName = "fonts:System";

	public Uri Key { get; } = new(KeyName, UriKind.Absolute);

	/// <summary>
	/// Count is always zero and the indexer always throws, which matches the empty enumeration.
	/// </summary>
	public int Count => 0;

	public FontFamily this[int index] => throw new ArgumentOutOfRangeException(nameof(index));

	// Appended to the default family's name so a character match gets a family name of its own
	private const string Alias = "|asked";

	/// <summary>
	/// Read from the current FontManager on each access.
	/// </summary>
	private static IFontCollection System => FontManager.Current.SystemFonts;

	public bool TryMatchCharacter(int codepoint, FontStyle fontStyle, FontWeight fontWeight, FontStretch fontStretch,
		string? familyName, CultureInfo? culture, out Typeface typeface)
	{
		typeface = default;
		if (familyName is null || !TryGetGlyphTypeface(familyName, fontStyle, fontWeight, fontStretch, out var glyph)
		    || !glyph.CharacterToGlyphMap.TryGetGlyph(codepoint, out _))
			return false;

		var name = Unaliased(familyName);
		// For example, if the default family is named N, the result is "fonts:System#N|asked". Any
		// other family F gives "fonts:System#F".
		if (name == FontManager.Current.DefaultFontFamily.Name)
			name += Alias;
		typeface = new Typeface(new FontFamily($"{KeyName}#{name}"), fontStyle, fontWeight, fontStretch);
		return true;
	}

	public bool TryGetGlyphTypeface(string familyName, FontStyle style, FontWeight weight, FontStretch stretch,
		[NotNullWhen(true)] out GlyphTypeface? glyphTypeface)
		=> System.TryGetGlyphTypeface(Unaliased(familyName), style, weight, stretch, out glyphTypeface);

	public bool TryGetFamilyTypefaces(string familyName, [NotNullWhen(true)] out IReadOnlyList<Typeface>? familyTypefaces)
		=> System.TryGetFamilyTypefaces(Unaliased(familyName), out familyTypefaces);

	public bool TryCreateSyntheticGlyphTypeface(
		GlyphTypeface glyphTypeface, FontStyle style, FontWeight weight, FontStretch stretch,
		[NotNullWhen(true)] out GlyphTypeface? syntheticGlyphTypeface)
		=> System.TryCreateSyntheticGlyphTypeface(glyphTypeface, style, weight, stretch, out syntheticGlyphTypeface);

	public bool TryGetNearestMatch(string familyName, FontStyle style, FontWeight weight, FontStretch stretch,
		[NotNullWhen(true)] out GlyphTypeface? glyphTypeface)
		=> System.TryGetNearestMatch(Unaliased(familyName), style, weight, stretch, out glyphTypeface);

	/// <summary>
	/// Strips one trailing suffix, compared ordinally. So "N|asked" becomes "N", and names without
	/// the suffix pass through unchanged.
	/// </summary>
	private static string Unaliased(string familyName)
		=> familyName.EndsWith(Alias, StringComparison.Ordinal) ? familyName[..^Alias.Length] : familyName;

	// Lists no families of its own
	public IEnumerator<FontFamily> GetEnumerator() => Enumerable.Empty<FontFamily>().GetEnumerator();

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

	public void Dispose() { }
}
