using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

using Pelritor.Core;

namespace Pelritor.App.Services;

/// <summary>
/// One place that understands the soft palette: accent tokens, corner radii, font stacks and
/// reading direction for the app's resource dictionaries.
/// </summary>
internal static class SoftPalette
{
    // The default brand accent.
    public const string DefaultAccent = "#7F77DD";

    // Shared corner radius.
    public const double DefaultCornerRadius = 16;

    // Packaged script faces.
    private const string Latin = "fonts:Pelritor#Noto Sans";
    private const string Arabic = "fonts:Pelritor#Noto Sans Arabic";
    private const string Devanagari = "fonts:Pelritor#Noto Sans Devanagari";
    private const string Bengali = "fonts:Pelritor#Noto Sans Bengali";
    private const string Thai = "fonts:Pelritor#Noto Sans Thai";
    internal const string SystemKey = "fonts:System";

    // Each CJK face with the OS faces that follow it.
    private static readonly (string Key, string Tail) Japanese = ("fonts:Pelritor#Noto Sans JP", "Yu Gothic UI, Meiryo, Hiragino Sans");
    private static readonly (string Key, string Tail) Korean = ("fonts:Pelritor#Noto Sans KR", "Malgun Gothic, Apple SD Gothic Neo");
    private static readonly (string Key, string Tail) Chinese = ("fonts:Pelritor#Noto Sans SC", "Microsoft YaHei, PingFang SC");
    private const string TraditionalChineseSystem = "Microsoft JhengHei UI, Microsoft JhengHei, PingFang TC, Noto Sans CJK TC";
    // The accent text contrast floor (WCAG 4.5:1 for normal text).
    public const double MinAccentContrast = 4.5;
    // The least contrast a hover/pressed step must keep against its base fill to stay visible.
    private const double MinVisibleShift = 1.05;
    // The label drawn on a light accent.
    private static readonly Color DarkLabel = Color.Parse("#16141A");
    // Fluent resources that take the accent fill.
    private static readonly string[] AccentFillKeys =
    {
        "AccentButtonBackground",
        "ToggleButtonBackgroundChecked",
        "CheckBoxCheckBackgroundFillChecked", "CheckBoxCheckBackgroundStrokeChecked",
        "CheckBoxCheckBackgroundFillIndeterminate", "CheckBoxCheckBackgroundStrokeIndeterminate",
        "RadioButtonOuterEllipseCheckedFill", "RadioButtonOuterEllipseCheckedStroke",
        "ToggleSwitchFillOn"
    };

    private static readonly string[] OnAccentKeys =
    {
        "AccentButtonForeground",
        "ToggleButtonForegroundChecked",
        "CheckBoxCheckGlyphForegroundChecked", "CheckBoxCheckGlyphForegroundIndeterminate",
        "RadioButtonCheckGlyphFill", "ToggleSwitchKnobFillOn"
    };

    private static readonly (string Key, double Alpha)[] SelectedRowKeys =
    {
        ("SystemControlHighlightListAccentLowBrush", 0.18), ("SystemControlHighlightListAccentMediumBrush", 0.26),
        ("SystemControlHighlightListAccentHighBrush", 0.34),
        ("ComboBoxItemBackgroundSelected", 0.18), ("ComboBoxItemBackgroundSelectedPointerOver", 0.26),
        ("ComboBoxItemBackgroundSelectedPressed", 0.34)
    };

    /// <summary>
    /// The keys the accent methods write, and only those.
    /// </summary>
    public static readonly string[] AccentResourceKeys =
        new[]
        {
            "AccentColor", "AccentBrush", "AccentSoftBrush", "AccentFaintBrush", "AccentStrongBrush",
            "OnAccentBrush",
            "SystemAccentColor", "SystemAccentColorLight1", "SystemAccentColorLight2", "SystemAccentColorLight3", "SystemAccentColorDark1", "SystemAccentColorDark2", "SystemAccentColorDark3"
        }
        .Concat(AccentFillKeys.SelectMany(key => new[] { key, key + "PointerOver", key + "Pressed" }))
        .Concat(OnAccentKeys.SelectMany(key => new[] { key, key + "PointerOver", key + "Pressed" }))
        .Concat(SelectedRowKeys.Select(row => row.Key))
        .ToArray();

