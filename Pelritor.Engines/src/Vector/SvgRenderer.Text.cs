/*
 * Paints a recorded Svg.Skia picture onto a SkiaSharp canvas, walking its commands in order and
 * recursing into nested pictures. Each command first goes to TextOutline, which takes the paint of
 * the three text command kinds and sends the command to the matching outliner. A command with no
 * outline goes back to the model's own drawing, while an outline is painted with the converted
 * paint. The outliners share the one glyph helper owned by the playback, and each creates and
 * disposes its own font.
 */
using ShimSkiaSharp;
using SkiaSharp;
using Svg.Skia;
using SKCanvas = SkiaSharp.SKCanvas;
using SKMatrix = SkiaSharp.SKMatrix;
using SKPaint = ShimSkiaSharp.SKPaint;
using SKPath = SkiaSharp.SKPath;
using SKPicture = ShimSkiaSharp.SKPicture;

namespace Pelritor.Engines.Vector;

// Replays a recorded Svg.Skia picture, drawing every text command from the
// glyph outlines of its font instead of Svg.Skia's own text rendering.
// Everything that is not text is drawn by Svg.Skia itself.
internal sealed class OutlinedTextPlayback : IDisposable
{
    /// <summary>
    /// The model converts fonts, paints and alignment, and draws every command that is not
    /// outlined; it is held here but never disposed.
    /// </summary>
    private SkiaModel bat;
    readonly GlyphOutlines _glyphs = new(false);

    public OutlinedTextPlayback(SkiaModel model) =>
        bat = model;

    public void Draw(SKPicture picture, SKCanvas canvas)
    {
        if (picture.Commands == null)
            return;

        foreach (var command in picture.Commands)
            Draw(command, canvas);
    }

    private void Draw(CanvasCommand command, SKCanvas canvas)
    {
        switch (command)
        {
            // Nested pictures are walked here rather than handed to the model, so text inside them
            // is outlined as well.
            case DrawPictureCanvasCommand picture when picture.Picture != null:
                Draw(picture.Picture, canvas);
                return;
        }

        // A null outline, meaning not text or not outlinable, falls back to the model; an empty
        // outline means the text was outlined to nothing, and nothing is drawn.
        using (var outline = TextOutline(command, out var paint))
        {
            if (outline == null)
            {
                bat.Draw(command, canvas, false);
                return;
            }

            // The converted paint supplies the fill or stroke style of the outline and is disposed
            // right after the one draw, even if the draw throws.
            var paintValue = paint != null ? bat.ToSKPaint(paint) : null;
            try
            {
                if (paintValue != null && !outline.IsEmpty)
                    canvas.DrawPath(outline, paintValue);
            }
            finally
            {
                paintValue?.Dispose();
            }
        }
    }

    // The outline of a command's text, in the command's own coordinates,
    // or null when the command is not text or cannot be outlined.
    // Exposed for the vector writers, which record the same text as
    // geometry instead of painting it.
    public SKPath? TextOutline(CanvasCommand command, out SKPaint? paint)
    {
        // Only the three text commands yield a paint here, so any other command, or a text command
        // without a paint, returns null before a path is allocated.
        paint = command switch
        {
            DrawTextCanvasCommand text => text.Paint,
            DrawTextBlobCanvasCommand text => text.Paint,
            DrawPositionedTextRunCanvasCommand text => text.Paint,
            _ => null
        };

        if (paint == null)
            return null;

        var path = new SKPath();
        var replaced = command switch
        {
            DrawTextCanvasCommand text => OutlineText(text, path),
            DrawTextBlobCanvasCommand text => OutlineTextBlob(text, path),
            DrawPositionedTextRunCanvasCommand text => OutlinePositionedRun(text, path),
            _ => false
        };

        // On success the caller owns the returned path and must dispose it; on failure it is
        // disposed here, and null tells the caller to fall back.
        if (replaced)
            return path;

        path.Dispose();
        return null;
    }

