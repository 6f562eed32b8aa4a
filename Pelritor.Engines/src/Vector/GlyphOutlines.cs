/*
 * Shapes a string with HarfBuzz and places each glyph's Skia outline. Shape gets a HarfBuzz font
 * for the typeface through ShaperFor and Load, then shapes the text in a buffer. It returns glyph
 * ids with offsets and advances in HarfBuzzScale units per em. AppendShaped scales these to the
 * Skia size, shifts the start for alignment and appends each outline through AppendGlyph. Glyphs
 * returns the ids, positions measured from zero and the total advance. Loaded fonts are cached per
 * typeface instance or by a face key for the object's lifetime, and Dispose frees the keyed cache.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HarfBuzzSharp;
using SkiaSharp;
using SkiaSharp.HarfBuzz;
using Buffer = HarfBuzzSharp.Buffer;

namespace Pelritor.Engines.Vector;

/// <summary>
/// Shapes text with HarfBuzz from the Skia typeface's own font data, so
/// ligatures, kerning and mark placement apply, and turns the shaped glyphs
/// into Skia outlines.
/// </summary>
internal sealed partial class GlyphOutlines : IDisposable
{
    /// <summary>
    /// Set only in per-typeface mode, where ShaperFor never reaches the keyed dictionary; entries
    /// are tied to the typeface object and drop once it is collected.
    /// </summary>
    private readonly ConditionalWeakTable<SKTypeface, Shaper>? _byTypeface;
    /// <summary>
    /// A null value records a typeface whose font data could not be opened, so that load is not
    /// retried.
    /// </summary>
    private readonly Dictionary<string, Font?> _shapers = new(StringComparer.Ordinal);

    /// <summary>
    /// Wraps the possibly null font because the weak table needs a reference value it can store
    /// even when loading failed.
    /// </summary>
    private sealed record Shaper(Font? Font);

    private sealed class NativeFontHandle
    {
        public SKStreamAsset? asset;
        public IntPtr copy;
        /// <summary>
        /// Frees the unmanaged copy first, then disposes the asset, which must have been set.
        /// </summary>
        internal void Release()
        {
            Marshal.FreeCoTaskMem(copy);
            asset!.Dispose();
        }
    }
    public GlyphOutlines(bool perTypeface = false)
    {
        if (perTypeface)
            _byTypeface = new();
    }

    public bool AppendShaped(SKPath path, string text, SKFont font,
        float x, float y, SKTextAlign align)
    {
        // Empty text counts as success without touching the typeface or the cache.
        if (string.IsNullOrEmpty(text))
            return true;

        GlyphInfo[]? infos;
        GlyphPosition[]? positions;
        if (Shape(text, font) is { } shaped)
        {
            infos = shaped.Item1;
            positions = shaped.Item2;
        }
        else
            return false;

        // HarfBuzz emits HarfBuzzScale units per em; Skia sizes them at Size/HarfBuzzScale.
        var unitScale = font.Size / HarfBuzzScale;
        // Only horizontal values take ScaleX; size 12 gives 12/512 = 0.0234375, so a 512-unit
        // advance is 12 px at ScaleX 1 and 18 px at ScaleX 1.5.
        var scaleX = unitScale * font.ScaleX;

        var run = 0f;
        foreach (var position in positions)
            run += position.XAdvance * scaleX;
        // The run width shifts the start: with x 50 and a 100 px run, Center starts at 0 and Right
        // at -50, while Left and any other value keep x.
        var left = x - align switch
        {
            SKTextAlign.Center => run / 2,
            SKTextAlign.Right => run,
            _ => 0f
        };

        var pen = left;
        var stack = y;
        for (var i = 0; i < infos.Length; i++)
        {
            // After shaping, Codepoint holds the glyph id; HarfBuzz y grows upward while Skia y
            // grows downward, so vertical offsets and advances are subtracted.
            AppendGlyph(path, font, (ushort)infos[i].Codepoint,
                pen + positions[i].XOffset * scaleX,
                stack - positions[i].YOffset * unitScale);
            pen += positions[i].XAdvance * scaleX;
            stack -= positions[i].YAdvance * unitScale;
        }
        return true;
    }

    public (ushort[] Glyphs, SKPoint[] Positions, float Width)? Glyphs(string text, SKFont font,
        bool? rightToLeft = null)
    {
        GlyphInfo[] infos;
        GlyphPosition[] positions;
        // A null rightToLeft keeps the direction guessed from the text.
        if (Shape(text, font, rightToLeft) is { } shaped)
        {
            infos = shaped.Item1;
            positions = shaped.Item2;
        }
        else
            return null;

        // HarfBuzz emits HarfBuzzScale units per em; Skia sizes them at Size/HarfBuzzScale.
        var unitScale = font.Size / HarfBuzzScale;
        var scaleX = unitScale * font.ScaleX;

        var glyphs = new ushort[infos.Length];
        var at = new SKPoint[infos.Length];
        var pen = 0f;
        var stack = 0f;
        for (var i = 0; i < infos.Length; i++)
        {
            glyphs[i] = (ushort)infos[i].Codepoint;
            at[i] = new SKPoint(pen + positions[i].XOffset * scaleX,
                stack - positions[i].YOffset * unitScale);
            pen += positions[i].XAdvance * scaleX;
            stack -= positions[i].YAdvance * unitScale;
        }
        // pen ends as the sum of scaled advances, so Width equals the run width AppendShaped
        // aligns with.
        return (glyphs, at, pen);
    }

    private (GlyphInfo[] Infos, GlyphPosition[] Positions)? Shape(string text, SKFont font,
        bool? rightToLeft = null)
    {
        if (ShaperFor(font.Typeface) is not { } shaper)
            return null;

        using var buffer = new Buffer
        {
            ClusterLevel = ClusterLevel.Characters
        };
        // The guess must follow AddUtf16 because it reads direction, script and language from the
        // added text; an explicit direction then overrides it.
        buffer.AddUtf16(text);
        buffer.GuessSegmentProperties();
        if (rightToLeft is { } rtl)
            buffer.Direction = rtl ? Direction.RightToLeft : Direction.LeftToRight;
        shaper.Shape(buffer);
        return (buffer.GlyphInfos, buffer.GlyphPositions);
    }

    /// <summary>
    /// Glyphs without an outline yield a null or empty path; those add nothing.
    /// </summary>
    public static void AppendGlyph(SKPath path, SKFont font, ushort glyph, float x, float y)
    {
        using var outline = font.GetGlyphPath(glyph);
        if (outline is not null && !outline.IsEmpty)
            path.AddPath(outline, x, y, SKPathAddMode.Append);
    }

    private Font? ShaperFor(SKTypeface typeface)
    {
        // In this mode the load runs once per typeface instance, and a failed load is cached too.
        if (_byTypeface is not null)
            return _byTypeface.GetValue(typeface, face => new Shaper(Load(face))).Font;

        // Faces are keyed by family, weight, width and slant.
        var key = $"{typeface.FamilyName}|{typeface.FontWeight}"
            + $"|{typeface.FontWidth}|{typeface.FontSlant}";
        if (_shapers.TryGetValue(key, out var shaper))
            return shaper;

        // Different typeface objects for the same face share this one font.
        var font = Load(typeface);
        _shapers[key] = font;
        return font;
    }

    private static Font? Load(SKTypeface typeface)
    {
        // index selects the face inside a font collection; with no stream there is no shaper, and
        // the callers return false or null.
        var asset = typeface.OpenStream(out var index);
        if (asset is null)
            return null;

        using var blob = asset.ToHarfBuzzBlob();
        using var face = new HarfBuzzSharp.Face(blob, index)
        {
            Index = index,
            UnitsPerEm = typeface.UnitsPerEm
        };
        var font = new Font(face);
        // Positions come out in 512 units per em, which both callers divide back by HarfBuzzScale.
        font.SetScale(HarfBuzzScale, HarfBuzzScale);
        font.SetFunctionsOpenType();
        return font;
    }

    /// <summary>
    /// Units per em of the HarfBuzz font; shaped positions are rescaled from
    /// this to the Skia font size.
    /// </summary>
    private const int HarfBuzzScale = 512;

    public void Dispose()
    {
        // Null entries left by failed loads are skipped by the null-conditional call.
        foreach (var shaper in _shapers.Values)
            shaper?.Dispose();
        _shapers.Clear();
    }
}