    /// <summary>Removes the accent-local values.</summary>
    public static void ClearTopLevelAccent(IResourceDictionary res)
    {
        foreach (var key in AccentResourceKeys)
        {
            res.Remove(key);
        }
    }

    /// <summary>Swaps the accent tokens.</summary>
    public static void ApplyAccent(IResourceDictionary res, Color accent)
    {
        res["AccentColor"] = accent;
        res["AccentBrush"] = new SolidColorBrush(accent, 1);
        res["AccentSoftBrush"] = new SolidColorBrush(accent, 0.18);
        res["AccentFaintBrush"] = new SolidColorBrush(accent, 0.09);
        res["AccentStrongBrush"] = new SolidColorBrush(Shade(accent, -0.25), 1);
        ApplyAccentStates(res, accent, OnAccent(accent), 0.15, -0.2);
        // The system accent family moves with the control colors above.
        res["SystemAccentColor"] = accent;
        res["SystemAccentColorLight1"] = Shade(accent, 0.15);
        res["SystemAccentColorLight2"] = Shade(accent, 0.30);
        res["SystemAccentColorLight3"] = Shade(accent, 0.45);
        res["SystemAccentColorDark1"] = Shade(accent, -0.15);
        res["SystemAccentColorDark2"] = Shade(accent, -0.30);
        res["SystemAccentColorDark3"] = Shade(accent, -0.45);
    }

    /// <summary>Swaps every accent to a monochrome equivalent (dark ink in light
    /// mode, near-white in dark mode), so checked controls stay neutral.</summary>
    public static void ApplyMonochromeAccent(IResourceDictionary dict, bool isDark)
    {
        var ink = isDark ? Color.Parse("#F1EFE8") : Color.Parse("#1F1E1D");
        var paper = isDark ? Color.Parse("#1F1E1D") : Colors.White;
        dict["AccentColor"] = ink;
        dict["AccentBrush"] = new SolidColorBrush(ink, 1);
        dict["AccentSoftBrush"] = new SolidColorBrush(ink, isDark ? 0.18 : 0.12);
        dict["AccentFaintBrush"] = new SolidColorBrush(ink, isDark ? 0.08 : 0.05);
        dict["AccentStrongBrush"] = new SolidColorBrush(ink, 1);
        // Checked controls are filled with ink and their glyphs drawn in paper.
        ApplyAccentStates(dict, ink, paper, 0.15, -0.2);
        dict["SystemAccentColor"] = ink;
        dict["SystemAccentColorLight1"] = Shade(ink, 0.15);
        dict["SystemAccentColorLight2"] = Shade(ink, 0.30);
        dict["SystemAccentColorLight3"] = Shade(ink, 0.45);
        dict["SystemAccentColorDark1"] = Shade(ink, -0.15);
        dict["SystemAccentColorDark2"] = Shade(ink, -0.30);
        dict["SystemAccentColorDark3"] = Shade(ink, -0.45);
    }

    public static void ApplyAccentStates(IResourceDictionary res, Color accent, Color onAccent, double hover, double pressed)
    {
        var fill = new SolidColorBrush(accent);
        // Each state's fill is checked against the label drawn on it.
        var hoverFill = new SolidColorBrush(ShiftFill(accent, onAccent, hover));
        var pressedFill = new SolidColorBrush(ShiftFill(accent, onAccent, pressed));
        foreach (var key in AccentFillKeys)
        {
            res[key] = fill;
            res[key + "PointerOver"] = hoverFill;
            res[key + "Pressed"] = pressedFill;
        }

        var on = new SolidColorBrush(onAccent);
        res["OnAccentBrush"] = on;
        foreach (var key in OnAccentKeys)
        {
            res[key] = on;
            res[key + "PointerOver"] = on;
            res[key + "Pressed"] = on;
        }

        foreach (var row in SelectedRowKeys)
        {
            res[row.Key] = new SolidColorBrush(accent, row.Alpha);
        }
    }

