using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Pelritor.Core.Formats;
using Pelritor.Core.Presets;
using Pelritor.Engines.Magick;
using ImageMagick;

namespace Pelritor.App.Services;

/// <summary>Loading a picture for the hide dialog, drawing the cover over a preview, and turning
/// the result into a bitmap for display.</summary>
public static class HideService
{
    /// <summary>The preview's longest side in pixels; larger pictures are scaled down to fit.</summary>
    public const int MaxPreviewSide = 2560;

    /// <summary>Whether hiding is offered for the format and the encoder can save it.</summary>
    public static bool CanOpen(string formatId)
        => HideTool.CanHide(formatId) && ImageEncoder.Sources.Contains(formatId);

    /// <summary>Reads one picture for the dialog: auto-oriented, one frame only, capped to
    /// MaxPreviewSide. Width × Height is the original's size before the cap. The caller owns the
    /// returned instance. Throws <see cref="NotSupportedException"/> for an unknown format, for an
    /// animated PNG and for more than one frame.</summary>
    public static Task<(MagickImage Preview, int Width, int Height)> LoadPreviewAsync(string path,
                                                                    Preset tool)
        => Task.Run(() =>
        {
            var sourceId = FormatRegistry.Detect(path)?.Id;
            if (sourceId is not { } source)
                throw new NotSupportedException("Unknown picture format.");
            if (source == "png" && Apng.IsAnimated(path))
                throw new NotSupportedException(
                    "Animated PNG files can't have parts hidden.");
            using var collection = ImageReader.Read(path, source, tool);
            var frames = ImageEncoder.SelectFrames(collection, source, source);
            if (frames.Count != 1)
                throw new NotSupportedException(
                    "Animated or multi-page pictures can't have parts hidden.");
            var preview = (MagickImage)frames[0].Clone();
            try
            {
                preview.AutoOrient();
                var (width, height) = ((int)preview.Width, (int)preview.Height);
                if (preview.Width > MaxPreviewSide || preview.Height > MaxPreviewSide)
                    preview.Resize(new MagickGeometry(MaxPreviewSide, MaxPreviewSide) { Greater = true });
                preview.ResetPage();
                return (preview, width, height);
            }
            catch
            {
                preview.Dispose();
                throw;
            }
        });

    /// <summary>The effect size at the original's dimensions (rounded to whole pixels for the
    /// pixelated style), scaled by previewWidth/width to preview pixels.</summary>
    public static double PreviewEffectSize(HideStyle style, int strength, int width, int height,
                                           int previewWidth)
    {
        var size = HideTool.EffectSize(strength, width, height);
        if (style == HideStyle.Pixelated) size = Math.Round(size);
        return size * previewWidth / Math.Max(1, width);
    }

    /// <summary>The preview with the cover drawn — a clone, so the given preview stays whole.</summary>
    public static Bitmap Cover(MagickImage preview, HideStyle style, double size)
    {
        using var covered = (IMagickImage<byte>)preview.Clone();
        AreaHider.Cover(covered, style, size);
        return ToBitmap(covered);
    }

    public static Bitmap ToBitmap(IMagickImage<byte> image)
    {
        var pixels = PixelsOf(image);
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Unpremul,
                              handle.AddrOfPinnedObject(), new PixelSize((int)image.Width, (int)image.Height),
                              new Vector(96, 96), (int)image.Width * 4);
        }
        finally
        {
            handle.Free();
        }
    }

    internal static byte[] PixelsOf(IMagickImage<byte> image)
    {
        using var pixels = image.GetPixels();
        var bytes = pixels.ToByteArray(PixelMapping.BGRA)
                    ?? throw new InvalidOperationException("The picture's pixels could not be read.");
        var expected = (long)image.Width * image.Height * 4;
        if (bytes.Length != expected)
            throw new InvalidOperationException($"Expected {expected} bytes of pixels, got {bytes.Length}.");
        return bytes;
    }
}
