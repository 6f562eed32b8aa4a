using Avalonia.Controls;

namespace Pelritor.App.Views.Pages;

/// <summary>The editor for the preset selected on the presets page.</summary>
public partial class PresetEditorView : UserControl
{
    public PresetEditorView()
    {
        InitializeComponent();
    }
}
