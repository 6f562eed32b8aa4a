using System.Collections.Concurrent;
using SkiaSharp;

namespace Pelritor.Engines.Hwp;

/// <summary>A font face found on this system: whether it can be used, which characters it has, and how wide they are.</summary>
internal sealed class InstalledFont(string family, SKTypeface? typeface)
{
    public string Family { get; } = family;

    /// <summary>It opened and draws text.</summary>
    public bool Usable => typeface is not null && typeface.GlyphCount > 0;

    /// <summary>A character's advance as a fraction of the em, or null when the face lacks it.</summary>
    public Func<int, double?>? Advance => typeface is null ? null : Measure;

    public bool Has(int codePoint) => typeface is not null && typeface.ContainsGlyph(codePoint);

    private double? Measure(int codePoint)
    {
        if (!Has(codePoint)) return null;
        using var font = new SKFont(typeface!, 1000);
        return font.MeasureText(char.ConvertFromUtf32(codePoint)) / 1000.0;
    }
}

/// <summary>The fonts the HWP renderer is handed: found by family name, and substitutes for the faces a document names but this system lacks.</summary>
internal static class RhwpFonts
{
    private static readonly ConcurrentDictionary<string, InstalledFont?> Found = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Installed faces tried, in order, for a missing face of each HWPX language slot.</summary>
    private static readonly Dictionary<string, string[]> Substitutes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["HANGUL"] = ["Malgun Gothic", "NanumGothic", "Noto Sans CJK KR", "Noto Sans KR", "Apple SD Gothic Neo"],
        ["HANJA"] = ["Malgun Gothic", "Noto Sans CJK KR", "Noto Serif CJK KR", "Noto Sans CJK SC"],
        ["JAPANESE"] = ["Yu Gothic", "Noto Sans CJK JP", "Noto Sans JP", "Hiragino Sans"],
        ["LATIN"] = ["Arial", "Liberation Sans", "Noto Sans", "DejaVu Sans"],
        ["OTHER"] = ["Arial", "Noto Sans", "DejaVu Sans"],
        ["SYMBOL"] = ["Segoe UI Symbol", "Noto Sans Symbols", "DejaVu Sans"],
        ["USER"] = ["Arial", "Noto Sans", "DejaVu Sans"],
    };

    /// <summary>The installed face of that family name, or null.</summary>
    public static InstalledFont? Find(string family) => Found.GetOrAdd(family, Load);

    /// <summary>Forgets what was found for the face, so the next look sees a font installed meanwhile.</summary>
    public static void Forget(string family) => Found.TryRemove(family, out _);

    /// <summary>The script a face is made for, told by its name: "ko", "ja", "zh-Hans", "zh-Hant", or null.</summary>
    public static string? Script(string face)
    {
        if (face.Any(c => c is >= '\uac00' and <= '\ud7a3')) return "ko";
        if (face.Any(c => c is >= '\u3040' and <= '\u30ff')) return "ja";
        var name = face.Replace(" ", "");
        if (name.Contains("Ming", StringComparison.OrdinalIgnoreCase) || name.Contains("JhengHei", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith("TC", StringComparison.Ordinal) || name.Contains("細明") || name.Contains("標楷")) return "zh-Hant";
        if (name.Contains("SimSun", StringComparison.OrdinalIgnoreCase) || name.Contains("SimHei", StringComparison.OrdinalIgnoreCase)
            || name.Contains("YaHei", StringComparison.OrdinalIgnoreCase) || name.EndsWith("SC", StringComparison.Ordinal)
            || name.Contains("宋体") || name.Contains("黑体")) return "zh-Hans";
        if (name.StartsWith("MS", StringComparison.Ordinal) || name.Contains("Mincho", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Meiryo", StringComparison.OrdinalIgnoreCase) || name.EndsWith("JP", StringComparison.Ordinal)) return "ja";
        if (name.Contains("Batang", StringComparison.OrdinalIgnoreCase) || name.Contains("Gulim", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Dotum", StringComparison.OrdinalIgnoreCase) || name.EndsWith("KR", StringComparison.Ordinal)) return "ko";
        return null;
    }

    /// <summary>
    /// For each (language slot, face) whose face is not usable here, the installed face to draw it with:
    /// the first substitute of that slot that has every letter of <paramref name="text"/> it is likely to
    /// draw. Faces that are usable are left out (kept as they are).
    /// </summary>
    public static Dictionary<(string Lang, string Face), string> Plan(
        IReadOnlyList<(string Lang, string Face)> faces, string text, Func<string, InstalledFont?> lookup)
    {
        var plan = new Dictionary<(string, string), string>();
        var letters = text.Where(c => !char.IsWhiteSpace(c) && !char.IsSurrogate(c)).Distinct().Take(4096).ToList();
        foreach (var (lang, face) in faces.Distinct())
        {
            if (lookup(face) is { Usable: true }) continue;
            var wanted = letters.Where(c => Slot(c).Equals(lang, StringComparison.OrdinalIgnoreCase)).ToList();
            var choices = Substitutes.GetValueOrDefault(lang) ?? Substitutes["OTHER"];
            var substitute = choices.FirstOrDefault(f => lookup(f) is { Usable: true } font && wanted.All(c => font.Has(c)))
                ?? choices.FirstOrDefault(f => lookup(f) is { Usable: true });
            if (substitute is not null) plan[(lang, face)] = substitute;
        }
        return plan;
    }

    /// <summary>The HWPX language slot a character is drawn in.</summary>
    private static string Slot(char c) => c switch
    {
        >= '\uac00' and <= '\ud7a3' or >= '\u1100' and <= '\u11ff' or >= '\u3130' and <= '\u318f' => "HANGUL",
        >= '\u4e00' and <= '\u9fff' => "HANJA",
        >= '\u3040' and <= '\u30ff' => "JAPANESE",
        < '\u0250' => "LATIN",
        _ => "OTHER",
    };

    private static InstalledFont? Load(string family)
    {
        var typeface = SKFontManager.Default.MatchFamily(family);
        if (typeface is null) return null;
        if (!typeface.FamilyName.Equals(family, StringComparison.OrdinalIgnoreCase))
        {
            typeface.Dispose();
            return null;
        }
        return new InstalledFont(typeface.FamilyName, typeface);
    }
}
