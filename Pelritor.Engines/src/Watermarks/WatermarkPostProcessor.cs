/*
 * Stamps a text and optional logo watermark onto an already staged export file, replacing that
 * file in place. ProcessAsync checks the options and target format and decodes the logo once. It
 * then sends PDFs to per-page stamping and images to per-frame compositing. Both paths draw an
 * overlay from RenderOverlay, which stacks the logo above centred text lines, rotates and scales
 * the stamp, and then tiles it or places it at a grid position. Output goes to a sibling scratch
 * file that is moved over the original only after the last cancellation check, and the scratch
 * file is deleted afterwards in every case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using ImageMagick;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace Pelritor.Engines.Watermarks;

/// <summary>Applies a text/logo watermark to a staged PDF or image export.</summary>
public sealed class WatermarkPostProcessor : IOutputPostProcessor
{
    /// <summary>
    /// Decoded formats accepted for a logo. This is checked in addition to the file extension, so a
    /// file must pass both checks.
    /// </summary>
    private static readonly HashSet<MagickFormat> LogoFormats = new() { MagickFormat.Png, MagickFormat.Jpeg, MagickFormat.Bmp, MagickFormat.Tiff, MagickFormat.WebP };

    /// <summary>
    /// The work runs on the thread pool. Because the token is also given to Task.Run, a token
    /// cancelled before the task starts cancels it without running any of the body.
    /// </summary>
    public Task ProcessAsync(string stagedPath, string targetFormat, WatermarkOptions options, CancellationToken cancellationToken) => Task.Run(() =>
    {
        // A disabled watermark returns before Validate, so invalid options have no effect while
        // the watermark is off.
        if (!options.Enabled) return;
        cancellationToken.ThrowIfCancellationRequested();
        options.Validate();
        if (!WatermarkOptions.SupportedFormats.Contains(targetFormat))
            throw new ConversionRefusedException("error.watermark_unsupported", targetFormat);
        // The logo is null when no path is set, and it is disposed once every page or frame has
        // been stamped.
        using var logo = LoadLogo(options.LogoPath);
        if (targetFormat == "pdf") StampPdf(stagedPath, options, logo, cancellationToken);
        else StampImage(stagedPath, targetFormat, options, logo, cancellationToken);
    }, cancellationToken);

    /// <summary>Validates and decodes a raster logo into an owned Skia bitmap.</summary>
    internal static SKBitmap? LoadLogo(string? path)
    {
        // A blank path means text only.
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (Path.GetExtension(path).ToLowerInvariant() is not (".png" or ".jpg" or ".jpeg" or ".webp" or ".bmp" or ".tif" or ".tiff"))
            throw new ConversionRefusedException("error.watermark_failed", "Logo must be a raster PNG, JPG, WEBP, BMP or TIFF.");
        var file = new FileInfo(path);
        // The size is checked again on the open stream. That check rejects an empty file and also
        // catches a file that changed between this check and opening.
        if (!file.Exists || file.Length > 32L * 1024 * 1024) throw new ConversionRefusedException("error.watermark_failed", "Logo is missing or larger than 32 MiB.");
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length is < 1 or > 32L * 1024 * 1024) throw new ConversionRefusedException("error.watermark_failed", "Logo is missing or larger than 32 MiB.");
        var data = new byte[checked((int)stream.Length)];
        stream.ReadExactly(data);
        using var collection = new MagickImageCollection();
        // Ping reads only image attributes, so the frame count, size and format are checked before
        // any pixel data is decoded.
        collection.Ping(data);
        if (collection.Count != 1 || collection[0].Width > 8192 || collection[0].Height > 8192 || !LogoFormats.Contains(collection[0].Format))
            throw new ConversionRefusedException("error.watermark_failed", "Logo must be a single raster image up to 8192 pixels per side.");
        using var image = new MagickImage(data);
        // Re-encoding to PNG lets Skia decode any accepted format, including TIFF.
        return SKBitmap.Decode(image.ToByteArray(MagickFormat.Png)) ?? throw new ConversionRefusedException("error.watermark_failed", "Logo could not be decoded.");
    }

    private static void StampPdf(string path, WatermarkOptions options, SKBitmap? logo, CancellationToken ct)
    {
        // Saving to a scratch path leaves the original intact if stamping or saving fails.
        var temp = path + ".watermark.pdf";
        try
        {
            using (var document = PdfReader.Open(path, PdfDocumentOpenMode.Modify))
            {
                foreach (var page in document.Pages)
                {
                    ct.ThrowIfCancellationRequested();
                    StampPdfPage(page, options, logo);
                }
                ct.ThrowIfCancellationRequested();
                document.Save(temp);
            }
            // This is the last cancellation point. After the move, the scratch file no longer
            // exists and the delete in the finally block does nothing.
            ct.ThrowIfCancellationRequested();
            File.Move(temp, path, overwrite: true);
        }
        finally { DeleteScratch(temp); }
    }

    private static void StampImage(string path, string target, WatermarkOptions options, SKBitmap? logo, CancellationToken ct)
    {
        // The scratch name keeps the original extension.
        var temp = path + ".watermark" + Path.GetExtension(path);
        try
        {
            using (var images = new MagickImageCollection(path))
            {
                // Only TIFF may hold several frames. Any other target with more than one frame,
                // such as an animated image, is refused before anything is drawn.
                if (images.Count != 1 && target != "tiff") throw new ConversionRefusedException("error.watermark_unsupported", "Animated PNG/WEBP are not supported; export a static image or PDF.");
                foreach (IMagickImage<byte> frame in images)
                {
                    ct.ThrowIfCancellationRequested();
                    StampImageFrame(frame, options, logo);
                }
                ct.ThrowIfCancellationRequested();
                var format = target switch
                {
                    "png" => MagickFormat.Png,
                    "jpg" => MagickFormat.Jpeg,
                    "webp" => MagickFormat.WebP,
                    "bmp" => MagickFormat.Bmp,
                    "tiff" => MagickFormat.Tiff,
                    _ => throw new ConversionRefusedException("error.watermark_unsupported", target)
                };
                // The write format comes from the target, not from the extension of the scratch
                // path.
                images.Write(temp, format);
            }
            ct.ThrowIfCancellationRequested();
            File.Move(temp, path, overwrite: true);
        }
        finally { DeleteScratch(temp); }
    }

    /// <summary>Draws one transparent raster overlay across one existing PDF page.</summary>
    internal static void StampPdfPage(PdfPage page, WatermarkOptions options, SKBitmap? logo)
    {
        // A scale of 2 renders the overlay at twice the page's point size so it stays sharp.
        // RenderOverlay caps this scale, and DrawImage stretches the result back to the page size.
        using var overlay = RenderOverlay(page.Width.Point, page.Height.Point, options, logo, 2);
        using var encoded = overlay.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(encoded.ToArray());
        using var image = XImage.FromStream(stream);
        // Append mode draws over the page's existing content instead of replacing it.
        using var pdfGraphics = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
        pdfGraphics.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
    }

    /// <summary>Composites a rendered overlay onto one existing frame while preserving its dimensions.</summary>
    internal static void StampImageFrame(IMagickImage<byte> frame, WatermarkOptions options, SKBitmap? logo)
    {
        // Rounding up or the 4096-pixel cap can change the overlay size. For example, a 5000×3000
        // frame gets scale 0.8192 and a 4096×2458 overlay, which the next check resizes back to
        // 5000×3000.
        using var overlay = RenderOverlay(frame.Width, frame.Height, options, logo, 1);
        using var encoded = overlay.Encode(SKEncodedImageFormat.Png, 100);
        using var stampImage = new MagickImage(encoded.ToArray());
        if (stampImage.Width != frame.Width || stampImage.Height != frame.Height) stampImage.Resize(frame.Width, frame.Height);
        // Converting to sRGB with alpha lets the coloured, semi-transparent overlay be composited
        // onto grayscale frames or frames without alpha.
        frame.ColorSpace = ColorSpace.sRGB;
        frame.ColorType = ColorType.TrueColorAlpha;
        frame.Composite(stampImage, CompositeOperator.Over);
    }

    internal static SKBitmap RenderOverlay(double width, double height, WatermarkOptions options, SKBitmap? logo, double preferredScale)
    {
        if (width <= 0 || height <= 0 || !double.IsFinite(width + height)) throw new ConversionRefusedException("error.watermark_failed", "Output has invalid dimensions.");
        // The scale is capped so the longer bitmap side stays near 4096 pixels. For example, a
        // 612×792 pt page keeps scale 2 and gets a 1224×1584 bitmap. All later layout is in
        // logical units because the canvas is scaled.
        var scale = System.Math.Min(preferredScale, 4096d / System.Math.Max(width, height));
        var bitmap = new SKBitmap(new SKImageInfo(System.Math.Max(1, (int)System.Math.Ceiling(width * scale)),
            System.Math.Max(1, (int)System.Math.Ceiling(height * scale)), SKColorType.Rgba8888, SKAlphaType.Premul));
        try
        {
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.Transparent);
            canvas.Scale((float)scale);
            using var typeface = SKTypeface.FromFamilyName(options.FontFamily, SKFontStyle.Bold);
            using var font = new SKFont(typeface, (float)options.FontSize, 1, 0);
            // Each newline starts a line, and carriage returns are dropped.
            string[] lines = (options.Text ?? "").Replace("\r", "").Split('\n');
            bool hasText = !string.IsNullOrWhiteSpace(options.Text);
            float textWidth = hasText ? lines.Max(line => font.MeasureText(line)) : 0;
            double lineHeight = options.FontSize * 1.3, textHeight = hasText ? lineHeight * lines.Length : 0;
            // The logo is 3 font sizes wide above text, or 4 font sizes wide alone, and its height
            // keeps the bitmap's aspect ratio.
            double logoWidth = logo == null ? 0 : options.FontSize * (hasText ? 3 : 4), logoHeight = logo == null ? 0 : logoWidth * logo.Height / logo.Width;
            double gap = logo != null && hasText ? options.FontSize * 0.3 : 0;
            // Clamping to at least 1 keeps the divisions below from dividing by zero.
            double stampWidth = System.Math.Max(1, System.Math.Max(textWidth, logoWidth)), stampHeight = System.Math.Max(1, logoHeight + gap + textHeight);
            // With relative sizing, the stamp width becomes the given percent of the shorter side.
            // For example, 20% of a 1000×800 output gives 160 units.
            double sizeScale = options.UseRelativeSize ? System.Math.Min(width, height) * options.RelativeSizePercent / 100d / stampWidth : 1;
            // These are the bounds of the rotated stamp. For example, a 200×50 stamp rotated 90°
            // occupies 50×200.
            double radians = options.Rotation * System.Math.PI / 180, rotatedWidth = (System.Math.Abs(stampWidth * System.Math.Cos(radians)) + System.Math.Abs(stampHeight * System.Math.Sin(radians))) * sizeScale;
            double rotatedHeight = (System.Math.Abs(stampWidth * System.Math.Sin(radians)) + System.Math.Abs(stampHeight * System.Math.Cos(radians))) * sizeScale;
            double margin = System.Math.Min(width, height) * options.MarginPercent / 100;
            // This only shrinks the stamp, never enlarges it, so that its rotated bounds fit
            // inside the margins.
            double marginScale = System.Math.Min(1, System.Math.Min((width - 2 * margin) / rotatedWidth, (height - 2 * margin) / rotatedHeight));
            sizeScale *= marginScale;
            rotatedWidth *= marginScale;
            rotatedHeight *= marginScale;
            // Opacity from 0 to 1 becomes an alpha of 0 to 255. The logo paint is white, so only
            // its alpha changes how the logo is drawn.
            using var textPaint = new SKPaint { Color = SKColor.Parse(options.Color).WithAlpha((byte)System.Math.Round(options.Opacity * 255)), IsAntialias = true };
            using var logoPaint = new SKPaint { Color = SKColors.White.WithAlpha((byte)System.Math.Round(options.Opacity * 255)), IsAntialias = true };

            // Moves to the centre point, rotates, scales, and then shifts by half the stamp so the
            // stamp is centred on the point. The logo is drawn centred at the top, with each text
            // baseline one font size below the top of its line.
            void DrawStamp(double x, double y)
            {
                canvas.Save();
                canvas.Translate((float)x, (float)y);
                canvas.RotateDegrees((float)options.Rotation);
                canvas.Scale((float)sizeScale);
                canvas.Translate((float)(-stampWidth / 2), (float)(-stampHeight / 2));
                if (logo != null) canvas.DrawBitmap(logo, SKRect.Create((float)((stampWidth - logoWidth) / 2), 0, (float)logoWidth, (float)logoHeight), logoPaint);
                if (hasText) for (int i = 0; i < lines.Length; i++)
                    canvas.DrawText(lines[i], (float)((stampWidth - font.MeasureText(lines[i])) / 2), (float)(logoHeight + gap + options.FontSize + lineHeight * i), font, textPaint);
                canvas.Restore();
            }

            if (options.Tile)
            {
                // Tiles are spaced at 1.6 times the rotated width and 2 times the rotated height.
                // The 0.01 tolerance keeps a tile that ends exactly at the margin despite
                // floating-point drift.
                double xSpacing = System.Math.Max(1, rotatedWidth * 1.6), ySpacing = System.Math.Max(1, rotatedHeight * 2), count = 0;
                for (double y = margin + rotatedHeight / 2; y <= height - margin - rotatedHeight / 2 + .01; y += ySpacing)
                    for (double x = margin + rotatedWidth / 2; x <= width - margin - rotatedWidth / 2 + .01; x += xSpacing)
                    {
                        // More than 10000 tiles aborts rendering.
                        if (++count > 10000) throw new System.ArgumentException("Watermark tile density is too high.");
                        DrawStamp(x, y);
                    }
            }
            else
            {
                // The remainder picks the column (0 left, 2 right, otherwise centre) and the
                // quotient picks the row. For example, 5 gives right column, middle row.
                int position = (int)options.Position;
                double x = position % 3 == 0 ? margin + rotatedWidth / 2 : position % 3 == 2 ? width - margin - rotatedWidth / 2 : width / 2;
                double y = position / 3 == 0 ? margin + rotatedHeight / 2 : position / 3 == 2 ? height - margin - rotatedHeight / 2 : height / 2;
                DrawStamp(x, y);
            }
            canvas.Flush();
            return bitmap;
        }
        catch { bitmap.Dispose(); throw; }
    }

    /// <summary>
    /// I/O and access errors are swallowed so that cleanup cannot replace the result or exception
    /// of the stamping itself.
    /// </summary>
    private static void DeleteScratch(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
