using Avalonia.Controls;
using Avalonia.Interactivity;
using Pelritor.App.Services;

namespace Pelritor.App.Views;

/// <summary>The rename tool's window: closes with true on OK, false on Cancel.</summary>
public partial class RenameToolWindow : Window
{
    public RenameToolWindow()
    {
        InitializeComponent();
        Motion.Track(this);
        UiZoom.Track(this);
    }

    private void OnOk(object? sender, RoutedEventArgs e) => Close(true);
    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
