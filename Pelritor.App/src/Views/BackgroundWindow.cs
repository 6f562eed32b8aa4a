using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Pelritor.App.ViewModels;
using Pelritor.Engines.Magick;

namespace Pelritor.App.Views;

/// The background designer. Escape closes, Enter saves (or closes once finished), and the
/// arrow keys step along the focused radio group.
public partial class BackgroundWindow : Window
{
    private bool _focusByKeyboard;

    public BackgroundWindow()
    {
        InitializeComponent();

        // Remember whether focus arrived by keyboard, counting handled events too.
        AddHandler(GotFocusEvent, (_,  e) =>
            _focusByKeyboard = e.NavigationMethod is NavigationMethod.Directional
                                                  or NavigationMethod.Tab, RoutingStrategies.Bubble, true);
        AddHandler(KeyDownEvent, OnKeyDownFirst, RoutingStrategies.Tunnel);

        // Swallow the release of Enter / Space unless a focused control takes them.
        AddHandler(KeyUpEvent, (_, e) =>
        {
            if ((e.Key is Key.Enter or Key.Space) && !ControlTakes(e))
                e.Handled = true;
        }, RoutingStrategies.Tunnel);

        DataContextChanged += (_, _) =>
        {
            if (DataContext is not BackgroundViewModel vm) return;

            vm.CloseRequested += Close;
            vm.PickPicture = PickPictureAsync;
            Closed += (_, _) => vm.Dispose();
        };
    }

    private BackgroundViewModel? ViewModel => DataContext as BackgroundViewModel;

    /// Exposed for the composite layout preview to render off-screen.
    internal Panel PreviewCanvas => Canvas;

    /// True while a keyboard-focused checkbox/button/radio handles the key itself. Arrow keys
    /// are never claimed here, so the window can still step along a radio group.
    private bool ControlTakes(KeyEventArgs e)
    {
        if (!_focusByKeyboard || e.KeyModifiers != KeyModifiers.None) return false;

        return FocusManager?.GetFocusedElement() switch
        {
            RadioButton or CheckBox => e.Key == Key.Space,
            Button => e.Key is Key.Enter or Key.Space,
            _ => false,
        };
    }

    /// Tunnel-phase dispatch of window keys, before the focused control can act on them.
    private void OnKeyDownFirst(object? sender, KeyEventArgs e)
    {
        if (ViewModel is not { } vm) return;

        if (ControlTakes(e)) return;
        
        // Only act when focus is inside this window itself.
        if (FocusManager?.GetFocusedElement() is Visual v && TopLevel.GetTopLevel(v) != this) return;

        switch (e.Key)
        {
            case Key.Escape:
                vm.CloseCommand.Execute(null);
                e.Handled = true;
                break;

            // Enter saves, or closes when the work is finished.
            case Key.Enter:
                if (vm.IsFinished)
                {
                    vm.CloseCommand.Execute(null);
                    e.Handled = true;
                }
                else if (e.KeyModifiers == KeyModifiers.None)
                {
                    if (vm.SaveCommand.CanExecute(null))
                        vm.SaveCommand.Execute(null);
                    e.Handled = true;
                }
                break;

            // Plain arrow: pick the neighbouring radio in the focused one's group.
            case Key.Left or Key.Up or Key.Right or Key.Down:
                if (_focusByKeyboard
                    && e.KeyModifiers == KeyModifiers.None
                    && FocusManager?.GetFocusedElement() is RadioButton { GroupName: { } group } picked)
                {
                    ChooseAlong(picked, group, e.Key);
                    e.Handled = true;
                }
                break;
        }
    }

    /// Picks the neighbouring radio in the focused one's group, wrapping around: left or up
    /// goes back one, right or down forward one. Only effectively visible and enabled radios count.
    private void ChooseAlong(RadioButton choice, string group, Key key)
    {
        var radios = this.GetVisualDescendants().OfType<RadioButton>()
                         .Where(r => r.GroupName == group
                                     && r.IsEffectivelyVisible
                                     && r.IsEffectivelyEnabled).ToList();

        var i = radios.IndexOf(choice);
        if (i < 0 || radios.Count < 2) return;

        var direction = key is Key.Left or Key.Up ? -1 : 1;

        // Right-to-left rows are mirrored, so the horizontal arrows step the other way.
        if (key is Key.Left or Key.Right && choice.FlowDirection == FlowDirection.RightToLeft)
            direction = -direction;

        var other = radios[((i + direction) % radios.Count + radios.Count) % radios.Count];

        // Focusing alone doesn't check the radio like a click would, so run its command directly.
        other.Focus(NavigationMethod.Directional);

        if (other.Command?.CanExecute(other.CommandParameter) == true)
            other.Command.Execute(other.CommandParameter);
    }

    // The picker needs the window's storage provider, so the view hands it to the ViewModel
    // as a delegate.
    private async Task<string?> PickPictureAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(ViewModel?.PicturesFilterName ?? "Images") { Patterns = BackdropComposer.PictureBehindPatterns } },
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }
}
