using Avalonia.Controls;
using Avalonia.Media;
using Pelritor.App.Services;
using Pelritor.App.ViewModels.Pages;

namespace Pelritor.App;

public partial class App
{
    /// <summary>The bubble of a profile that names no extensions: any file, in the accent colour.</summary>
    public static TermLook AccentTie =>
        new("*", Current?.TryFindResource("AccentColor", out var accent) == true && accent is Color color ? color : Color.Parse(SoftPalette.DefaultAccent));
}
