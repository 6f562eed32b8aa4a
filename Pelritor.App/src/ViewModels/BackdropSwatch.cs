using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Pelritor.App.ViewModels;

/// <summary>A background swatch: a gradient (from ≠ to) or a plain colour (from = to).</summary>
public sealed partial class BackdropSwatch : ObservableObject
{
    private readonly BackgroundViewModel _owner;

    [ObservableProperty] private string name = "";

    [ObservableProperty] private bool isSelected;

    public BackdropSwatch(string from, string to, string nameKey, BackgroundViewModel owner)
    {
        _owner = owner;
        From = from;
        To = to;
        NameKey = nameKey;
        var gradient = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
        };
        gradient.GradientStops.Add(new GradientStop(Color.Parse(from), 0));
        gradient.GradientStops.Add(new GradientStop(Color.Parse(to), 1));
        Brush = gradient;
    }

    public string From { get; }
    public string To { get; }
    public string NameKey { get; }
    public IBrush Brush { get; }

    [RelayCommand]
    private void Choose() => _owner.Choose(this);
}
