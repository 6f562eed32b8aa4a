using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

public partial class EngineSetupWindow : Window
{
    // Smallest gap kept between the window and the screen edge.
    private const double ScreenMargin = 12;
    private PixelRect? _area;
    private double _scaling = 1;

    public EngineSetupWindow()
    {
        InitializeComponent();
        Motion.Track(this);
        UiZoom.Track(this, fitsItself: true);

        DataContextChanged += (_, _) =>
        {
            if (DataContext is EngineSetupViewModel vm)
            {
                vm.CloseRequested += (_, _) => Close();
            }
        };

        Closed += (_, _) =>
        {
            if (DataContext is EngineSetupViewModel vm)
            {
                vm.Release();
            }
        };

        Opened += (_, _) => FitToScreen();
        SizeChanged += (_, e) => KeepInside(e.NewSize.Height);
    }

    private void FitToScreen()
    {
        // Fit the screen the window sits on, falling back to the primary screen.
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen != null)
        {
            FitTo(screen.WorkingArea, screen.Scaling);
        }
    }

    // Lets a caller that owns the window do the fitting.
    internal void FitTo(PixelRect area, double scaling)
    {
        _area = area;
        _scaling = scaling;
        MaxHeight = Math.Max(base.MinHeight, area.Height / scaling - FrameHeight() - 24);
        KeepInside(Math.Min(ClientSize.Height, MaxHeight));
    }

    // Keeps the window vertically inside the working area after a size change.
    private void KeepInside(double clientHeight)
    {
        if (_area is not { } area)
        {
            return;
        }

        var height = (int)Math.Ceiling((clientHeight + FrameHeight()) * _scaling);
        if (Position.Y >= area.Y && Position.Y + height <= area.Bottom)
        {
            return;
        }

        var margin = (int)Math.Round(ScreenMargin * _scaling);
        var y = Math.Max(area.Y + margin, Math.Min(Position.Y, area.Bottom - margin - height));
        Position = new PixelPoint(Position.X, y);
    }

    private double FrameHeight()
    {
        return FrameSize is { } frame ? Math.Max(0, frame.Height - ClientSize.Height) : 0;
    }
}
