namespace Pelritor.Engines.Fonts;

/// <summary>A single glyph of a <see cref="FonStrike"/>.</summary>
/// <param name="ByteValue">Character code: the strike's first character plus the glyph's index.</param>
/// <param name="Width">Glyph width in pixels.</param>
/// <param name="Pixels">Glyph pixels indexed as [y, x], true where the glyph is inked.</param>
/// <param name="BitmapOffset">Offset of the glyph's bitmap within its strike resource.</param>
internal sealed record FonGlyph(byte ByteValue, int Width, bool[,] Pixels, long BitmapOffset);
