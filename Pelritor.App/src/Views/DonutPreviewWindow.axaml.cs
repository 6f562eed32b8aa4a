using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Pelritor.App.Controls;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;
using Pelritor.Platform.Linux;

namespace Pelritor.App.Views;

public partial class DonutPreviewWindow : Window
{
	static readonly Cursor MoveCursor = new(StandardCursorType.SizeAll);

	/// Starts the drag. Replaceable so tests can run without a platform drag.
	internal static Action<Window, PointerPressedEventArgs> MoveDrag { get; set; } =
		(window, e) => window.BeginMoveDrag(e);

	/// Whether a pointer entering or leaving the window may end the drag.
	internal static bool LeaveTellsTheButton { get; set; } =
		!OperatingSystem.IsWindows();
	PreviewPlace? _place;
	bool _placing;
	bool _dragging;

	public DonutPreviewWindow()
	{
		InitializeComponent();
		Motion.Track(this);
		Donut.FaceSwapping += (_, _) => (DataContext as RadialViewModel)?.ToggleFace();
		SizeChanged += (_, _) => KeepPlace();
		AddHandler(PointerPressedEvent, OnPressed, RoutingStrategies.Tunnel);
		AddHandler(PointerReleasedEvent, (_, _) => EndDrag(), RoutingStrategies.Tunnel, true);
		AddHandler(PointerMovedEvent, EndIfButtonUp, RoutingStrategies.Tunnel, true);
		AddHandler(PointerEnteredEvent, EndIfPointerSeenUp, RoutingStrategies.Direct, true);
		AddHandler(PointerExitedEvent, EndIfPointerSeenUp, RoutingStrategies.Direct, true);
		AddHandler(PointerMovedEvent, (_, e) => Cursor = OnHandle(e) ? MoveCursor : null,
			RoutingStrategies.Tunnel, true);
		PositionChanged += (_, _) => OnMoved();
	}

	public DonutMenu DonutControl => Donut;
	public event Action<PixelPoint>? Moved;
	public event Action? DragFinished;
	public event Action? EscapePressed;
	internal PreviewPlace? Place => _place;

	/// The bounds in the space the place is kept in: pixels.
	internal PixelRect Box => new(Position, PixelSize.FromSize(Bounds.Size, Scaling));

	/// Only the centre of the menu acts as the drag handle.
	bool OnHandle(PointerEventArgs e) =>
		Donut.HitTest(e.GetPosition(Donut)).Kind == DonutHitKind.Center;

	void OnPressed(object? sender, PointerPressedEventArgs e)
	{
		if (!e.Pointer.IsPrimary
			|| !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
			|| !OnHandle(e))
			return;
		e.Handled = true;
		_dragging = true;
		MoveDrag(this, e);
	}

	/// 1 on macOS: its window position is in DPI-independent points.
	double Scaling => OperatingSystem.IsMacOS() ? 1 : RenderScaling;

	/// The larger of the window's width and height, in pixels.
	int Side => (int)Math.Ceiling(Math.Max(Bounds.Width, Bounds.Height) * Scaling);

	void OnMoved()
	{
		// Moves made by the code and moves outside a drag are not reported.
		if (_placing || !_dragging || !IsVisible || _place is null)
			return;
		var box = Box;
		_place = new PreviewPlace(box.Center, PreviewAnchor.Centre, null, false);
		Moved?.Invoke(box.Center);
	}

	/// Shows the window at the given place.
	internal void ShowAt(PreviewPlace place, int side, Window owner)
	{
		_place = place;
		// On native Wayland the window is shown without an owner.
		var owned = place.Over && !WaylandSupport.NativeWaylandRequested ? owner : null;
		if (IsVisible && !ReferenceEquals(Owner, owned))
			Hide();
		Move(place.TopLeftFor(IsVisible ? Side : side));
		if (!IsVisible)
		{
			if (owned is not null)
				Show(owned);
			else
				Show();
		}
		KeepPlace();
	}

	void EndIfButtonUp(object? sender, PointerEventArgs e)
	{
		if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
			EndDrag();
	}

	/// Ends the drag when an enter or leave shows the button is no longer down.
	void EndIfPointerSeenUp(object? sender, PointerEventArgs e)
	{
		if (!LeaveTellsTheButton)
			return;
		if (e.GetCurrentPoint(this).Properties.PointerUpdateKind
			== PointerUpdateKind.Other)
			EndIfButtonUp(sender, e);
	}

	void EndDrag()
	{
		if (!_dragging)
			return;
		_dragging = false;
		DragFinished?.Invoke();
	}

	/// Puts the window back where its place says. Used while showing and when the
	/// shape changes. Skipped while a drag is under way so a drawing frame cannot
	/// pull the window back against the pointer.
	void KeepPlace()
	{
		var place = _place;
		if (place is null || !IsVisible || _dragging)
			return;
		Move(place.TopLeftFor(Side));
	}

	internal bool IsDragging => _dragging;

	/// A move the code asked for rather than one the user made.
	void Move(PixelPoint to)
	{
		_placing = true;
		_dragging = false;
		try { Position = to; }
		finally { _placing = false; }
	}

	// ---- Keyboard flow -----------------------------------------------------

	/// Keys go to the menu first; an unhandled Escape asks to close.
	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		if (Donut.HandleKey(e.Key, e.KeyModifiers))
		{
			e.Handled = true;
			return;
		}
		if (e.Key == Key.Escape)
		{
			EscapePressed?.Invoke();
			e.Handled = true;
		}
	}
}
