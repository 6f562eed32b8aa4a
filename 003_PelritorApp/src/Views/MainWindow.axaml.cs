/*
 * One view model is shared as the data context of the canvas, footer, toolbar and dial. Its
 * request callbacks drive the canvas and focus. The canvas's crop and corner streams feed sizes
 * and corner positions back into it, and closing the window disposes it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Pelritor.App.Controls;
using Pelritor.App.ViewModels;
using System.Linq;

namespace Pelritor.App.Views;

public partial class CropOverlayWindow : Window
{
    public CropOverlayWindow()
    {
        InitializeComponent();
        var vm = new CropOverlayViewModel();
        Canvas.DataContext = vm;
        FooterButtons.DataContext = vm;
        Toolbar.DataContext = vm;
        Dial.DataContext = vm;
        vm.StartCaptureRequested = frame => Canvas.ResetCrop(frame);
        vm.SetRatioOnCanvasRequested = ratio => Canvas.SetAspectRatio(ratio);
        // Posting at Input priority defers the focus change until the dispatcher runs queued work
        // at that priority.
        vm.FocusDialRequested = () => Dispatcher.UIThread.Post(() => CornerTopLeft.Focus(NavigationMethod.Tab), DispatcherPriority.Input);
        Canvas.CropChanged.Subscribe(rect => vm.UpdateDimensions(rect));
        Canvas.CornersChanged.Subscribe(corners => {
            vm.UpdateCorners(corners);
            PlaceCorners();
        });
        Closed += (_, _) => vm.Dispose();
    }

    private void FocusDial(bool byKeyboard)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // With no selected segment, the first segment is used; an empty dial leaves focus
            // unchanged.
            RingSegment? selected = Dial.Segments.FirstOrDefault(s => s.IsSelected) ?? Dial.Segments.FirstOrDefault();
            if (selected is null) return;
            selected.Focus(byKeyboard ? NavigationMethod.Tab : NavigationMethod.Pointer);
        });
    }

    private void FocusCorner(int corner) => Corners[corner].Focus(NavigationMethod.Pointer);

    private void HookCorners()
    {
        for (int i = 0; i < Corners.Length; i++)
        {
            // The index is copied so each handler keeps its own corner; capturing i would make
            // every handler see Corners.Length.
            int corner = i;
            Corners[i].GotFocus += (_, _) => Canvas.SelectedCorner = corner;
        }
    }
}
