/*
 * A colour swatch that the annotation view model lists: it holds a colour string and a brush
 * parsed from it for drawing, and its Choose command passes the colour back through the owner's
 * SetColor.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Pelritor.App.ViewModels;

/// <summary>A palette dot.</summary>
public sealed partial class AnnotateSwatch : ObservableObject
{
    private readonly AnnotateViewModel _owner;

    [ObservableProperty] private string name;

    [ObservableProperty]
    private bool isSelected;

    public AnnotateSwatch(string color, string nameKey, AnnotateViewModel owner)
    {
        _owner = owner;
        Color = color;
        NameKey = nameKey;
        // Starts empty and is only filled once something sets the Name property.
        name = "";
        // Color.Parse throws on an unparseable string, so a bad colour fails here in the
        // constructor.
        Brush = new SolidColorBrush(Avalonia.Media.Color.Parse(color));
    }

    public string Color { get; }
    public string NameKey { get; }
    public IBrush Brush { get; }

    [RelayCommand]
    private void Choose() => _owner.SetColor(Color);
}
