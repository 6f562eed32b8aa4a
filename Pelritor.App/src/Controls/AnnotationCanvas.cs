using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Pelritor.Core.Presets;
using Pelritor.Engines.Annotations;
using SkiaSharp;
using System.Collections.Immutable;

namespace Pelritor.App.Controls;

/// <summary>
/// The picture plus the marks. The marks are drawn over the picture and
/// clipped to it.
///
/// Marks keep their coordinates in the picture: a drag, a resize and a window
/// that moves all leave them where they were meant to be.
/// </summary>
public sealed class AnnotationCanvas : Control
{
    public static readonly StyledProperty<Bitmap?> SourceImageProperty =
        AvaloniaProperty.Register<AnnotationCanvas, Bitmap?>(nameof(SourceImage));

    public static readonly StyledProperty<AnnotationSet?> MarksProperty =
        AvaloniaProperty.Register<AnnotationCanvas, AnnotationSet?>(nameof(Marks));

    public static readonly StyledProperty<AnnotateMode> ToolProperty =
        AvaloniaProperty.Register<AnnotationCanvas, AnnotateMode>(nameof(Tool), AnnotateMode.Select);

    public static readonly StyledProperty<string> MarkColorProperty =
        AvaloniaProperty.Register<AnnotationCanvas, string>(nameof(MarkColor), AnnotateTool.Colors[0]);

    public static readonly StyledProperty<AnnotationWidth> MarkWidthProperty =
        AvaloniaProperty.Register<AnnotationCanvas, AnnotationWidth>(nameof(MarkWidth), AnnotationWidth.Medium);

    public static readonly StyledProperty<PixelSize> PictureSizeProperty =
        AvaloniaProperty.Register<AnnotationCanvas, PixelSize>(nameof(PictureSize));

    public static readonly StyledProperty<Thickness> ImagePaddingProperty =
        AvaloniaProperty.Register<AnnotationCanvas, Thickness>(nameof(ImagePadding));

    public static readonly StyledProperty<IBrush?> AccentBrushProperty =
        AvaloniaProperty.Register<AnnotationCanvas, IBrush?>(nameof(AccentBrush));

    static AnnotationCanvas()
    {
        AffectsRender<AnnotationCanvas>(SourceImageProperty, PictureSizeProperty, ImagePaddingProperty, AccentBrushProperty);
        FocusableProperty.OverrideDefaultValue<AnnotationCanvas>(false);
    }

    public Bitmap? SourceImage
    {
        get => GetValue(SourceImageProperty);
        set => SetValue(SourceImageProperty, value);
    }

    public AnnotationSet? Marks
    {
        get => GetValue(MarksProperty);
        set => SetValue(MarksProperty, value);
    }

    public AnnotateMode Tool
    {
        get => GetValue(ToolProperty);
        set => SetValue(ToolProperty, value);
    }

    public string MarkColor
    {
        get => GetValue(MarkColorProperty);
        set => SetValue(MarkColorProperty, value);
    }

    public AnnotationWidth MarkWidth
    {
        get => GetValue(MarkWidthProperty);
        set => SetValue(MarkWidthProperty, value);
    }

    public PixelSize PictureSize
    {
        get => GetValue(PictureSizeProperty);
        set => SetValue(PictureSizeProperty, value);
    }

    public Thickness ImagePadding
    {
        get => GetValue(ImagePaddingProperty);
        set => SetValue(ImagePaddingProperty, value);
    }

    public IBrush? AccentBrush
    {
        get => GetValue(AccentBrushProperty);
        set => SetValue(AccentBrushProperty, value);
    }

    /// <summary>
    /// A Text mark asks for its words. The window puts the editor over the
    /// picture and answers; the canvas only says where and how large.
    /// </summary>
    public event EventHandler<TextRequest>? TextRequested;

    public readonly record struct TextRequest(int Index, AnnotationPoint At, Rect Screen, double FontSize);

    /// <summary>
    /// Where the working copy of a text is being typed: left out of the
    /// picture. Nothing to erase when Escape comes, nothing to undo.
    /// </summary>
    private int _typingIndex = -1;
    internal int TypingIndex { get => _typingIndex; set { _typingIndex = value; InvalidateVisual(); } }

