/*
 * Draws a picture onto a backdrop canvas and writes the result back into the same image. The
 * picture is turned to sRGB, resized, and given cut corners as raw RGBA bytes. The backdrop
 * picture and the shadow are prepared from those bytes. The canvas is then painted band by band
 * through a short Skia surface and copied into one pinned byte array, which finally replaces the
 * image's pixels.
 */
using System.Runtime.InteropServices;
using Pelritor.Core.Presets;
using ImageMagick;
using SkiaSharp;

namespace Pelritor.Engines.Magick;

public static partial class BackdropComposer
{
    /// <summary>Puts the picture on its backdrop, in place: the image becomes the whole canvas, the picture
    ///   with its rounded corners and shadow at <see cref="Layout"/>'s place on it. The canvas is drawn in bands
    ///   of rows, so a large one never needs a second full-size surface.</summary>
    public static void Compose(IMagickImage<byte> image, BackdropOptions options)
    {
        var look = options.Clamped();
        ToSrgb(image);
        var (width, height) = PictureSizeOn((int)image.Width, (int)image.Height, look);
        if (width != image.Width || height != image.Height)
        {
            image.Resize(new MagickGeometry((uint)width, (uint)height) { IgnoreAspectRatio = true });
        }
        var layout = LayoutOf(width, height, look);
        byte[] pixels;
        using (var collection = image.GetPixels())
        {
            pixels = collection.ToByteArray(PixelMapping.RGBA) ?? throw new InvalidOperationException("The picture could not be read.");
        }
        CutCorners(pixels, width, height, layout.Radius);

        using var picture = Pinned.Of(pixels, width, height);
        // The backdrop picture is read only if its file still has the recorded write time and
        // length; otherwise it is left out.
        using var behind = look.Kind == BackdropKind.Picture && look.Picture is { } path
            && Unchanged(path, look.PictureWritten, look.PictureLength)
            ? CoverOf(path, layout)
            : null;
        AfterPictureBehindRead?.Invoke();
        // The shadow is built from the alpha of the corner-cut pixels, so it follows the rounded
        // shape.
        using var shadow = look.Shadow > 0
            ? Shadow.Of(AlphaOf(pixels), width, height, layout, ShadowOf(width, height, look.Shadow))
            : null;

        // The size is multiplied as a long so that a large canvas cannot overflow an int.
        var canvas = new byte[(long)layout.Width * layout.Height * 4];
        // The band height is BandRows when that is set, and otherwise BandPixels divided by the
        // width, never less than one row.
        var rows = BandRows > 0 ? BandRows : Math.Max(1, BandPixels / layout.Width);
        var grip = GCHandle.Alloc(canvas, GCHandleType.Pinned);
        try
        {
            for (var top = 0; top < layout.Height; top += rows)
            {
                var count = Math.Min(rows, layout.Height - top);
                using var surface = SKSurface.Create(new SKImageInfo(layout.Width, count, SKColorType.Rgba8888, SKAlphaType.Premul))
                    ?? throw new InvalidOperationException("No surface for the backdrop.");
                // Shifting up by top lets Paint draw in whole-canvas coordinates while only this
                // band lands on the surface.
                surface.Canvas.Translate(0, -top);
                Paint(surface.Canvas, layout, look, picture.Image, behind, shadow, new SKRectI(0, top, layout.Width, top + count));
                var band = new SKImageInfo(layout.Width, count, SKColorType.Rgba8888, SKAlphaType.Unpremul);
                // Each band is read back unpremultiplied into the canvas at its own row offset,
                // which is top times the row bytes.
                surface.ReadPixels(band, grip.AddrOfPinnedObject() + (nint)((long)top * band.RowBytes), band.RowBytes, 0, 0);
            }
        }
        finally
        {
            // The canvas is unpinned even if drawing throws.
            grip.Free();
        }

        image.ReadPixels(canvas, new PixelReadSettings((uint)layout.Width, (uint)layout.Height, StorageType.Char, PixelMapping.RGBA));
    }
}
