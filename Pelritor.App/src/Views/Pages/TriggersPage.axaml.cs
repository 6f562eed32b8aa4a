using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Pelritor.App.ViewModels.Pages;

namespace Pelritor.App.Views.Pages;

public partial class TriggersPage : UserControl
{
    // Key-up is raised on whichever element currently owns the pointer
    // capture — which can differ from the element that had focus when
    // recording started (e.g. a click between KeyDown and KeyUp moves
    // focus + capture elsewhere). Filtering the up handler by the same
    // element would miss the event and strand the recorder forever.
    private System.Nullable<Key> _recordedKey;

    public TriggersPage()
    {
        InitializeComponent();
        AddHandler(InputElement.KeyDownEvent, OnRecorderKeyDown, RoutingStrategies.Tunnel);
        AddHandler(InputElement.KeyUpEvent, OnRecorderKeyUp, RoutingStrategies.Tunnel);
    }

    private void OnRecorderKeyDown(object sender, KeyEventArgs e)
    {
        var button = (e.Source as Visual)?.FindAncestorOfType<ToggleButton>(includeSelf: true);
        bool recorded = button?.DataContext switch
        {
            TriggerGestureViewModel gesture when gesture.IsRecording
                && button.Classes.Contains("recorder")
                => gesture.Record(e.Key, e.KeyModifiers),
            FlipOptionsViewModel flip when flip.IsRecording
                && button.Name == "FlipRecorder"
                => flip.Record(e.Key),
            _ => false,
        };
        if (!recorded)
        {
            return;
        }

        e.Handled = true;
        _recordedKey = e.Key;
    }

    private void OnRecorderKeyUp(object sender, KeyEventArgs e)
    {
        if (_recordedKey != e.Key)
        {
            return;
        }

        _recordedKey = null;
        e.Handled = true;
    }
}