    /// <summary>
    /// A fill's hover/pressed step, shifted by <paramref name="amount"/> or the reverse — whichever
    /// keeps enough contrast against the label and a visible difference from the fill.
    /// </summary>
    public static Color ShiftFill(Color fill, Color label, double amount)
    {
        var lightened = Shade(fill, amount);
        if (ContrastRatio(lightened, label) >= Math.Min(ContrastRatio(fill, label), MinAccentContrast)
            && ContrastRatio(lightened, fill) >= MinVisibleShift)
        {
            return lightened;
        }

        return Shade(fill, -amount);
    }

    /// <summary>
    /// The label drawn on an accent fill: white or the dark label, whichever contrasts more
    /// (white on a tie).
    /// </summary>
    public static Color OnAccent(Color fill) =>
        ContrastRatio(fill, Colors.White) >= ContrastRatio(fill, DarkLabel)
            ? Colors.White
            : DarkLabel;

    /// <summary>
    /// Writes the corner-radius tokens from one base radius, clamped to 0–28; the other tiers are
    /// fixed multiples of it.
    /// </summary>
    public static void ApplyCornerRadius(IResourceDictionary res, double radius)
    {
        var r = Math.Clamp(radius, 0, 28);
        res["SoftRadius"] = new CornerRadius(r);
        res["SoftRadiusSmall"] = new CornerRadius(Math.Round(r * 0.55));
        res["SoftRadiusLarge"] = new CornerRadius(Math.Round(r * 1.35));
        res["ControlCornerRadius"] = new CornerRadius(Math.Round(r * 0.55));
        res["OverlayCornerRadius"] = new CornerRadius(r);
        res["SoftRadiusPill"] = new CornerRadius(Math.Round(r * 2.5));
    }

    /// <summary>
    /// The font stack for a language: the packaged faces with the CJK faces in the language's
    /// order, then OS fallbacks.
    /// <para>With <paramref name="systemFont"/> on, the platform's UI faces go first and the
    /// packaged stack follows; where no usable platform face is found, the packaged stack
    /// alone is returned.</para>
    /// </summary>
    public static string FontFamilies(string language, bool systemFont = false)
    {
        var first = CjkOrder(language);
        var traditional = AppLanguages.IsTraditionalChinese(language) ? TraditionalChineseSystem + ", " : "";
        var packaged = $"{Latin}, {Arabic}, {Devanagari}, {Bengali}, {Thai}, {traditional}{string.Join(", ", first.Select(f => f.Key))}, " +
            "Segoe UI, Nirmala UI, Leelawadee UI, " + string.Join(", ", first.Select(f => f.Tail)) + ", Kohinoor Devanagari, Geeza Pro, Thonburi, sans-serif";
        if (!systemFont)
        {
            return packaged;
        }
        var platform = OperatingSystem.IsWindows()
            ? "Segoe UI Variable Text, Segoe UI, Nirmala UI, Leelawadee UI, " + traditional + string.Join(", ", first.Select(f => f.Tail))
            : OperatingSystem.IsMacOS()
                ? ".AppleSystemUIFont, SF Pro Text, SF Pro, Geeza Pro, Kohinoor Devanagari, Kohinoor Bangla, Thonburi, " + traditional + string.Join(", ", first.Select(f => f.Tail))
                : LinuxDefaultFont();
        return string.IsNullOrEmpty(platform)
            ? packaged
            : string.Join(", ", platform.Split(", ").Select(name => $"fonts:System#{name}")) + ", " + packaged;
    }

