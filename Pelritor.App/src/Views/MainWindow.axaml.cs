/*
 * One view model is shared as the data context of the canvas, footer and toolbar. Its request
 * events drive the canvas and focus. The canvas's crop and corner streams feed sizes and corner
 * positions back into it, and closing the window disposes it.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Reactive;
using Avalonia.Threading;
using Pelritor.App.Controls;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;
using System.Linq;

namespace Pelritor.App.Views;

public partial class CropOverlayWindow : Window
{
    public CropOverlayWindow() => InitializeComponent();

    public CropOverlayWindow(CropOverlayViewModel vm) : this()
    {
        Motion.Track(this);
        UiZoom.Track(this);
        Canvas.DataContext = vm;
        FooterButtons.DataContext = vm;
        Toolbar.DataContext = vm;
        DataContext = vm;
        Aspects.ItemsSource = CropMath.AspectModes;
        vm.ResetRequested += frame => Canvas.ResetCrop(frame);
        vm.AspectRatioChanged += ratio => Canvas.SetAspectRatio(ratio);
        vm.CornersResetRequested += Canvas.ResetCorners;
        // Posting at Input priority defers the focus change until the dispatcher runs queued work
        // at that priority.
        vm.PerspectiveTurnedOn += () => Dispatcher.UIThread.Post(() => CornerTopLeft.Focus(NavigationMethod.Tab), DispatcherPriority.Input);
        vm.CloseRequested += Close;
        Canvas.CropChanged.Subscribe(new AnonymousObserver<Avalonia.Rect>(rect => vm.UpdateDimensions(rect)));
        Canvas.CornersChanged.Subscribe(new AnonymousObserver<CropQuad>(corners => {
            vm.UpdateCorners(corners);
            PlaceCorners();
        }));
        Canvas.SizeChanged += (_, _) => PlaceCorners();
        HookCorners();
        Closed += (_, _) => vm.Dispose();
    }

    /// <summary>The perspective corner marks, in CropQuad's order.</summary>
    private Control[] Corners => [CornerTopLeft, CornerTopRight, CornerBottomRight, CornerBottomLeft];

    /// <summary>Puts each corner mark over its corner of the quad on the drawn picture.</summary>
    private void PlaceCorners()
    {
        var picture = Canvas.PictureBounds();
        for (int i = 0; i < Corners.Length; i++)
        {
            var at = CropCanvas.OnScreen(Canvas.Quad[i], picture);
            Avalonia.Controls.Canvas.SetLeft(Corners[i], at.X - 7);
            Avalonia.Controls.Canvas.SetTop(Corners[i], at.Y - 7);
        }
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
