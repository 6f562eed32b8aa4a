namespace Pelritor.Engines.Fonts;

/// <summary>A point of a glyph outline.</summary>
internal readonly record struct GlyphPoint(int X, int Y, bool OnCurve);