    /// <summary>
    /// The size of a handle on the selection, and how far from it a press
    /// still grabs it.
    /// </summary>
    private const double HandleSize = 12;
    private const double HitSlop = 7;

    /// <summary>
    /// A mark has to be this wide or tall, as a share of the picture, before
    /// it is kept at all.
    /// </summary>
    private const double MinSelection = 0.004;

    private enum Drag { None, Draw, Move, Handle }

    private Drag _drag;
    private int _handle;
    private Point _start;
    private List<AnnotationPoint> _startPoints = [];

    public AnnotationCanvas()
    {
        FlowDirection = FlowDirection.LeftToRight;
        ClipToBounds = true;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        if (change.Property == MarksProperty)
        {
            if (change.GetOldValue<AnnotationSet?>() is { } old) old.Changed -= InvalidateVisual;
            if (change.GetNewValue<AnnotationSet?>() is { } set) set.Changed += InvalidateVisual;
            InvalidateVisual();
        }
        else if (change.Property == ToolProperty)
        {
            Cursor = new Cursor(Tool == AnnotateMode.Select ? StandardCursorType.Arrow : StandardCursorType.Cross);
        }
    }

    /// <summary>
    /// The picture, letterboxed into the window inside the padding and scaled
    /// to fit while keeping its aspect ratio.
    /// </summary>
    public Rect CalculateImageBounds()
    {
        if (SourceImage is null || Bounds.Width <= 0 || Bounds.Height <= 0) return default;

        Rect inner = new Rect(Bounds.Size).Deflate(ImagePadding);
        if (inner.Width <= 0 || inner.Height <= 0) inner = new Rect(Bounds.Size);

        var size = SourceImage.Size;
        double scale = Math.Min(inner.Width / size.Width, inner.Height / size.Height);
        return new Rect(inner.X + (inner.Width - size.Width * scale) / 2,
                        inner.Y + (inner.Height - size.Height * scale) / 2,
                        size.Width * scale, size.Height * scale);
    }

    /// <summary>
    /// The resolution a mark is measured against. A capture writes its
    /// physical size here, because at a scale the bitmap is larger than the
    /// logical size the canvas is drawn in, and a mark measured against the
    /// logical size sits one factor of scale away from what it marked.
    /// </summary>
    internal Size Pixels => PictureSize is { Width: > 0, Height: > 0 } resolution
        ? new Size(resolution.Width, resolution.Height)
        : SourceImage is { } source ? new Size(source.PixelSize.Width, source.PixelSize.Height) : default;

    internal Rect BoundsOf(Annotation mark) => BoundsOf(mark, CalculateImageBounds(), Pixels);

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        Rect picture = CalculateImageBounds();
        if (SourceImage is null || picture.Width <= 0) return;

        context.DrawRectangle(Brushes.White, null, picture, 0, 0,
            new BoxShadows(new BoxShadow { Blur = 24, OffsetY = 6, Color = Color.FromArgb(0x33, 0, 0, 0) }));

