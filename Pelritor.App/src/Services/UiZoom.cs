/*
 * Keeps one process-wide zoom factor and applies it to every tracked window by wrapping the
 * window's content in a tagged LayoutTransformControl, inside a vertical ScrollViewer for some
 * fixed-width windows. Windows are held weakly with their designed width and max height, so
 * non-resizable windows can grow with the zoom but stay within the screen's working area.
 * Command-modifier wheel and plus, minus or zero keys go through Set, which re-applies the scale
 * to every live window, raises Changed and restarts a save timer. Without Configure there is no
 * save callback and changes are never persisted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Pelritor.App.Services;

public static class UiZoom
{
    public const double Min = 0.7;
    public const double Max = 1.8;
    public const double Step = 0.1;
    internal static readonly TimeSpan SaveDelay = TimeSpan.FromMilliseconds(600);
    /// <summary>
    /// Compared against differences of event Timestamp values; a longer pause between wheel events
    /// restarts the accumulation.
    /// </summary>
    const ulong WheelPause = 1000;
    const double ScreenMargin = 12;
    const string Marker = "ui-zoom";
    /// <summary>
    /// Weak references let closed windows be collected; dead entries are pruned in Track.
    /// </summary>
    static readonly List<WeakReference<Window>> Windows = [];
    static readonly ConditionalWeakTable<Window, Designed> Sizes = new();
    static Action<double>? _save;
    static DispatcherTimer? _saveTimer;
    /// <summary>
    /// Fraction of a zoom step left over from earlier wheel events in the same direction.
    /// </summary>
    static double _wheel;
    static ulong _wheelAt;

    public static double Scale { get; private set; } = 1;

    public static event EventHandler? Changed;

    internal static bool SavePending => _saveTimer?.IsEnabled == true;

    public static void Configure(double scale, Action<double> save)
    {
        // Dropping the pending timer discards an unsaved earlier change, and remember false keeps
        // the loaded value from being written straight back.
        _saveTimer?.Stop();
        _save = save;
        Set(scale, false);
    }

    public static void Track(Window window, bool fitsItself = false)
    {
        lock (Windows)
        {
            Windows.RemoveAll(w => !w.TryGetTarget(out _));
            Windows.Add(new(window));
        }
        // Recorded before any zoom is applied, because Apply always scales from these values
        // rather than the current size.
        Sizes.AddOrUpdate(window, new Designed(window.Width, window.MaxHeight, fitsItself));
        // Tunnel routing lets the window see command+wheel before inner scrollable controls handle
        // it.
        window.AddHandler(InputElement.PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);
        window.AddHandler(InputElement.KeyDownEvent, OnKey, RoutingStrategies.Bubble);
        // WorkingArea can only find the window's own screen once it is visible, so sizing is
        // redone on open.
        window.Opened += (_, _) => Apply(window);
        window.SizeChanged += (_, _) => KeepOnScreen(window);
        Apply(window);
    }

    public static void Set(double scale, bool remember = true)
    {
        // NaN or infinity becomes 1, 2.5 clamps to 1.8, and 0.9 + 0.1 = 0.9999… rounds to 1.0.
        var next = Math.Round(Math.Clamp(double.IsFinite(scale) ? scale : 1, Min, Max), 2);
        var changed = Math.Abs(next - Scale) > 1e-9;
        Scale = next;
        List<Window> visible;
        // Snapshot taken under the lock so Apply runs without holding it.
        lock (Windows) visible = Windows.Select(w => w.TryGetTarget(out var x) ? x : null).OfType<Window>().ToList();
        foreach (var window in visible) Apply(window);
        if (!changed)
            return;
        if (remember)
            ScheduleSave();
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static void ZoomIn() => Set(Scale + Step);
    public static void ZoomOut() => Set(Scale - Step);
    public static void Reset() => Set(1);

    public static void Flush()
    {
        if (_saveTimer is not { IsEnabled: true })
            return;
        _saveTimer.Stop();
        _save?.Invoke(Scale);
    }

    static void ScheduleSave()
    {
        if (_save is null)
            return;
        if (_saveTimer is null)
        {
            _saveTimer = new() { Interval = SaveDelay };
            _saveTimer.Tick += (_, _) => Flush();
        }
        // Restarting the interval means a burst of changes saves once, 600 ms after the last one.
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    static void Apply(Window window)
    {
        if (window.Content is not Control content || !Sizes.TryGetValue(window, out var size))
            return;
        var fixedWidth = !window.CanResize && double.IsFinite(size.Width);
        // The Marker tag finds an earlier wrap, so repeated calls reuse it instead of nesting
        // wrappers.
        var zoom = content is LayoutTransformControl { Tag: Marker } t ? t : (content is ScrollViewer { Tag: Marker } s ? s.Content as LayoutTransformControl : null);
        if (zoom is null)
        {
            // Content is cleared first so the control is detached from the window before it
            // becomes the wrapper's child.
            window.Content = null;
            zoom = new LayoutTransformControl { Tag = Marker, Child = content };
            // These windows get vertical scrolling because their MaxHeight is capped below.
            window.Content = fixedWidth && !size.FitsItself ? new ScrollViewer
            {
                Tag = Marker,
                Content = zoom,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            } : zoom;
        }
        zoom.LayoutTransform = Math.Abs(Scale - 1) < 1e-9 ? null : new ScaleTransform(Scale, Scale);
        if (!fixedWidth)
            return;
        var area = WorkingArea(window);
        var width = size.Width * Scale;
        if (area is { } usable)
            width = Math.Min(width, Math.Max(size.Width, usable.Width - 24));
        window.Width = width;
        if (!size.FitsItself && area is { } height)
            window.MaxHeight = Math.Min(size.MaxHeight, Math.Max(window.MinHeight, height.Height - (window.FrameSize is { } f ? Math.Max(0, f.Height - window.ClientSize.Height) : 0) - 24));
    }

    static Rect? WorkingArea(Window window)
    {
        var screens = window.Screens;
        var screen = window.IsVisible ? screens.ScreenFromWindow(window) : null;
        screen ??= screens.Primary;
        if (screen is null || screen.Scaling <= 0) return null;
        var bounds = screen.WorkingArea;
        // Working area is in physical pixels; dividing by scaling gives the same units as window
        // Width.
        return new Rect(bounds.X / screen.Scaling, bounds.Y / screen.Scaling, bounds.Width / screen.Scaling, bounds.Height / screen.Scaling);
    }

    static void KeepOnScreen(Window window)
    {
        if (window.CanResize || !window.IsVisible || window.WindowState != WindowState.Normal)
            return;
        var screen = window.Screens.ScreenFromWindow(window);
        if (screen is null)
            return;
        var bounds = screen.WorkingArea;
        var frame = window.FrameSize ?? window.ClientSize;
        // Frame size is converted to physical pixels to match Position and the working area.
        var width = (int)Math.Ceiling(frame.Width * screen.Scaling);
        var height = (int)Math.Ceiling(frame.Height * screen.Scaling);
        var margin = (int)Math.Round(ScreenMargin * screen.Scaling);
        // Keeps the far edge a margin inside the area; if the window is larger than the area, the
        // outer Max pins it to the left or top edge.
        var x = Math.Max(bounds.X, Math.Min(window.Position.X, bounds.Right - margin - width));
        var y = Math.Max(bounds.Y, Math.Min(window.Position.Y, bounds.Bottom - margin - height));
        if (x != window.Position.X || y != window.Position.Y)
            window.Position = new(x, y);
    }

    static KeyModifiers Command(object? sender) =>
        (sender as Visual)?.GetPlatformSettings()?.HotkeyConfiguration.CommandModifiers ?? KeyModifiers.Control;

    static void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        // The modifiers must be exactly the command modifier, not merely include it.
        if (e.KeyModifiers != Command(sender) || e.Delta.Y == 0)
            return;
        e.Handled = true;
        if (Math.Sign(e.Delta.Y) != Math.Sign(_wheel) || e.Timestamp - _wheelAt > WheelPause)
            _wheel = 0;
        _wheelAt = e.Timestamp;
        _wheel += e.Delta.Y;
        // Truncates toward zero; deltas 0.4, 0.4, 0.4 give 1.2, one step and 0.2 kept, and the
        // tiny nudge lets sums like 0.9999999 count as a full step.
        var steps = (int)(_wheel + Math.Sign(_wheel) * .000001);
        if (steps == 0)
            return;
        _wheel -= steps;
        Set(Scale + steps * Step);
    }

    static void OnKey(object? sender, KeyEventArgs e)
    {
        // Shift is masked out so command+Shift with these keys still zooms; keys already handled
        // are skipped.
        if (e.Handled || (e.KeyModifiers & ~KeyModifiers.Shift) != Command(sender))
            return;
        switch (e.Key)
        {
            case Key.OemPlus or Key.Add: ZoomIn(); break;
            case Key.OemMinus or Key.Subtract: ZoomOut(); break;
            case Key.D0 or Key.NumPad0: Reset(); break;
            default: return;
        }
        e.Handled = true;
    }

    sealed record Designed(double Width, double MaxHeight, bool FitsItself);
}
