using Avalonia.Controls;
using Avalonia.Input;
using Pelritor.App.ViewModels;
using Pelritor.App.ViewModels.Pages;

namespace Pelritor.App.Views.Pages;

/// <summary>The editor for the preset selected on the presets page.</summary>
public partial class PresetEditorView : UserControl
{
    private PresetFormatTip? _tip;

    public PresetEditorView()
    {
        InitializeComponent();
        // The tip is worked out when it opens, for the preset as edited so far; SHIFT shows every name.
        FormatTipIcon.AddHandler(ToolTip.ToolTipOpeningEvent, (_, _) =>
        {
            if (DataContext is not PresetEditorViewModel editor)
                return;
            _tip = editor.FormatTip();
            _tip.EnsureBuilt();
            FormatTipPanel.DataContext = _tip;
        });
        KeyDown += (_, e) => { if (_tip is not null && e.Key is Key.LeftShift or Key.RightShift) _tip.IsExpanded = true; };
        KeyUp += (_, e) => { if (_tip is not null && e.Key is Key.LeftShift or Key.RightShift) _tip.IsExpanded = false; };
    }
}
