/*
 * The crop window's picture: the preview letterboxed into the control with the crop frame over
 * it (outside dimmed), or, in perspective mode, the four-corner quad. A drag inside the frame
 * moves it, a drag at a frame corner resizes it, a drag elsewhere draws a new one; with an aspect
 * ratio set the frame keeps it. In perspective mode a drag moves the nearest corner, as far as
 * CropMath allows. Crop and Corners are in picture fractions (0..1).
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Pelritor.App.Controls;

public sealed class CropCanvas : Control
{
    public static readonly StyledProperty<Bitmap?> SourceImageProperty =
        AvaloniaProperty.Register<CropCanvas, Bitmap?>(nameof(SourceImage));

    public static readonly StyledProperty<bool> IsPerspectiveProperty =
        AvaloniaProperty.Register<CropCanvas, bool>(nameof(IsPerspective));

    public static readonly StyledProperty<Rect> CropProperty =
        AvaloniaProperty.Register<CropCanvas, Rect>(nameof(Crop), new Rect(0, 0, 1, 1));

    public static readonly StyledProperty<CropQuad> QuadProperty =
        AvaloniaProperty.Register<CropCanvas, CropQuad>(nameof(Quad), CropQuad.Full);

    public static readonly StyledProperty<IBrush?> AccentBrushProperty =
        AvaloniaProperty.Register<CropCanvas, IBrush?>(nameof(AccentBrush), Brushes.DodgerBlue);

    private const double Grab = 12;
    private static readonly IBrush Dim = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0));

    private enum Drag { None, Draw, Move, Corner, QuadCorner }

    private Drag _drag;
    private int _corner;
    private Point _start;
    private Rect _startCrop;
    private double _ratio;

    static CropCanvas()
    {
        AffectsRender<CropCanvas>(SourceImageProperty, IsPerspectiveProperty, CropProperty, QuadProperty, AccentBrushProperty);
    }

    public CropCanvas()
    {
        ClipToBounds = true;
        Cursor = new Cursor(StandardCursorType.Cross);
    }

    public Bitmap? SourceImage { get => GetValue(SourceImageProperty); set => SetValue(SourceImageProperty, value); }
    public bool IsPerspective { get => GetValue(IsPerspectiveProperty); set => SetValue(IsPerspectiveProperty, value); }
    public Rect Crop { get => GetValue(CropProperty); set => SetValue(CropProperty, value); }
    public CropQuad Quad { get => GetValue(QuadProperty); set => SetValue(QuadProperty, value); }
    public IBrush? AccentBrush { get => GetValue(AccentBrushProperty); set => SetValue(AccentBrushProperty, value); }

    /// <summary>The corner the keyboard works on in perspective mode.</summary>
    public int SelectedCorner { get; set; }

    public IObservable<Rect> CropChanged => this.GetObservable(CropProperty);
    public IObservable<CropQuad> CornersChanged => this.GetObservable(QuadProperty);

    /// <summary>The frame as given, or the whole picture.</summary>
    public void ResetCrop(Rect? frame) => Crop = frame ?? new Rect(0, 0, 1, 1);

    /// <summary>New frames keep <paramref name="ratio"/> (width : height; 0 is free); the frame is refitted to it.</summary>
    public void SetAspectRatio(double ratio)
    {
        _ratio = ratio;
        if (ratio > 0 && PixelSize() is var (w, h) && w > 0) Crop = CropMath.Centered(ratio, w, h);
    }

    public void ResetCorners() => Quad = CropQuad.Full;

    private (int Width, int Height) PixelSize() =>
        SourceImage is { } image ? (image.PixelSize.Width, image.PixelSize.Height) : (0, 0);

    /// <summary>Where the picture is drawn: fitted into the control, keeping its aspect ratio.</summary>
    public Rect PictureBounds()
    {
        if (SourceImage is not { } image || Bounds.Width <= 0 || Bounds.Height <= 0) return default;
        var size = image.Size;
        var scale = Math.Min(Bounds.Width / size.Width, Bounds.Height / size.Height);
        return new Rect((Bounds.Width - size.Width * scale) / 2, (Bounds.Height - size.Height * scale) / 2,
                        size.Width * scale, size.Height * scale);
    }

    public static Point OnScreen(Point p, Rect picture) => new(picture.X + p.X * picture.Width, picture.Y + p.Y * picture.Height);

    private static Rect OnScreen(Rect r, Rect picture) => new(OnScreen(r.TopLeft, picture), OnScreen(r.BottomRight, picture));

    public override void Render(DrawingContext context)
    {
        var picture = PictureBounds();
        if (SourceImage is not { } image || picture.Width <= 0) return;
        context.DrawImage(image, new Rect(image.Size), picture);
        var pen = new Pen(AccentBrush, 2);
        if (IsPerspective)
        {
            var q = Quad;
            var geometry = new PolylineGeometry([OnScreen(q.TopLeft, picture), OnScreen(q.TopRight, picture),
                OnScreen(q.BottomRight, picture), OnScreen(q.BottomLeft, picture)], true);
            context.DrawGeometry(null, pen, geometry);
            return;
        }
        var frame = OnScreen(Crop, picture);
        context.FillRectangle(Dim, new Rect(picture.X, picture.Y, picture.Width, frame.Y - picture.Y));
        context.FillRectangle(Dim, new Rect(picture.X, frame.Bottom, picture.Width, picture.Bottom - frame.Bottom));
        context.FillRectangle(Dim, new Rect(picture.X, frame.Y, frame.X - picture.X, frame.Height));
        context.FillRectangle(Dim, new Rect(frame.Right, frame.Y, picture.Right - frame.Right, frame.Height));
        context.DrawRectangle(pen, frame);
        foreach (var corner in new[] { frame.TopLeft, frame.TopRight, frame.BottomRight, frame.BottomLeft })
            context.FillRectangle(AccentBrush ?? Brushes.White, new Rect(corner.X - 5, corner.Y - 5, 10, 10));
    }

    private static Point ToPicture(Point point, Rect picture) =>
        new(Math.Clamp((point.X - picture.X) / picture.Width, 0, 1), Math.Clamp((point.Y - picture.Y) / picture.Height, 0, 1));

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var picture = PictureBounds();
        if (picture.Width <= 0 || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || !IsEnabled) return;
        var point = e.GetPosition(this);
        _start = ToPicture(point, picture);
        _startCrop = Crop;
        if (IsPerspective)
        {
            var q = Quad;
            _corner = Enumerable.Range(0, 4).MinBy(i => Distance(OnScreen(q[i], picture), point));
            SelectedCorner = _corner;
            _drag = Drag.QuadCorner;
        }
        else
        {
            var frame = OnScreen(Crop, picture);
            var corners = new[] { frame.TopLeft, frame.TopRight, frame.BottomRight, frame.BottomLeft };
            var near = Enumerable.Range(0, 4).FirstOrDefault(i => Distance(corners[i], point) <= Grab, -1);
            _drag = near >= 0 ? Drag.Corner : frame.Contains(point) ? Drag.Move : Drag.Draw;
            _corner = near;
        }
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_drag == Drag.None) return;
        var picture = PictureBounds();
        var at = ToPicture(e.GetPosition(this), picture);
        var (w, h) = PixelSize();
        switch (_drag)
        {
            case Drag.QuadCorner:
                Quad = CropMath.MoveCorner(Quad, _corner, at, w, h);
                break;
            case Drag.Move:
                Crop = new Rect(Math.Clamp(_startCrop.X + at.X - _start.X, 0, 1 - _startCrop.Width),
                                Math.Clamp(_startCrop.Y + at.Y - _start.Y, 0, 1 - _startCrop.Height),
                                _startCrop.Width, _startCrop.Height);
                break;
            default:
                // The fixed point: the press for a new frame, the opposite corner for a resize.
                var anchor = _drag == Drag.Draw ? _start : _corner switch
                {
                    0 => _startCrop.BottomRight,
                    1 => _startCrop.BottomLeft,
                    2 => _startCrop.TopLeft,
                    _ => _startCrop.TopRight,
                };
                Crop = Frame(anchor, at, w, h);
                break;
        }
    }

    /// <summary>The frame from the anchor to the pointer, its height following the ratio when one is set.</summary>
    private Rect Frame(Point anchor, Point to, int w, int h)
    {
        var dx = to.X - anchor.X;
        var dy = to.Y - anchor.Y;
        if (_ratio > 0 && w > 0 && h > 0)
        {
            var height = Math.Abs(dx) * w / (_ratio * h);
            var room = dy >= 0 ? 1 - anchor.Y : anchor.Y;
            if (height > room) { height = room; dx = Math.Sign(dx) * height * _ratio * h / w; }
            dy = (dy >= 0 ? 1 : -1) * height;
        }
        var rect = new Rect(anchor, new Point(anchor.X + dx, anchor.Y + dy)).Normalize();
        return rect.Width <= 0 || rect.Height <= 0 ? Crop : rect;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _drag = Drag.None;
        e.Pointer.Capture(null);
    }
}