    bool OutlineText(DrawTextCanvasCommand command, SKPath path)
    {
        // Empty text counts as outlined, so the empty path stops the model from drawing that text
        // its own way.
        if (string.IsNullOrEmpty(command.Text))
            return true;

        var glyphs = bat;
        var font = command.Font != null ?
            glyphs.ToSKFont(command.Font) : glyphs.ToSKFont(command.Paint);

        try
        {
            // A font without a typeface, or a false result from AppendShaped, returns false, and
            // the caller falls back.
            return font?.Typeface != null && _glyphs.AppendShaped(
                path,
                command.Text!,
                font,
                command.X,
                command.Y,
                glyphs.ToSKTextAlign(command.TextAlign ?? command.Paint.TextAlign));
        }
        finally
        {
            font?.Dispose();
        }
    }

    bool OutlineTextBlob(DrawTextBlobCanvasCommand command, SKPath path)
    {
        var glyphs = bat;
        var points = command.TextBlob?.Points;
        // A blob without points counts as outlined and leaves the path empty.
        if (points == null)
            return true;

        var font = command.TextBlob!.Font != null ?
            glyphs.ToSKFont(command.TextBlob.Font) :
            glyphs.ToSKFont(command.Paint);

        try
        {
            if (font == null)
                return false;

            // The blob's own glyph indices are used when it has them;
            // otherwise they are derived from its text. A blob whose
            // glyph count and point count disagree is not outlined.
            var indices =
                command.TextBlob.Glyphs is { Length: > 0 } shaped ? shaped :
                command.TextBlob.Text is { } text ? font.GetGlyphs(text) :
                Array.Empty<ushort>();

            if (indices.Length != points.Length)
                return false;

            // Points are offsets from the command's origin: with X = 10 and a point at (3, 0), the
            // glyph's origin lands at x = 13.
            for (var index = 0; index < indices.Length; index++)
                GlyphOutlines.AppendGlyph(
                    path,
                    font,
                    indices[index],
                    command.X + points[index].X,
                    command.Y + points[index].Y);

            return true;
        }
        finally
        {
            font?.Dispose();
        }
    }

    bool OutlinePositionedRun(DrawPositionedTextRunCanvasCommand command, SKPath path)
    {
        var glyphs = bat;
        // A run with no fragments counts as outlined and leaves the path empty.
        if (command.Fragments == null || command.Fragments.Count <= 0)
            return true;

        var font = command.Font != null ?
            glyphs.ToSKFont(command.Font) : glyphs.ToSKFont(command.Paint);

        try
        {
            if (font?.Typeface == null)
                return false;

            var align = glyphs.ToSKTextAlign(command.TextAlign ?? command.Paint.TextAlign);
            // Each fragment is shaped into its own path, so its rotation and scale act on it alone
            // before it joins the run's path.
            foreach (var fragment in command.Fragments)
            {
                using var fragmentPath = new SKPath();
                // A fragment that cannot be shaped is skipped, yet the run as a whole still
                // returns true.
                if (!_glyphs.AppendShaped(
                    fragmentPath,
                    fragment.Text,
                    font,
                    fragment.Point.X,
                    fragment.Point.Y,
                    align))
                    continue;

                var matrix = SKMatrix.Identity;
                if (fragment.RotationDegrees != 0)
                    matrix = SKMatrix.CreateRotationDegrees(
                        fragment.RotationDegrees,
                        fragment.Point.X,
                        fragment.Point.Y);
                // PreConcat applies the horizontal scale first, about ScaleOriginX, and then the
                // rotation about the fragment's point; a 90 degree rotation about (10, 20) moves a
                // glyph point at (15, 20) to (10, 25).
                if (fragment.ScaleX != 1)
                    matrix = matrix.PreConcat(
                        SKMatrix.CreateScale(
                            fragment.ScaleX,
                            1,
                            fragment.ScaleOriginX,
                            fragment.Point.Y));

                fragmentPath.Transform(ref matrix);
                path.AddPath(fragmentPath, SKPathAddMode.Append);
            }

            return true;
        }
        finally
        {
            font?.Dispose();
        }
    }

    /// <summary>
    /// Only the glyph helper is released; the model stays with whoever passed it in.
    /// </summary>
    public void Dispose() =>
        _glyphs.Dispose();
}
