/*
 * Settings → Theme: the accent (a swatch or any colour), ready-made looks that set the accent and
 * the light or dark mode together, the donut's opacity and the zoom of every window. Each change is
 * applied at once through ThemeService (or UiZoom) and stored.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Controls;
using Pelritor.App.Services;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>A ready-made look: its accent and mode under one name.</summary>
public sealed record ThemePreset(string Key, string Name, Color Color, ThemeMode Mode);

public sealed partial class ThemePageViewModel : ObservableObject
{
    private readonly UserDataStore _store;
    private readonly ThemeService _theme;
    private readonly ILocalizer _loc;

    public ThemePageViewModel(UserDataStore store, ThemeService theme, ILocalizer loc)
    {
        _store = store;
        _theme = theme;
        _loc = loc;
        // If the stored accent string does not parse, the default accent is used. Assigning the
        // backing field rather than the property keeps OnAccentChanged from running, so building
        // the page neither applies nor saves anything.
        _accent = Color.TryParse(store.Settings.Theme.Accent, out var accent) ? accent : Color.Parse(SoftPalette.DefaultAccent);
        _donutOpacity = store.Settings.Donut.Opacity;
        Presets =
        [
            new("lavender", loc["theme.preset.lavender"], Color.Parse(SoftPalette.DefaultAccent), ThemeMode.System),
            new("ocean", loc["theme.preset.ocean"], Color.Parse("#2F7FD8"), ThemeMode.Light),
            new("forest", loc["theme.preset.forest"], Color.Parse("#2E9E6A"), ThemeMode.Light),
            new("sunset", loc["theme.preset.sunset"], Color.Parse("#E2703A"), ThemeMode.Light),
            new("night", loc["theme.preset.night"], Color.Parse("#8E7CF0"), ThemeMode.Dark),
            new("ember", loc["theme.preset.ember"], Color.Parse("#E5484D"), ThemeMode.Dark),
        ];
        // The preview ring shows the first four presets as slices, each with the preset's key as
        // its id and its localised name as its label.
        PreviewItems = Presets.Take(4).Select(p => new DonutItem { Id = p.Key, Label = p.Name }).ToList();
        // UiZoom.Changed is a static event, so this page hears about zoom changes made from any
        // window and re-reads ZoomText each time.
        UiZoom.Changed += OnZoomChanged;
    }

    /// <summary>The swatches offered for the accent.</summary>
    public IReadOnlyList<Color> Accents { get; } =
        [.. new[] { SoftPalette.DefaultAccent, "#2F7FD8", "#0FA3B1", "#2E9E6A", "#8AB02C", "#E0A100", "#E2703A", "#E5484D", "#D6409F", "#6E56CF" }.Select(Color.Parse)];

    public IReadOnlyList<ThemePreset> Presets { get; }

    /// <summary>The slices of the preview donut.</summary>
    public IReadOnlyList<DonutItem> PreviewItems { get; }

    [ObservableProperty] private Color _accent;
    [ObservableProperty] private double _donutOpacity;

    /// <summary>
    /// P0 writes the scale as a whole percentage, spaced in the current culture's way: a scale of
    /// 1.25 shows as 125%.
    /// </summary>
    public string ZoomText => $"{UiZoom.Scale:P0}";

    partial void OnAccentChanged(Color value)
    {
        var theme = _store.Settings.Theme;
        // The accent is stored as #RRGGBB and the alpha is dropped. For example, a colour with R
        // 47, G 127 and B 216 is stored as "#2F7FD8".
        theme.Accent = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
        // Any accent change, including one made through a ready-made look, switches the style to
        // Accent.
        theme.Style = ThemeStyle.Accent;
        Save();
    }

    partial void OnDonutOpacityChanged(double value)
    {
        // The stored opacity is held between MinOpacity and 1, but the bound property keeps the
        // raw value. The write to disk is scheduled for later rather than done at once.
        _store.Settings.Donut.Opacity = Math.Clamp(value, DonutSettings.MinOpacity, 1);
        DonutLookSave.Schedule(_store);
    }

    [RelayCommand]
    private void ApplyPreset(ThemePreset? preset)
    {
        if (preset is null) return;
        _store.Settings.Theme.PresetKey = preset.Key;
        _store.Settings.Theme.Mode = preset.Mode;
        // When the look's colour equals the current accent, assigning Accent would raise no change
        // and OnAccentChanged would not run. Save is called directly so the new mode and preset
        // key are still applied and stored.
        if (Accent == preset.Color) Save();
        else Accent = preset.Color;
    }

    [RelayCommand]
    private void ZoomIn() => UiZoom.ZoomIn();

    [RelayCommand]
    private void ZoomOut() => UiZoom.ZoomOut();

    [RelayCommand]
    private void ResetZoom() => UiZoom.Reset();

    private void Save()
    {
        // The theme is applied before the settings are written, so the window updates even if
        // writing to disk is slow.
        _theme.Apply();
        _store.SaveSettings();
    }

    private void OnZoomChanged(object? sender, EventArgs e) => OnPropertyChanged(nameof(ZoomText));
}
