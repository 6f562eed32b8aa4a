/*
 * The fallback half of AnnotationFonts: a face for a character none of the chosen faces has. The
 * names of the interface's font stack are tried first, then whatever face the machine offers for
 * that character. Fake says the face is not bold, so the painter emboldens it.
 */
using Avalonia.Media;
using SkiaSharp;

namespace Pelritor.App.Services;

internal static partial class AnnotationFonts
{
    private static (SKTypeface? Typeface, bool Fake)? FallbackFor(int codePoint, FontFamily family)
    {
        foreach (var name in family.FamilyNames)
        {
            if (name.StartsWith(EmbeddedPrefix, StringComparison.Ordinal) || name == "sans-serif") continue;
            var resolved = name.StartsWith(SystemPrefix, StringComparison.Ordinal) ? name[SystemPrefix.Length..] : name;
            if (SKFontManager.Default.MatchFamily(resolved, SKFontStyle.Bold) is not { } face) continue;
            using var font = new SKFont(face);
            if (font.ContainsGlyph(codePoint))
                return (face, !face.IsBold);
        }

        return SKFontManager.Default.MatchCharacter(null, SKFontStyle.Bold, null, codePoint) is { } any
            ? (any, !any.IsBold)
            : null;
    }
}
