namespace Pelritor.Engines.Fonts;

/// <summary>One bitmap strike of a <c>.fon</c> file — version <c>0x0200</c>/<c>0x0300</c>.</summary>
/// <param name="Version">Header version read from the file (<c>0x0200</c> or <c>0x0300</c>).</param>
/// <param name="PixelWidth">Glyph width in pixels — <c>dfPixWidth</c>.</param>
/// <param name="PixelHeight">Glyph height in pixels — <c>dfPixHeight</c>.</param>
/// <param name="Ascent">Ascent above the baseline in pixels — <c>dfAscent</c>.</param>
/// <param name="ExternalLeading">Separation between successive text lines in pixels — <c>dfExternalLeading</c>.</param>
/// <param name="Italic">True when the face is italic.</param>
/// <param name="Weight">Stroke weight 0–1000; 0 is read back as the normal 400.</param>
/// <param name="CharSet">Windows charset byte the strike's face text was decoded with.</param>
/// <param name="Face">Typeface name from the strike header.</param>
/// <param name="DefaultChar">Index of the glyph shown when a character is missing, relative to the strike's first character.</param>
/// <param name="BreakChar">Index of the word-break glyph, relative to the strike's first character.</param>
/// <param name="Glyphs">Decoded glyphs for the strike's code range, in code-point order.</param>
internal sealed record FonStrike(
    int Version,
    int PixelWidth,
    int PixelHeight,
    int Ascent,
    int ExternalLeading,
    bool Italic,
    int Weight,
    byte CharSet,
    string Face,
    int DefaultChar,
    int BreakChar,
    IReadOnlyList<FonGlyph> Glyphs);
