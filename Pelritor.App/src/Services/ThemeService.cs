/*
 * Applies the user's look to the application's resources: light, dark or the system's mode, the
 * user's own colours from theme.json (CustomTheme) over the built-in palette, the accent (or the
 * monochrome style), the corner radius, the font stack and reading direction of the language, and
 * whether the interface animates. The setup's App.ApplyLook is the model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Pelritor.Core.Settings;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.Services;

public sealed class ThemeService
{
    /// <summary>The brush each colour name of theme.json replaces.</summary>
    private static readonly IReadOnlyDictionary<string, string[]> CustomKeys = new Dictionary<string, string[]>
    {
        ["page"] = ["PageBrush", "WindowBackgroundBrush"],
        ["surface"] = ["SurfaceBrush", "SurfaceCardBrush", "CardBackgroundBrush"],
        ["surfaceAlt"] = ["SurfaceAltBrush"],
        ["border"] = ["SubtleBorderBrush"],
        ["text"] = ["TextPrimaryBrush"],
        ["textSecondary"] = ["TextSecondaryBrush"],
        ["danger"] = ["DangerBrush"],
        ["success"] = ["SuccessBrush"],
        ["warning"] = ["WarningBrush"],
    };

    private readonly UserDataStore _store;
    private readonly ILogger<ThemeService> _log;
    private string _language = "en";

    public ThemeService(UserDataStore store, ILogger<ThemeService> log)
    {
        _store = store;
        _log = log;
    }

    public ThemeSettings Current => _store.Settings.Theme;

    /// <summary>Applies the stored theme settings and custom colours.</summary>
    public void Apply()
    {
        if (Application.Current is not { } app) return;
        var theme = Current;
        var res = app.Resources;

        app.RequestedThemeVariant = theme.Mode switch
        {
            ThemeMode.Light => ThemeVariant.Light,
            ThemeMode.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
        var dark = app.ActualThemeVariant == ThemeVariant.Dark;

        ApplyCustomColours(res);

        SoftPalette.ClearTopLevelAccent(res);
        if (theme.Style == ThemeStyle.Monochrome)
            SoftPalette.ApplyMonochromeAccent(res, dark);
        else
            SoftPalette.ApplyAccent(res, Color.TryParse(theme.Accent, out var accent) ? accent : Color.Parse(SoftPalette.DefaultAccent));
        SoftPalette.ApplyCornerRadius(res, theme.CornerRadius);
        ApplyLanguage(_language);
        Motion.Set(theme.ReduceMotion != true);
    }

    /// <summary>The font stack and reading direction of <paramref name="language"/>.</summary>
    public void ApplyLanguage(string language)
    {
        _language = language;
        if (Application.Current is not { } app) return;
        app.Resources["AppFontFamily"] = SoftPalette.FontFamilyFor(language, Current.UseSystemFont);
        SoftPalette.ApplyFlowDirection(app.Resources, language);
    }

    /// <summary>Lays the colours of theme.json over the built-in light and dark palettes.</summary>
    private void ApplyCustomColours(IResourceDictionary res)
    {
        if (CustomTheme.Load(_store.Directory, _log) is not { } custom) return;
        Lay(custom.Light, ThemeVariant.Light);
        Lay(custom.Dark, ThemeVariant.Dark);

        void Lay(Dictionary<string, string> colours, ThemeVariant variant)
        {
            if (colours.Count == 0 || !res.ThemeDictionaries.TryGetValue(variant, out var provider)
                || provider is not IResourceDictionary palette) return;
            foreach (var (name, value) in colours)
                foreach (var key in CustomKeys[name])
                    palette[key] = new SolidColorBrush(Color.Parse(value));
        }
    }
}
