using Avalonia.Data.Converters;
using Avalonia.Media;
using Pelritor.App.Services;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>Converters for presentation that has to react to the system accent.</summary>
public static class ThemeConverters
{
    /// <summary>The on-accent colour for the bound accent, as a solid brush.</summary>
    public static readonly IValueConverter OnColor = new FuncValueConverter<Color, IBrush>(
        c => new SolidColorBrush(SoftPalette.OnAccent(c)));

    /// <summary>The bound colour as a solid brush (a brush has no DataContext to bind its colour from).</summary>
    public static readonly IValueConverter Fill = new FuncValueConverter<Color, IBrush>(c => new SolidColorBrush(c));
}