    /// <summary>
    /// The CJK faces in the language's own preference order: Japanese first for Japanese,
    /// Chinese first for Chinese, otherwise Korean, Chinese, Japanese.
    /// </summary>
    private static (string Key, string Tail)[] CjkOrder(string language)
    {
        if (language.StartsWith("ja", StringComparison.OrdinalIgnoreCase))
        {
            return new[] { Japanese, Korean, Chinese };
        }

        return language.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
            ? new[] { Chinese, Korean, Japanese }
            : new[] { Korean, Chinese, Japanese };
    }

    private static string? _linuxDefaultFont;

    /// <summary>
    /// The host's default font family, but only when it has no glyph for U+4E00; otherwise the
    /// empty string, so the caller falls back to the packaged stack. A found result is cached.
    /// </summary>
    private static string LinuxDefaultFont()
    {
        var cached = _linuxDefaultFont;
        if (cached is not null)
        {
            return cached;
        }
        try
        {
            var defaultName = FontManager.Current.DefaultFontFamily.Name;
            var picked = FontManager.Current.TryGetGlyphTypeface(
                             new Typeface(defaultName, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal), out var face)
                         && face.CharacterToGlyphMap.GetGlyph(0x4E00) == 0
                ? face.FamilyName
                : "";
            _linuxDefaultFont = picked;
            return picked;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return "";
        }
    }

    /// <summary>
    /// The OS faces only, in the same CJK order as <see cref="FontFamilies"/>.
    /// </summary>
    public static string SystemFontFamilies(string language)
    {
        var first = CjkOrder(language);
        var traditional = AppLanguages.IsTraditionalChinese(language) ? TraditionalChineseSystem + ", " : "";
        return $"Segoe UI, Nirmala UI, Leelawadee UI, {traditional}{string.Join(", ", first.Select(f => f.Tail))}, sans-serif";
    }

    /// <summary>Publishes the reading direction for the language: a FlowDirection and the
    /// matching forward-arrow glyph.</summary>
    public static void ApplyFlowDirection(IResourceDictionary res, string language)
    {
        var rtl = IsRightToLeft(language);
        res[FlowDirectionKey] = rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        res[ForwardArrowKey] = rtl ? "←" : "→";
    }

    public const string FlowDirectionKey = "AppFlowDirection";
    public const string ForwardArrowKey = "AppForwardArrow";

    public static bool IsRightToLeft(string language)
    {
        try
        {
            return System.Globalization.CultureInfo.GetCultureInfo(language).TextInfo.IsRightToLeft;
        }
        catch (System.Globalization.CultureNotFoundException)
        {
            return false;
        }
    }

    public static FontFamily FontFamilyFor(string language, bool systemFont = false) => FontFamily.Parse(FontFamilies(language, systemFont));

    /// <summary>Blends toward white (amount&gt;0) or black (amount&lt;0).</summary>
    public static Color Shade(Color c, double amount)
    {
        // Negative amounts scale by 1+amount, the reverse of blending toward white.
        byte mix(byte v) => amount >= 0 ? (byte)Math.Round(v + (255 - v) * amount) : (byte)Math.Round(v * (1 + amount));
        return Color.FromArgb(c.A, mix(c.R), mix(c.G), mix(c.B));
    }

    public static double Luminance(Color c) =>
        (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;

    public static double RelativeLuminance(Color c)
    {
        static double Channel(byte value)
        {
            var normal = value / 255.0;
            return normal <= 0.03928
                ? normal / 12.92
                : Math.Pow((normal + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    public static double ContrastRatio(Color a, Color b)
    {
        var la = RelativeLuminance(a);
        var lb = RelativeLuminance(b);
        var bright = Math.Max(la, lb);
        var dark = Math.Min(la, lb);
        return (bright + 0.05) / (dark + 0.05);
    }
}
