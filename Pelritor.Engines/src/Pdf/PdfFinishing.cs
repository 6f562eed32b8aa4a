using System.Text;

using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

using SkiaSharp;

using Pelritor.Core.Presets;
using Pelritor.Engines.Vector;

namespace Pelritor.Engines.Pdf;

/// <summary>
/// Watermark, page numbers and password protection — the parts of a sharing copy that are neither pages
/// nor images. Applied to the saved file rather than to each page, so every engine feeds both Print and
/// To PDF the same way. The stamps are vector glyph outlines.
/// </summary>
internal static class PdfFinishing
{
    private const double PointsPerMm = 72.0 / 25.4;

    /// <summary>The longest password, in UTF-8 bytes, that PDF readers accept.</summary>
    public const int MaxPasswordBytes = 127;

    public static void Finish(string path, PdfOptions options, CancellationToken ct)
    {
        if (Encoding.UTF8.GetByteCount(options.Password) > MaxPasswordBytes) {
            throw new ArgumentException($"The PDF password is longer than {MaxPasswordBytes} bytes, " +
                                        "so PDF readers couldn't open the file with it.");
        }
        var finished = path + ".finished";
        try {
            using (var pdf = PdfSharpConverter.OpenForChanges(path, default)) {
                using var glyphs = new GlyphOutlines();
                var watermark = options.Watermark.Trim();
                for (var i = 0; i < pdf.PageCount; i++) {
                    ct.ThrowIfCancellationRequested();
                    Stamp(pdf.Pages[i], glyphs, watermark, options.PageNumbers ? $"{i + 1} / {pdf.PageCount}" : null);
                }
                if (options.Password.Length > 0) {
                    pdf.SecuritySettings.UserPassword = options.Password;
                    pdf.SecuritySettings.OwnerPassword = options.Password;
                    // AES-256.
                    pdf.SecurityHandler.SetEncryptionToV5(true);
                }
                pdf.Save(finished);
            }
            File.Move(finished, path, overwrite: true);
        } finally {
            // Nothing is left beside the target if the loop above was cancelled part-way through.
            File.Delete(finished);
        }
    }

    /// <summary>Draws the watermark and the page number onto one page, upright as the viewer shows it.</summary>
    private static void Stamp(PdfPage page, GlyphOutlines glyphs, string watermark, string? number)
    {
        if (watermark.Length == 0 && number is null) {
            return;
        }
        var box = page.MediaBox;
        var visible = page.Elements.ContainsKey("/CropBox") ? page.CropBox : box;
        // How far the drawing origin sits from the shown top-left corner: the left edge of the box, and
        // the gap above the visible area when the two boxes differ vertically.
        var left = Math.Max(visible.X1, box.X1) - box.X1;
        var top = box.Y2 - Math.Min(visible.Y2, box.Y2);
        var width = Math.Min(visible.X2, box.X2) - Math.Max(visible.X1, box.X1);
        var height = Math.Min(visible.Y2, box.Y2) - Math.Max(visible.Y1, box.Y1);
        if (width <= 0 || height <= 0) {
            return;
        }
        // Drawn upright as the viewer shows the page. PDFsharp composes but does not subtract a page's
        // own /Rotate, and it picks which dimension is labelled "width" by comparing MediaBox sides — so
        // for a turned page it hands back the height of what the viewer shows. Set the page to match what
        // is drawn first; the measurements are of the glyphs in their rotated frame, around whose centre
        // the watermark is turned.
        var angle = page.Rotate;
        var orientation = page.Orientation;
        page.Rotate = 0;
        page.Orientation = box.Width > box.Height ? PageOrientation.Landscape : PageOrientation.Portrait;
        try {
            using var graphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            graphics.TranslateTransform(left, top);
            var (shownWidth, shownHeight) = (((angle % 360) + 360) % 360) switch {
                90 => ApplyMatrix(graphics, new XMatrix(0, -1, 1, 0, 0, height), height, width),
                180 => ApplyMatrix(graphics, new XMatrix(-1, 0, 0, -1, width, height), width, height),
                270 => ApplyMatrix(graphics, new XMatrix(0, 1, -1, 0, width, 0), height, width),
                _ => (width, height)
            };
            if (watermark.Length > 0) {
                DrawWatermark(graphics, glyphs, watermark, shownWidth, shownHeight);
            }
            if (number is not null) {
                DrawPageNumber(graphics, glyphs, number, shownWidth, shownHeight);
            }
        } finally {
            page.Orientation = orientation;
            page.Rotate = angle;
        }
    }

