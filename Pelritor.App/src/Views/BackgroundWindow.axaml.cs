using Avalonia.Controls;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

/// <summary>The Background/Presets window.</summary>
public partial class BackgroundWindow : Window
{
    /// <summary>Attaches the view model.</summary>
    public void Wire(BackgroundViewModel vm)
    {
        DataContext = vm;
    }
}
