using CSMath;
using SkiaSharp;

namespace Pelritor.Engines.Vector;

internal sealed partial class SvgDxfWriter
{
    // The picture is replayed on a canvas that draws nothing: it only keeps the matrix.
    void Collect()
    {
        using var text = new OutlinedTextPlayback(_drawing.Model);
        using var canvas = new SKNoDrawCanvas(
            Math.Max(1, (int)Math.Ceiling(_bounds.Width)), Math.Max(1, (int)Math.Ceiling(_bounds.Height)));
        Replay(_drawing.Picture, canvas, _drawing.Model, text);
    }

    // A point in drawing pixels as DXF millimetres: the origin moves to the bottom left of the
    // bounds and y turns upwards.
    XYZ ToDxf(float x, float y) =>
        new((x - _bounds.Left) * MillimetresPerPixel, (_bounds.Bottom - y) * MillimetresPerPixel, 0);
}
