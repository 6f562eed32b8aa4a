using System.Text;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace Pelritor.Engines.Annotations;

/// <summary>
/// Lays a line of annotation text out in shaped glyphs: each letter in the first face that has it (the faces the
/// service hands over, then the machine's fallback, then the default face), measured exactly as it is drawn.
/// </summary>
internal static class LabelText
{
    private static Func<IEnumerable<SKTypeface>> _fonts = () => [];
    private static Func<int, (SKTypeface? Typeface, bool Fake)?> _fallback = _ => null;
    private static IReadOnlyList<SKTypeface>? _faces;
    private static readonly Lock Gate = new();

    public static void UseFonts(Func<IEnumerable<SKTypeface>> fonts)
    {
        lock (Gate)
        {
            _fonts = fonts;
            _faces = null;
        }
    }

    public static void UseFallback(Func<int, (SKTypeface? Typeface, bool Fake)?> fallback) => _fallback = fallback;

    /// <summary>Loads the faces now rather than at the first letter.</summary>
    public static void Warm() => _ = Faces();

    /// <summary>Whether the text's first strong letter is written right to left.</summary>
    public static bool IsRightToLeft(string? text)
    {
        foreach (var rune in (text ?? "").EnumerateRunes())
        {
            if (rune.Value is >= 0x0590 and <= 0x08FF or >= 0xFB1D and <= 0xFDFF or >= 0xFE70 and <= 0xFEFF or >= 0x10800 and <= 0x10FFF)
            {
                return true;
            }

            if (Rune.IsLetter(rune))
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// The advance of <paramref name="text"/> at <paramref name="size"/>; with a <paramref name="blob"/>, its glyphs
    /// are added there from (<paramref name="x"/>, <paramref name="y"/>) on the baseline.
    /// </summary>
    public static float Lay(string text, float size, SKTextBlobBuilder? blob, float x, float y)
    {
        var advance = 0f;
        foreach (var (typeface, fake, run) in Runs(text))
        {
            using var font = new SKFont(typeface, size) { Subpixel = true, Embolden = fake && typeface.IsBold };
            // HarfBuzz shapes the run: kerning, joined scripts and right-to-left order.
            using var shaper = new SKShaper(typeface);
            var shaped = shaper.Shape(run, x + advance, y, font);
            if (blob is not null && shaped.Codepoints.Length > 0)
            {
                blob.AddPositionedRun([.. shaped.Codepoints.Select(glyph => (ushort)glyph)], font, shaped.Points);
            }

            advance += shaped.Width;
        }

        return advance;
    }

    /// <summary>The baseline that centres the text's line on <paramref name="middle"/>.</summary>
    public static float BaselineFor(string text, float size, float middle)
    {
        var typeface = Runs(text).Select(run => run.Typeface).FirstOrDefault() ?? SKTypeface.Default;
        using var font = new SKFont(typeface, size);
        var metrics = font.Metrics;
        return middle - ((metrics.Ascent + metrics.Descent) / 2);
    }

    private static IReadOnlyList<SKTypeface> Faces()
    {
        lock (Gate)
        {
            return _faces ??= [.. _fonts(), SKTypeface.Default];
        }
    }

    private static IEnumerable<(SKTypeface Typeface, bool Fake, string Run)> Runs(string text)
    {
        var faces = Faces();
        SKTypeface? current = null;
        var fake = false;
        var run = new StringBuilder();
        foreach (var rune in text.EnumerateRunes())
        {
            var (typeface, isFake) = FaceFor(rune.Value, faces);
            if (current is not null && typeface != current)
            {
                yield return (current, fake, run.ToString());
                run.Clear();
            }

            current = typeface;
            fake = isFake;
            run.Append(rune.ToString());
        }

        if (current is not null && run.Length > 0)
        {
            yield return (current, fake, run.ToString());
        }
    }

    private static (SKTypeface, bool) FaceFor(int codePoint, IReadOnlyList<SKTypeface> faces)
    {
        foreach (var face in faces)
        {
            if (face.ContainsGlyph(codePoint))
            {
                return (face, false);
            }
        }

        return _fallback(codePoint) is { Typeface: { } found } fallback ? (found, fallback.Fake) : (faces[^1], false);
    }
}
