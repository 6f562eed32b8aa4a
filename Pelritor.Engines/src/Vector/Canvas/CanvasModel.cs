namespace Pelritor.Engines.Vector.Canvas;

/// <summary>A card or group of a canvas, in the canvas's own units. <see cref="Content"/> is the text of
/// a text card, the file a file card points at, the address of a link card or the label of a group.</summary>
internal sealed record CanvasNode(
    string Id, CanvasNodeKind Kind, double X, double Y, double Width, double Height, string? Color,
    string Content, string? Subpath, string? Background, string? BackgroundStyle)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;
    public double CenterX => X + Width / 2;
    public double CenterY => Y + Height / 2;
}

/// <summary>A line between two cards; a side of <see cref="CanvasSide.Auto"/> is chosen from where the cards stand.</summary>
internal sealed record CanvasEdge(
    string Id, CanvasNode From, CanvasSide FromSide, bool FromArrow,
    CanvasNode To, CanvasSide ToSide, bool ToArrow, string? Color, string? Label);
