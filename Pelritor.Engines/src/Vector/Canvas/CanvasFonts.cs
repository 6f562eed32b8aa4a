using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Pelritor.Engines.Cad;
using SkiaSharp;

namespace Pelritor.Engines.Vector.Canvas;

/// <summary>Fallback for labels whose primary face lacks the script. Installed families are
/// tried in order - those without Mono, Unifont or a serif in their name first, then the
/// rest - and the first that has the character draws it; a character none of them has keeps
/// the primary face's missing-character mark.</summary>
internal static class CanvasFonts {
    private static readonly ConcurrentDictionary<(int, bool), SKTypeface?> Found = new();

    private static readonly Lazy<SKTypeface[]> Installed = new(() =>
        [.. SKFontManager.Default.FontFamilies
            .OrderBy(f => f.Contains("Mono", StringComparison.OrdinalIgnoreCase)
                || f.Contains("Unifont", StringComparison.OrdinalIgnoreCase)
                || (f.Contains("Serif", StringComparison.OrdinalIgnoreCase)
                    && !f.Contains("Sans", StringComparison.OrdinalIgnoreCase)))
            .Select(f => SKFontManager.Default.MatchFamily(f))
            .OfType<SKTypeface>()]);

    /// <summary>Splits every run glyph by glyph: the span containing a missing character
    /// goes to a face that has it, and a script nothing installed covers keeps the primary
    /// face's missing-character mark.</summary>
    public static List<GlyphRun> Layout(string text, SKTypeface primary) {
        var runs = CadFonts.Layout(text, primary);
        if (runs.All(Covered)) return runs;
        var repaired = new List<GlyphRun>();
        foreach (var run in runs) {
            if (Covered(run)) {
                repaired.Add(run);
                continue;
            }
            bool bold = primary.FontStyle.Weight >= 600;
            var span = new System.Text.StringBuilder();
            SKTypeface? spanFace = null;
            int i = 0;
            while (i < run.Text.Length) {
                int unit = char.IsSurrogatePair(run.Text, i) ? 2 : 1;
                int code = unit == 2 ? char.ConvertToUtf32(run.Text[i], run.Text[i + 1]) : run.Text[i];
                var face = char.IsWhiteSpace(run.Text[i])
                    ? spanFace ?? run.Typeface
                    : run.Typeface.ContainsGlyph(code)
                        ? run.Typeface
                        : FaceFor(code, bold) ?? run.Typeface;
                if (spanFace is not null && face != spanFace) {
                    repaired.AddRange(CadFonts.Layout(span.ToString(), spanFace));
                    span.Clear();
                }
                spanFace = face;
                span.Append(run.Text, i, unit);
                i += unit;
            }
            if (span.Length > 0) repaired.AddRange(CadFonts.Layout(span.ToString(), spanFace!));
        }
        return repaired;
    }

    /// <summary>Control, format, surrogate, private-use and unassigned code points get no
    /// fallback face: searching the installed fonts for them would only lose the
    /// missing-character mark they exist to show.</summary>
    private static bool HasNoGlyph(int codePoint) =>
        (uint)codePoint > 0x10FFFF || CharUnicodeInfo.GetUnicodeCategory(codePoint)
            is UnicodeCategory.Control or UnicodeCategory.Format
            or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse
            or UnicodeCategory.OtherNotAssigned;

    private static bool Covered(GlyphRun run) {
        foreach (var rune in run.Text.EnumerateRunes()) {
            if (!Rune.IsWhiteSpace(rune) && !run.Typeface.ContainsGlyph(rune.Value)) return false;
        }
        return true;
    }

    private static SKTypeface? FaceFor(int codePoint, bool bold) {
        if (HasNoGlyph(codePoint)) return null;
        return Found.GetOrAdd((codePoint, bold), key => {
            var face = Installed.Value.FirstOrDefault(f => f.ContainsGlyph(key.Item1));
            if (face is null || !key.Item2) return face;
            var heavy = SKFontManager.Default.MatchFamily(face.FamilyName, SKFontStyle.Bold);
            return heavy is not null && heavy.ContainsGlyph(key.Item1) ? heavy : face;
        });
    }
}
