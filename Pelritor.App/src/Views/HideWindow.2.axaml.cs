/*
 * The hide window: the canvas draws and moves the areas on the view model's area set; Cancel,
 * or the end of the run, closes it, and closing it any way disposes the view model.
 */
using Avalonia.Controls;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

public partial class HideWindow : Window
{
    public HideWindow() => InitializeComponent();

    public HideWindow(HideWindowViewModel vm) : this()
    {
        DataContext = vm;
        Motion.Track(this);
        UiZoom.Track(this);
        vm.CloseRequested += Close;
        Closed += (_, _) => vm.Dispose();
    }
}
