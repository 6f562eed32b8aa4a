using ImageMagick;

namespace Pelritor.Engines.Vector.Canvas;

internal sealed partial class CanvasFiles
{
    /// <summary>The picture as PNG, no larger than <paramref name="edge"/> on its longer side; null when it
    /// can't be read or is too large, so it draws blank.</summary>
    private static CanvasPicture? Decode(string path, int edge, CancellationToken ct)
    {
        try
        {
            if (new FileInfo(path).Length > MaxFileBytes) return null;
            ct.ThrowIfCancellationRequested();
            var (image, width, height) = IsSvg(path) ? Svg(path, edge) : Raster(path);
            if (image is null) return null;
            using (image)
            {
                if (image.Width > edge || image.Height > edge)
                    image.Resize(new MagickGeometry((uint)edge, (uint)edge));
                image.Format = MagickFormat.Png;
                return new CanvasPicture("image/png", image.ToByteArray(), width, height, width, height);
            }
        }
        catch (Exception ex) when (ex is MagickException or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }
}