    /// <summary>Sets the viewer's rotation and reports back the dimensions of what it now shows, which
    /// for a quarter turn are the two sides the page has.</summary>
    internal static (double, double) ApplyMatrix(XGraphics graphics, XMatrix matrix, double shownWidth, double shownHeight)
    {
        graphics.MultiplyTransform(matrix);
        return (shownWidth, shownHeight);
    }

    /// <summary>Grey, light, across the diagonal — large enough to read and small enough that text
    /// underneath it still scans.</summary>
    private static void DrawWatermark(XGraphics graphics, GlyphOutlines glyphs, string text, double width, double height)
    {
        using var outline = Outline(glyphs, text, 100, bold: true);
        if (outline.IsEmpty) {
            return;
        }
        var bounds = outline.TightBounds;
        var diagonal = Math.Sqrt(width * width + height * height);
        // 70% of the diagonal across the text, capped so a one-letter watermark doesn't become a stripe.
        var scale = .7 * diagonal / bounds.Width;
        scale = Math.Min(scale, Math.Min(width, height) / 4 / bounds.Height);
        var state = graphics.Save();
        // Along the diagonal from bottom-left to top-right; with y pointing down that is a negative angle.
        graphics.TranslateTransform(width / 2, height / 2);
        graphics.RotateTransform(-Math.Atan2(height, width) * 180 / Math.PI);
        graphics.ScaleTransform(scale);
        // Centred on the ink rather than the baseline, which a string with descenders or capitals
        // would sit off-centre from.
        graphics.TranslateTransform(-bounds.MidX, -bounds.MidY);
        graphics.DrawPath(new XSolidBrush(XColor.FromArgb(56, 128, 128, 128)), ToXPath(outline));
        graphics.Restore(state);
    }

    /// <summary>Centred on the bottom edge the page actually has to the user's eyes, after the rotation
    /// matrix above — for a turned page that edge is one of the original sides.</summary>
    private static void DrawPageNumber(XGraphics graphics, GlyphOutlines glyphs, string text,
        double width, double height)
    {
        using var outline = Outline(glyphs, text, 9, bold: false);
        if (outline.IsEmpty) {
            return;
        }
        var bounds = outline.TightBounds;
        var state = graphics.Save();
        graphics.TranslateTransform(width / 2 - bounds.MidX, height - 10 * PointsPerMm);
        graphics.DrawPath(new XSolidBrush(XColor.FromArgb(96, 96, 96)), ToXPath(outline));
        graphics.Restore(state);
    }

    /// <summary>The nicest font the machine has that covers the text — the stamps are user text, so a
    /// default font may lack its glyphs.</summary>
    internal static SKPath Outline(GlyphOutlines glyphs, string text, float size, bool bold)
    {
        var style = bold ? SKFontStyle.Bold : SKFontStyle.Normal;
        var scalar = text.EnumerateRunes().FirstOrDefault(r => r.Value > 0x24F);
        using var typeface = (scalar.Value > 0
                ? SKFontManager.Default.MatchCharacter(null, style, null, scalar.Value) : null)
            ?? SKFontManager.Default.MatchFamily("Arial", style)
            ?? SKTypeface.CreateDefault();
        using var font = new SKFont(typeface, size);
        var path = new SKPath();
        glyphs.AppendShaped(path, text, font, 0, 0, SKTextAlign.Left);
        return path;
    }

    internal static XGraphicsPath ToXPath(SKPath path)
    {
        static XPoint X(SKPoint p) => new(p.X, p.Y);
        // Quadratic to cubic: the cubic's two interior handles lie two thirds of the way to the control point.
        static SKPoint Third(SKPoint v) => new(v.X * 2 / 3, v.Y * 2 / 3);

        var result = new XGraphicsPath { FillMode = XFillMode.Winding };
        // Every verb comes back as it is stored; quads and conics each become one cubic.
        using var it = path.CreateRawIterator();
        var points = new SKPoint[4];
        SKPathVerb verb;
        while ((verb = it.Next(points)) != SKPathVerb.Done) {
            switch (verb) {
            case SKPathVerb.Move:
                result.StartFigure();
                break;
            case SKPathVerb.Line:
                result.AddLine(X(points[0]), X(points[1]));
                break;
            case SKPathVerb.Quad or SKPathVerb.Conic:
                var (from, control, to) = (points[0], points[1], points[2]);
                result.AddBezier(X(from), X(from + Third(control - from)), X(to + Third(control - to)), X(to));
                break;
            case SKPathVerb.Cubic:
                result.AddBezier(X(points[0]), X(points[1]), X(points[2]), X(points[3]));
                break;
            case SKPathVerb.Close:
                result.CloseFigure();
                break;
            }
        }
        return result;
    }
}