        using (context.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.HighQuality }))
            context.DrawImage(SourceImage, new Rect(SourceImage.Size), picture);

        // The marks go through Skia, drawn by the same painter at the
        // picture's own resolution.
        if (Marks is { Count: > 0 } marks)
        {
            Size pixels = Pixels;
            context.Custom(new MarksDrawing(
                new Rect(Bounds.Size),
                picture, pixels,
                [.. marks.Marks.Where((_, i) => i != TypingIndex).Select(m => m.Clone())]));

            // The selection is not drawn while its text is being typed.
            if (ShowsSelection && marks.Selected != TypingIndex)
                DrawSelection(context, marks.SelectedMark!, picture, pixels);
        }
    }

    internal bool ShowsSelection => Marks?.SelectedMark is not null && _drag != Drag.Draw;

    /// <summary>
    /// A dashed frame for a mark without handles, the handles for an arrow,
    /// a box or a highlight.
    /// </summary>
    private void DrawSelection(DrawingContext context, Annotation mark, Rect picture, Size pixels)
    {
        IBrush accent = AccentBrush ?? Brushes.MediumPurple;
        var handles = HandlesOf(mark, picture);

        if (handles.Count == 0)
        {
            Rect inflated = BoundsOf(mark, picture, pixels).Inflate(4);
            context.DrawRectangle(null,
                new Pen(accent, 1.5, new DashStyle([4, 3], 0)),
                inflated, 3, 3);
            return;
        }

        foreach (var handle in handles)
            context.DrawEllipse(Brushes.White,
                new Pen(accent, 2),
                handle, HandleSize / 2, HandleSize / 2);
    }

    private static Point ToScreen(AnnotationPoint point, Rect picture)
        => new(picture.X + point.X * picture.Width, picture.Y + point.Y * picture.Height);

    private static AnnotationPoint ToPicture(Point screen, Rect picture)
        => new()
        {
            X = Math.Clamp((screen.X - picture.X) / picture.Width, 0, 1),
            Y = Math.Clamp((screen.Y - picture.Y) / picture.Height, 0, 1),
        };

    internal static IReadOnlyList<Point> HandlesOf(Annotation mark, Rect picture)
    {
        if (mark.Points.Count < 2) return [];
        var a = ToScreen(mark.Points[0], picture);
        var b = ToScreen(mark.Points[1], picture);
        return mark.Kind switch
        {
            AnnotationKind.Arrow => [a, b],
            AnnotationKind.Box or AnnotationKind.Highlight => [a, b, new Point(a.X, b.Y), new Point(b.X, a.Y)],
            _ => [],
        };
    }

    internal static Rect BoundsOf(Annotation mark, Rect picture, Size pixels)
    {
        float width = (float)pixels.Width, height = (float)pixels.Height;
        SKRect box = mark.Kind switch
        {
            AnnotationKind.Text => AnnotationPainter.TagOf(mark, width, height),
            AnnotationKind.Number => AnnotationPainter.CircleOf(mark, width, height),
            _ => new SKRect(
                (float)mark.Points.Select(p => p.X * width).Min(),
                (float)mark.Points.Select(p => p.Y * height).Min(),
                (float)mark.Points.Select(p => p.X * width).Max(),
                (float)mark.Points.Select(p => p.Y * height).Max()),
        };

        double scaleX = picture.Width / width, scaleY = picture.Height / height;
        return new Rect(
            picture.X + box.Left * scaleX, picture.Y + box.Top * scaleY,
            box.Width * scaleX, box.Height * scaleY);
    }

    /// <summary>
    /// The selection wins its own ground; otherwise "on top" means the last
    /// one drawn, so the search runs newest first.
    /// </summary>
    internal static int HitTest(IReadOnlyList<Annotation> marks, int selected, Point point, Rect picture, Size pixels)
    {
        if (selected >= 0 && selected < marks.Count && Hits(marks[selected], point, picture, pixels)) return selected;
        for (int i = marks.Count - 1; i >= 0; i--)
            if (Hits(marks[i], point, picture, pixels)) return i;
        return -1;
    }

    private static bool Hits(Annotation mark, Point point, Rect picture, Size pixels)
    {
        if (mark.Points.Count == 0) return false;
        double half = HitSlop + AnnotationPainter.StrokeOf(mark.Width, (float)pixels.Width, (float)pixels.Height) * picture.Width / pixels.Width / 2;
        var screen = mark.Points.Select(p => ToScreen(p, picture)).ToList();

        switch (mark.Kind)
        {
            case AnnotationKind.Pen or AnnotationKind.Arrow:
                for (int i = 1; i < screen.Count; i++)
                    if (Distance(point, screen[i - 1], screen[i]) <= half) return true;
                return false;

            case AnnotationKind.Box when screen.Count >= 2:
                var box = new Rect(screen[0], screen[1]).Normalize();
                return box.Inflate(half).Contains(point) && !box.Deflate(half).Contains(point);

            case AnnotationKind.Highlight when screen.Count >= 2: // a highlighter has a body, not just an edge
                return new Rect(screen[0], screen[1]).Normalize().Contains(point);
        }

        return BoundsOf(mark, picture, pixels).Inflate(2).Contains(point);
    }

    private static double Distance(Point p, Point a, Point b)
    {
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double length = dx * dx + dy * dy;
        double t = length == 0 ? 0 : Math.Clamp(((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length, 0, 1);
        return Math.Sqrt(Math.Pow(p.X - a.X - t * dx, 2) + Math.Pow(p.Y - a.Y - t * dy, 2));
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);

        Rect picture = CalculateImageBounds();
        if (Marks is not { } set || picture.Width <= 0 || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

        var point = e.GetPosition(this);
        var at = ToPicture(point, picture);
        _start = point;
        e.Handled = true;

        switch (Tool)
        {
            case AnnotateMode.Select:
                if (set.SelectedMark is { } selected && HandleAt(selected, point, picture) is var handle and >= 0)
                {
                    _handle = handle;
                    Begin(Drag.Handle, e, selected);
                    return;
                }

                int hit = HitTest(set.Marks, set.Selected, point, picture, Pixels);
                set.Select(hit);
                if (hit < 0) return;

                if (e.ClickCount == 2 && set.Marks[hit].Kind == AnnotationKind.Text) TypeAgain(hit);
                else Begin(Drag.Move, e, set.Marks[hit]);
                break;

            case AnnotateMode.Text:
                RequestText(-1, at, picture);
                break;

            case AnnotateMode.Number:
                var number = NewMark(AnnotationKind.Number, at);
                number.Number = set.NextNumber;
                set.Add(number);
                set.Select(-1);
                break;

            default:
                var kind = Tool switch
                {
                    AnnotateMode.Pen => AnnotationKind.Pen,
                    AnnotateMode.Arrow => AnnotationKind.Arrow,
                    AnnotateMode.Box => AnnotationKind.Box,
                    _ => AnnotationKind.Highlight,
                };
                set.Begin();
                var drawn = NewMark(kind, at);
                drawn.Points.Add(at.Clone());
                if (!set.Add(drawn)) { set.Cancel(); return; }

                _drag = Drag.Draw;
                e.Pointer.Capture(this);
                break;
        }
    }

    private Annotation NewMark(AnnotationKind kind, AnnotationPoint at)
        => new() { Kind = kind, Color = MarkColor, Width = MarkWidth, Points = [at] };

    private void Begin(Drag drag, PointerPressedEventArgs e, Annotation mark)
    {
        Marks!.Begin();
        _drag = drag;
        _startPoints = mark.Points.Select(p => p.Clone()).ToList();
        e.Pointer.Capture(this);
    }

    private static int HandleAt(Annotation mark, Point point, Rect picture)
    {
        var handles = HandlesOf(mark, picture);
        for (int i = 0; i < handles.Count; i++)
            if (Math.Abs(handles[i].X - point.X) <= HandleSize && Math.Abs(handles[i].Y - point.Y) <= HandleSize) return i;
        return -1;
    }

    /// <summary>
    /// Double-click puts a text mark's words back in an editor over itself —
    /// the same editor a new mark opens, over the same place on the picture.
    /// </summary>
    internal void TypeAgain(int index) => RequestText(index, Marks!.Marks[index].Points[0], CalculateImageBounds());

    private void RequestText(int index, AnnotationPoint at, Rect picture)
        => TextRequested?.Invoke(this, RequestFor(index, at, picture));

    internal TextRequest RequestFor(int index, AnnotationPoint at)
        => RequestFor(index, at, CalculateImageBounds());

    private TextRequest RequestFor(int index, AnnotationPoint at, Rect picture)
    {
        var width = index >= 0 ? Marks!.Marks[index].Width : MarkWidth;
        var mark = new Annotation { Kind = AnnotationKind.Text, Points = [at], Text = " ", Width = width };
        var pixels = Pixels;
        return new TextRequest(index, at, BoundsOf(mark, picture, pixels), AnnotationPainter.FontSizeOf(width, (float)pixels.Width, (float)pixels.Height) * picture.Width / pixels.Width);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_drag == Drag.None || Marks is not { Selected: >= 0 } set) return;

        var picture = CalculateImageBounds();
        var point = e.GetPosition(this);
        var at = ToPicture(point, picture);
        int selected = set.Selected;

        switch (_drag)
        {
            case Drag.Draw:
                set.Change(selected, mark =>
                {
                    if (mark.Kind == AnnotationKind.Pen)
                    {
                        // A pen stroke only takes a new point once the pointer
                        // has moved far enough from the last one.
                        var last = ToScreen(mark.Points[^1], picture);
                        if (Math.Abs(point.X - last.X) + Math.Abs(point.Y - last.Y) >= 1.5) mark.Points.Add(at);
                    }
                    else mark.Points[1] = at;
                });
                break;

            case Drag.Move:
                double dx = (point.X - _start.X) / picture.Width;
                double dy = (point.Y - _start.Y) / picture.Height;
                dx = Math.Clamp(dx, -_startPoints.Min(p => p.X), 1 - _startPoints.Max(p => p.X));
                dy = Math.Clamp(dy, -_startPoints.Min(p => p.Y), 1 - _startPoints.Max(p => p.Y));
                set.Change(selected, mark =>
                {
                    for (int i = 0; i < mark.Points.Count && i < _startPoints.Count; i++)
                        mark.Points[i] = new AnnotationPoint { X = _startPoints[i].X + dx, Y = _startPoints[i].Y + dy };
                });
                break;

            case Drag.Handle:
                set.Change(selected, mark =>
                {
                    switch (_handle)
                    {
                        case 0: mark.Points[0] = at; break;
                        case 1: mark.Points[1] = at; break;
                        case 2: mark.Points[0] = new AnnotationPoint { X = at.X, Y = mark.Points[0].Y };
                                mark.Points[1] = new AnnotationPoint { X = mark.Points[1].X, Y = at.Y }; break;
                        case 3: mark.Points[1] = new AnnotationPoint { X = at.X, Y = mark.Points[1].Y };
                                mark.Points[0] = new AnnotationPoint { X = mark.Points[0].X, Y = at.Y }; break;
                    }
                });
                break;
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_drag == Drag.None || Marks is not { } set) return;

        bool drawing = _drag == Drag.Draw;
        _drag = Drag.None;
        e.Pointer.Capture(null);

        // A click on the canvas with a mark tool is not yet a mark; nothing was
        // dragged out of it, and so nothing is placed and nothing is undone.
        if (drawing && set.SelectedMark is { } drawn && !IsBigEnough(drawn)) { set.Cancel(); return; }

        set.End();

        // A freshly drawn mark is not left selected.
        if (drawing) set.Select(-1);
    }

    private static bool IsBigEnough(Annotation mark)
    {
        if (mark.Points.Count < 2) return false;
        double width = mark.Points.Max(p => p.X) - mark.Points.Min(p => p.X);
        double height = mark.Points.Max(p => p.Y) - mark.Points.Min(p => p.Y);
        return mark.Kind is AnnotationKind.Pen or AnnotationKind.Arrow
            ? Math.Max(width, height) >= MinSelection
            : width >= MinSelection && height >= MinSelection;
    }

    private sealed class MarksDrawing : ICustomDrawOperation
    {
        private Rect _bounds;
        private Rect _picture;
        private Size _pixels;
        private IReadOnlyList<Annotation> _marks;

        public MarksDrawing(Rect bounds, Rect picture, Size pixels, IReadOnlyList<Annotation> marks)
        {
            _bounds = bounds;
            _picture = picture;
            _pixels = pixels;
            _marks = marks;
        }

        public Rect Bounds => _bounds;
        public bool HitTest(Point p) => false;
        public bool Equals(ICustomDrawOperation? other) => false;
        public void Dispose() { }

        public void Render(ImmediateDrawingContext context)
        {
            if (context.TryGetFeature(typeof(ISkiaSharpApiLeaseFeature)) is not ISkiaSharpApiLeaseFeature feature) return;
            using var lease = feature.Lease();
            var canvas = lease.SkCanvas;

            // Into the picture's own rectangle, at its own resolution: a mark
            // lands where its point says it should, whatever scale the window
            // is drawn at, and nothing outside the picture gets a mark on it.
            canvas.Save();
            canvas.ClipRect(new SKRect((float)_picture.Left, (float)_picture.Top, (float)_picture.Right, (float)_picture.Bottom));
            canvas.Translate((float)_picture.X, (float)_picture.Y);
            canvas.Scale((float)(_picture.Width / _pixels.Width), (float)(_picture.Height / _pixels.Height));

            AnnotationPainter.Paint(canvas, _marks, (float)_pixels.Width, (float)_pixels.Height);
            canvas.Restore();
        }
    }
}
