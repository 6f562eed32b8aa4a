using Avalonia.Media;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>One bubble of a profile's row of extensions: its text and the colour it is tied to.</summary>
public sealed record TermLook(string Text, Color Tie)
{
    public IBrush Brush => new SolidColorBrush(Tie, 0.22);
}
