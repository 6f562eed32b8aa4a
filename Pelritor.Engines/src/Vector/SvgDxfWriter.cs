/*
 * Builds a DXF document from an SVG drawing by replaying its recorded picture against a SkiaSharp
 * canvas, which only tracks the current matrix while path and text commands become entities. Path
 * commands go to AddPath, which writes circles and ovals as Circle or Ellipse entities and sends
 * every other contour to AddOutlines. Text comes from OutlinedTextPlayback.TextOutline and goes to
 * AddOutlines as well. AddOutlines flattens curves to the tolerance in _flatness, and Flush writes
 * each contour as a Line or an LwPolyline. Every entity passes through Add, which keeps
 * EntityCount, and Write refuses to save a document with no entities.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Types.Units;
using CSMath;
using Pelritor.Core.Presets;
using Pelritor.Engines.Cad;
using ShimSkiaSharp;
using SkiaSharp;
using Svg.Skia;
using SKCanvas = SkiaSharp.SKCanvas;
using SKMatrix = SkiaSharp.SKMatrix;
using SKPaint = ShimSkiaSharp.SKPaint;
using SKPicture = ShimSkiaSharp.SKPicture;
using SKPoint = SkiaSharp.SKPoint;
using SKRect = SkiaSharp.SKRect;

namespace Pelritor.Engines.Vector;

// A CAD write of an SVG: the recorded picture is replayed command by
// command, in the order the source laid it down, and every stroke or fill
// it contains becomes native geometry in DXF millimetres. The viewBox user
// units come in as pixels, so they are converted here rather than left to
// the document's INSUNITS.
//
// Text is written as its glyph outlines, so it stays editable geometry.
internal sealed partial class SvgDxfWriter
{
    readonly SvgRenderer.Drawing _drawing;
    readonly SKRect _bounds;
    readonly CancellationToken _ct;
    readonly CadDocument _document = new();
    /// <summary>
    /// The tolerance in source pixels is 0.01 mm / 0.26458 mm per pixel ≈ 0.0378 px, so bulges are
    /// compared before the millimetre conversion.
    /// </summary>
    readonly double _flatness = SvgDxfWriter.FlatnessMillimetres / SvgDxfWriter.MillimetresPerPixel;

    SvgDxfWriter(SvgRenderer.Drawing drawing, CancellationToken ct)
    {
        _drawing = drawing;
        _bounds = drawing.Bounds;
        _ct = ct;

        // Drawing units are millimetres, and the header says so.
        _document.Header.InsUnits = UnitsType.Millimeters;
        _document.Header.MeasurementUnits = ACadSharp.Header.MeasurementUnits.Metric;
    }

    /// <summary>
    /// One CSS pixel at 96 per inch, which is 25.4 / 96 mm; it also scales circle radii and ellipse
    /// axes.
    /// </summary>
    public const double MillimetresPerPixel = 0.26458333333333334 / 1;
    public const double FlatnessMillimetres = 0.01;
    /// <summary>
    /// At this cap a curve segment can deviate more than the tolerance.
    /// </summary>
    const int MaxPiecesPerCurve = 512;

    public int EntityCount { get; private set; }

    public static void Write(SvgRenderer.Drawing drawing, string output, CancellationToken ct, CadVersion version = CadVersion.R14)
    {
        var writer = new SvgDxfWriter(drawing, ct);
        writer.Collect();

        // EntityCount rises only in Add, so zero means no path or text command produced an entity.
        if (writer.EntityCount == 0)
            throw new InvalidDataException(
                "The SVG has no shapes that can be written as CAD geometry (only images or empty groups).");

        CadFile.Write(writer._document, output, "dxf", version);
    }

    // Walks a recorded picture, turning its paths and text into entities
    // under the canvas's current matrix.
    void Replay(
        SKPicture picture,
        SKCanvas canvas,
        SkiaModel model,
        OutlinedTextPlayback text)
    {
        if (picture.Commands == null)
            return;

        // These are local to each Replay, so a nested picture starts afresh. They carry over
        // intervening non-path commands, and the skipped repeat's colour is never used, so the
        // first draw decides the colour.
        ShimSkiaSharp.SKPath? lastPath = null;
        var lastMatrix = SKMatrix.Identity;

        foreach (var command in picture.Commands)
        {
            _ct.ThrowIfCancellationRequested();
            {
                switch (command)
                {
                    case DrawPathCanvasCommand path when path.Path is { } shape:
                        {
                            // TotalMatrix is read at this command, so the Save, Restore and
                            // SetMatrix commands already replayed decide where the shape lands.
                            var matrix = canvas.TotalMatrix;

                            // The same shape drawn again directly after
                            // itself under the same matrix is written once.
                            if (!ReferenceEquals(shape, lastPath) ||
                                !matrix.Equals(lastMatrix))
                                AddPath(shape, matrix, model, ColorOf(path.Paint));

                            lastPath = shape;
                            lastMatrix = matrix;
                            break;
                        }

                    case DrawPictureCanvasCommand drawPicture when drawPicture.Picture is { } nested:
                        // Save and Restore keep matrix changes made inside the nested picture from
                        // leaking into the commands after it.
                        canvas.Save();
                        Replay(nested, canvas, model, text);
                        canvas.Restore();
                        break;

                    // Text is written as its outline, in drawing
                    // millimetres, so it stays editable geometry instead of
                    // a picture. A run that cannot be outlined is skipped.
                    case DrawTextCanvasCommand _:
                    case DrawTextBlobCanvasCommand _:
                    case DrawPositionedTextRunCanvasCommand _:
                        using (var outline = text.TextOutline(command, out var paint))
                        {
                            // A null outline, which cannot be drawn, and an empty one both write
                            // nothing.
                            if (outline is { IsEmpty: false })
                            {
                                // The outline arrives in the command's coordinates and is mapped
                                // by the current matrix first, because AddOutlines works in mapped
                                // pixels.
                                outline.Transform(canvas.TotalMatrix);
                                AddOutlines(outline, ColorOf(paint));
                            }
                        }

                        break;

                    case SaveCanvasCommand or
                         SaveLayerCanvasCommand or
                         RestoreCanvasCommand or
                         SetMatrixCanvasCommand:
                        // Graphics-state commands are applied so the
                        // canvas matrix follows the picture.
                        model.Draw(command, canvas, false);
                        break;

                    default:
                        continue;
                }
            }
        }
    }

    // The colour a block of geometry is written in: the paint's own colour,
    // or black for a paint with a shader or no colour.
    static Color ColorOf(SKPaint? paint) =>
        paint?.Shader == null && paint?.Color is { } colour ?
        new Color(colour.Red, colour.Green, colour.Blue) : new Color(0, 0, 0);

    // Circles and ovals become ellipse entities; every other command is
    // rebuilt as a Skia path and written as outlines.
    void AddPath(ShimSkiaSharp.SKPath path, SKMatrix matrix, SkiaModel model, Color color)
    {
        // Holds every path command except circles and ovals, in source coordinates until the
        // transform below. Circles and ovals never enter it, so within one path they are written
        // before the remaining contours.
        using var transformed = new SkiaSharp.SKPath();

        // A path with null Commands is treated as empty and writes nothing.
        foreach (var command in path.Commands ?? new List<PathCommand>())
        {
            switch (command)
            {
                case AddCirclePathCommand circle:
                    AddEllipse(circle.X, circle.Y, circle.Radius, circle.Radius, matrix, color);
                    break;

                case AddOvalPathCommand oval:
                    // An oval's centre is the midpoint of its rectangle and its radii are half the
                    // width and height: a rectangle from (0, 0) to (20, 10) gives centre (10, 5)
                    // and radii 10 and 5.
                    AddEllipse(
                        (oval.Rect.Left + oval.Rect.Right) / 2,
                        (oval.Rect.Top + oval.Rect.Bottom) / 2,
                        oval.Rect.Width / 2,
                        oval.Rect.Height / 2,
                        matrix,
                        color);
                    break;

                default:
                    model.ToSKPath(command, transformed);
                    break;
            }
        }

        if (transformed.IsEmpty)
            return;

        // The path is mapped into drawing pixels before flattening, so the tolerance applies to
        // the shape as drawn rather than as authored.
        transformed.Transform(matrix);
        AddOutlines(transformed, color);
    }

    // An entity for the mapped ellipse: a (nearly) circular one becomes a
    // Circle, any other an Ellipse whose major axis is the actual
    // transformed semi-axis back in millimetres.
    void AddEllipse(
        float cx,
        float cy,
        float rx,
        float ry,
        SKMatrix matrix,
        Color color)
    {
        // A zero or negative radius, such as one from an empty oval rectangle, writes nothing.
        if (rx <= 0f || ry <= 0f)
            return;

        var center = matrix.MapPoint(cx, cy);

        // The columns of the 2x2 part of the map are the images of the two
        // semi-axes; their lengths and angle follow from AᵀA.
        double a = matrix.ScaleX * rx;
        // With x' = ScaleX·x + SkewX·y and y' = SkewY·x + ScaleY·y, the semi-axis (rx, 0) maps to
        // (a, b) and (0, ry) maps to (c, d).
        double b = matrix.SkewY * rx;
        double c = matrix.SkewX * ry;
        double d = matrix.ScaleY * ry;

        // e, f and g are the entries of the symmetric matrix whose eigenvalues are the squared
        // semi-axes of the mapped ellipse.
        var e = a * a + c * c;
        var f = a * b + c * d;
        var g = b * b + d * d;

        var half = Math.Sqrt((e - g) * (e - g) / 4 + f * f);
        // Example: ScaleX = 2, ScaleY = 1, no skew and rx = ry = 10 give e = 400, f = 0, g = 100
        // and half = 150, so major = 20 and minor = 10. Math.Max keeps rounding from producing the
        // root of a slightly negative number.
        var major = Math.Sqrt(Math.Max(0, (e + g) / 2 + half));
        var minor = Math.Sqrt(Math.Max(0, (e + g) / 2 - half));

        // A map that collapses the ellipse to a point writes nothing.
        if (major <= 1e-9)
            return;

        var center3 = ToDxf(center.X, center.Y);
        // A ratio within one millionth of 1, as from a rotation or a uniform scale, writes a
        // Circle.
        if (minor / major > 0.999999)
        {
            var circle = new ACadSharp.Entities.Circle
            {
                Center = center3,
                Radius = major * MillimetresPerPixel
            };
            circle.Color = color;
            Add(circle);
            return;
        }

        // The major axis endpoint, relative to the center, in drawing
        // millimetres; the minor axis follows from the radius ratio.
        var angle = 0.5 * Math.Atan2(2 * f, e - g);
        var major3 = new XYZ(
            Math.Cos(angle) * major * MillimetresPerPixel,
            -Math.Sin(angle) * major * MillimetresPerPixel,
            0);

        var ellipse = new ACadSharp.Entities.Ellipse
        {
            Center = center3,
            MajorAxisEndPoint = major3,
            RadiusRatio = minor / major,
            StartParameter = 0,
            EndParameter = 2 * Math.PI
        };
        ellipse.Color = color;
        Add(ellipse);
    }

    // The path as CAD geometry: each contour is flattened into points and
    // flushed as a line or a polyline.
    void AddOutlines(SkiaSharp.SKPath path, Color color)
    {
        // The raw iterator returns each segment with its start in points[0], so the segment cases
        // append only the later points and rely on current already ending at that start.
        using var iterator = path.CreateRawIterator();
        var points = new SKPoint[4];
        var current = new List<SKPoint>();

        SKPathVerb verb;
        while ((verb = iterator.Next(points)) != SKPathVerb.Done)
        {
            switch (verb)
            {
                case SKPathVerb.Move:
                    // A move ends any open contour and starts the next contour at the new point.
                    Flush(current, closed: false, color);
                    current.Add(points[0]);
                    break;

                case SKPathVerb.Line:
                    current.Add(points[1]);
                    break;

                case SKPathVerb.Quad:
                    AddQuad(current, points[0], points[1], points[2]);
                    break;

                case SKPathVerb.Conic:
                    foreach (var piece in ConicToQuads(points[0], points[1], points[2], iterator.ConicWeight()))
                        AddQuad(current, piece.P0, piece.P1, piece.P2);
                    break;

                case SKPathVerb.Cubic:
                    AddCubic(current, points[0], points[1], points[2], points[3]);
                    break;

                case SKPathVerb.Close:
                    // Flush clears the list, so the start is put back, because a segment that
                    // follows a close without a move continues from it. If nothing follows, Flush
                    // drops that lone point.
                    var start = current.Count > 0 ? current[0] : default;
                    Flush(current, closed: true, color);
                    current.Add(start);
                    break;
            }
        }

        // Writes the last contour when the path ends without a close.
        Flush(current, closed: false, color);
    }

    // Sampled at even parameter steps, to a count matching
    // FlatnessMillimetres: the second difference of the control points
    // bounds the deviation from the chords, so enough pieces keep every
    // piece within the tolerance.
    void AddQuad(List<SKPoint> points, SKPoint p0, SKPoint p1, SKPoint p2)
    {
        // |p0 − 2p1 + p2| / 4 is a quadratic's largest distance from its chord. A 10 px bulge
        // needs sqrt(10 / 0.0378) ≈ 16.3, so 17 pieces.
        var deviation = Distance(p0.X - 2 * p1.X + p2.X, p0.Y - 2 * p1.Y + p2.Y) / 4;
        var pieces = Pieces(deviation);
        // The loop starts at piece 1 to skip t = 0, which is already the last point in the list.
        for (var piece = 1; piece <= pieces; piece++)
        {
            var t = (double)piece / pieces;
            var u = 1 - t;
            points.Add(new SKPoint(
                (float)(u * u * p0.X + 2 * u * t * p1.X + t * t * p2.X),
                (float)(u * u * p0.Y + 2 * u * t * p1.Y + t * t * p2.Y)));
        }
    }

    void AddCubic(List<SKPoint> points, SKPoint p0, SKPoint p1, SKPoint p2, SKPoint p3)
    {
        // The larger second difference of the control points, times 3/4, bounds the cubic's
        // distance from its chord.
        var deviation = Math.Max(
            Distance(p0.X - 2 * p1.X + p2.X, p0.Y - 2 * p1.Y + p2.Y),
            Distance(p1.X - 2 * p2.X + p3.X, p1.Y - 2 * p2.Y + p3.Y)) * 3 / 4;
        var pieces = Pieces(deviation);
        for (var piece = 1; piece <= pieces; piece++)
        {
            var t = (double)piece / pieces;
            var u = 1 - t;
            points.Add(new SKPoint(
                (float)(u * u * u * p0.X + 3 * u * u * t * p1.X + 3 * u * t * t * p2.X + t * t * t * p3.X),
                (float)(u * u * u * p0.Y + 3 * u * u * t * p1.Y + 3 * u * t * t * p2.Y + t * t * t * p3.Y)));
        }
    }

    // sqrt(deviation / flatness) pieces bounds the error near every curve
    // parameter, since each piece's bulge grows with the squared piece
    // length; capped so a pathological curve cannot stall the writer.
    int Pieces(double deviation) =>
        Math.Clamp((int)Math.Ceiling(Math.Sqrt(deviation / _flatness)), 1, SvgDxfWriter.MaxPiecesPerCurve);

    // Skia's own conic-to-quad subdivision.
    static List<(SKPoint P0, SKPoint P1, SKPoint P2)> ConicToQuads(
        SKPoint p0, SKPoint p1, SKPoint p2, float weight)
    {
        // With pow2 = 4 Skia returns up to 2^4 = 16 quadratics as 1 + 2n points, each sharing its
        // end with the next one's start, so the loop steps by two.
        var quads = SkiaSharp.SKPath.ConvertConicToQuads(p0, p1, p2, weight, 4);
        var result = new List<(SKPoint, SKPoint, SKPoint)>();
        for (var index = 0; index + 2 < quads.Length; index += 2)
            result.Add((quads[index], quads[index + 1], quads[index + 2]));
        return result;
    }

    static double Distance(double x, double y) => Math.Sqrt(x * x + y * y);

    void Flush(List<SKPoint> points, bool closed, Color color)
    {
        var outline = new List<XYZ>(points.Count);
        foreach (var point in points)
        {
            var converted = ToDxf(point.X, point.Y);
            // Consecutive points closer than 1e-6 on both axes after conversion are merged, so
            // zero-length steps from flattening vanish.
            if (outline.Count == 0 || !Near(outline[^1], converted))
                outline.Add(converted);
        }

        // Clearing here lets the caller start the next contour in the same list.
        points.Clear();

        // A closed piece that came back on its own start drops the repeated
        // vertex and becomes a closed entity instead.
        if (closed && outline.Count > 2 && Near(outline[0], outline[^1]))
            outline.RemoveAt(outline.Count - 1);

        // A contour reduced to one point, such as a bare move, writes nothing.
        if (outline.Count < 2)
            return;

        // A single two-point piece is the same stroke as a Line entity: fewer
        // entities for the same ink. Closed ones hand a repeated last vertex
        // to the writer's own close bit.
        if (outline.Count == 2 && !closed)
        {
            var line = new Line(outline[0], outline[1]);
            line.Color = color;
            Add(line);
            return;
        }

        // Only X and Y are kept; a closed two-point contour also lands here, as a closed polyline.
        var polyline = new LwPolyline(outline.Select(point => new LwPolyline.Vertex(point.X, point.Y)))
        {
            IsClosed = closed
        };
        polyline.Color = color;
        Add(polyline);
    }

    static bool Near(XYZ a, XYZ b) =>
        Math.Abs(a.X - b.X) < 1e-6 && Math.Abs(a.Y - b.Y) < 1e-6;

    void Add(ACadSharp.Entities.Entity entity)
    {
        _document.Entities.Add(entity);
        // Every entity passes through here, so EntityCount always equals the number of entities
        // added.
        EntityCount++;
    }
}
