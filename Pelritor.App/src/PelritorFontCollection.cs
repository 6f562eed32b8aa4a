/*
 * Serves fonts that ship as app assets through Avalonia's font collection interface. Storage and
 * matching are delegated to an inner FontCollectionBase that starts out empty. Before any lookup
 * by family name, ReadFamily runs once per family name, ignoring case. It scans the asset folder
 * and adds each file whose name starts with that family's name with spaces removed, followed by a
 * hyphen. Count, the indexer and enumeration only show families that have been read in this way.
 */
using Avalonia.Media;
using Avalonia.Media.Fonts;
using Avalonia.Platform;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Pelritor.App;

/// <summary>Serves bundled font assets under a <c>fonts:</c> key, reading each family in on first use.</summary>
internal sealed class PelritorFontCollection(string key = "fonts:Pelritor") : IFontCollection
{
	internal static readonly Uri Source = new("avares://Pelritor/Assets/Fonts", UriKind.Absolute);

	private readonly ReadFonts _fonts = new(new(key, UriKind.Absolute));
	private readonly Lock _lock = new();

	/// <summary>
	/// A family name is recorded before its scan runs, so a name with no matching files is never
	/// scanned again.
	/// </summary>
	private readonly HashSet<string> _asked = new(StringComparer.OrdinalIgnoreCase);

	public Uri Key => _fonts.Key;

	public int Count => _fonts.Count;

	public FontFamily this[int index] => _fonts[index];

	public bool TryMatchCharacter(
		int codepoint, FontStyle fontStyle, FontWeight fontWeight, FontStretch fontStretch,
		string familyName, CultureInfo? culture, out Typeface typeface)
	{
		typeface = default;
		// Checks that the family's glyph typeface maps the codepoint before the inner collection
		// is asked to build the typeface.
		if (familyName is not null && TryGetGlyphTypeface(familyName, fontStyle, fontWeight, fontStretch, out var glyph)
		    && glyph.CharacterToGlyphMap.TryGetGlyph(codepoint, out _))
		{
			return _fonts.TryMatchCharacter(codepoint, fontStyle, fontWeight, fontStretch, familyName, null, out typeface);
		}
		return false;
	}

	public bool TryGetGlyphTypeface(string familyName, FontStyle style, FontWeight weight, FontStretch stretch,
		[NotNullWhen(true)] out GlyphTypeface? glyphTypeface)
	{
		ReadFamily(familyName);
		return _fonts.TryGetGlyphTypeface(familyName, style, weight, stretch, out glyphTypeface);
	}

	public bool TryGetFamilyTypefaces(string familyName, [NotNullWhen(true)] out IReadOnlyList<Typeface>? familyTypefaces)
	{
		ReadFamily(familyName);
		return _fonts.TryGetFamilyTypefaces(familyName, out familyTypefaces);
	}

	public bool TryCreateSyntheticGlyphTypeface(
		GlyphTypeface glyphTypeface, FontStyle style, FontWeight weight, FontStretch stretch,
		[NotNullWhen(true)] out GlyphTypeface? syntheticGlyphTypeface)
	{
		return _fonts.TryCreateSyntheticGlyphTypeface(glyphTypeface, style, weight, stretch, out syntheticGlyphTypeface);
	}

	public bool TryGetNearestMatch(string familyName, FontStyle style, FontWeight weight, FontStretch stretch,
		[NotNullWhen(true)] out GlyphTypeface? glyphTypeface)
	{
		ReadFamily(familyName);
		return _fonts.TryGetNearestMatch(familyName, style, weight, stretch, out glyphTypeface);
	}

	public IEnumerator<FontFamily> GetEnumerator() => _fonts.GetEnumerator();

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

	public void Dispose() => (_fonts as IDisposable)?.Dispose();

	/// <summary>
	/// The trailing hyphen keeps a shorter family such as "Space" from matching
	/// "SpaceMono-Regular.ttf", since "Space-" is not a prefix of that name.
	/// </summary>
	internal static bool IsFileOf(string familyName, string fileName) =>
		// A spelled-out family like "Space Mono" is stored without spaces, as in "SpaceMono-Regular.ttf"
		fileName.StartsWith(familyName.Replace(" ", "", StringComparison.Ordinal) + "-", StringComparison.OrdinalIgnoreCase);

	// A family's font files are added the first time it is asked for
	private void ReadFamily(string familyName)
	{
		// The lock is held for the whole scan, so a second caller asking for the same family waits
		// until its files have been added.
		using var _ = _lock.EnterScope();
		if (!_asked.Add(familyName))
			return;

		foreach (var uri in AssetLoader.GetAssets(Source, null))
		{
			if (IsFileOf(familyName, Path.GetFileName(uri.AbsolutePath)))
				_fonts.TryAddFontSource(uri);
		}
	}

	/// <summary>
	/// Concrete subclass that only supplies the key, because FontCollectionBase needs one.
	/// </summary>
	private sealed class ReadFonts(Uri key) : FontCollectionBase
	{
		public override Uri Key => key;
	}
}
