/*
 * The clip window: the sliders move the playhead, the start and the end through the view model
 * (their values only follow it), the list picks a piece; Cancel, or the end of the run, closes it,
 * and closing it any way disposes the view model.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Pelritor.App.Controls;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

public partial class ClipWindow : Window
{
    /// <summary>Seconds an arrow key moves the active handle; with Shift, ten times as far.</summary>
    private const double NudgeStep = 0.1;

    private bool _showingPiece;

    public ClipWindow() => InitializeComponent();

    public ClipWindow(ClipWindowViewModel vm) : this()
    {
        DataContext = vm;
        Motion.Track(this);
        UiZoom.Track(this);
        vm.CloseRequested += Close;
        vm.PropertyChanged += OnViewModelChanged;
        Closed += (_, _) =>
        {
            vm.PropertyChanged -= OnViewModelChanged;
            vm.Dispose();
        };
        PlayheadSlider.ValueChanged += (_, e) => Move(ClipHandle.Playhead, vm.Playhead, e);
        StartSlider.ValueChanged += (_, e) => Move(ClipHandle.Start, vm.Start, e);
        EndSlider.ValueChanged += (_, e) => Move(ClipHandle.End, vm.End, e);
        PieceList.SelectionChanged += (_, _) =>
        {
            if (!_showingPiece && PieceList.SelectedIndex >= 0) vm.SelectPiece(PieceList.SelectedIndex, ClipLane.Video);
        };
        KeyDown += OnKeyDown;
    }

    private ClipWindowViewModel Vm => (ClipWindowViewModel)DataContext!;

    /// <summary>A slider the user moved: its value differs from what the view model holds.</summary>
    private void Move(ClipHandle handle, double held, RangeBaseValueChangedEventArgs e)
    {
        if (Math.Abs(e.NewValue - held) > 1e-6) Vm.MoveHandle(handle, e.NewValue);
    }

    /// <summary>The list shows the view model's piece again once the pieces are replaced.</summary>
    private void OnViewModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(ClipWindowViewModel.Pieces) or nameof(ClipWindowViewModel.SelectedIndex))) return;
        Dispatcher.UIThread.Post(() =>
        {
            _showingPiece = true;
            PieceList.SelectedIndex = Vm.SelectedIndex < Vm.Pieces.Count ? Vm.SelectedIndex : -1;
            _showingPiece = false;
        });
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled) return;
        var step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? NudgeStep * 10 : NudgeStep;
        switch (e.Key)
        {
            case Key.Left: Vm.Nudge(-step); break;
            case Key.Right: Vm.Nudge(step); break;
            case Key.Space: Vm.PlayPause(); break;
            default: return;
        }
        e.Handled = true;
    }

    private async void OnAddMusic(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Vm.MusicPickerTitle,
            FileTypeFilter = [new FilePickerFileType(Vm.MusicFilesName) { Patterns = MergeOrderViewModel.MusicPatterns }],
        });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path) await Vm.AddMusicAsync(path);
    }
}
