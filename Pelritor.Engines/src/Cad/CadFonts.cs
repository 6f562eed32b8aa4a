using SkiaSharp;

namespace Pelritor.Engines.Cad;

/// <summary>A stretch of text drawn with one face; its advance is in ems (times the size gives the width).</summary>
internal sealed record GlyphRun(string Text, SKTypeface Typeface, double Advance);

/// <summary>
/// The faces text is drawn with: the family asked for where it is installed, otherwise the default,
/// and for each character the face lacks, an installed face that has it.
/// </summary>
internal static class CadFonts
{
    /// <summary>Advances are measured at this size and divided back to ems.</summary>
    private const float MeasureSize = 100;

    public static SKTypeface Resolve(string? family, bool bold, bool italic = false)
    {
        var style = new SKFontStyle(
            bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal,
            italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
        return (string.IsNullOrWhiteSpace(family) ? null : SKFontManager.Default.MatchFamily(family, style))
            ?? SKFontManager.Default.MatchFamily(null, style)
            ?? SKTypeface.Default;
    }

    /// <summary>The text split where the face changes, a character the face lacks going to a face that has it.</summary>
    public static List<GlyphRun> Layout(string text, SKTypeface typeface)
    {
        var runs = new List<GlyphRun>();
        var span = new System.Text.StringBuilder();
        SKTypeface? spanFace = null;
        foreach (var rune in text.EnumerateRunes())
        {
            var face = System.Text.Rune.IsWhiteSpace(rune) || typeface.ContainsGlyph(rune.Value)
                ? spanFace ?? typeface
                : SKFontManager.Default.MatchCharacter(typeface.FamilyName, typeface.FontStyle, null, rune.Value) ?? typeface;
            if (spanFace is not null && face != spanFace)
            {
                runs.Add(Run(span.ToString(), spanFace));
                span.Clear();
            }
            spanFace = face;
            span.Append(rune.ToString());
        }
        if (span.Length > 0) runs.Add(Run(span.ToString(), spanFace!));
        return runs;
    }

    public static SKFont CreateFont(SKTypeface typeface, float size) =>
        new(typeface, size) { Subpixel = true, Edging = SKFontEdging.Antialias, LinearMetrics = true };

    private static GlyphRun Run(string text, SKTypeface face)
    {
        using var font = CreateFont(face, MeasureSize);
        return new GlyphRun(text, face, font.MeasureText(text) / MeasureSize);
    }
}
