using Avalonia.Media.Imaging;
using Pelritor.Core.Gallery;

namespace Pelritor.App.ViewModels;

/// <summary>Decodes a gallery image for display: downscaled, aspect preserved; animated images,
/// images above 2560 pixels on their longer side and bytes the decoder rejects give null
/// instead of an exception.</summary>
internal static class GalleryBitmaps
{
    /// <summary>Null when the bytes are not a valid, small enough image.</summary>
    public static Bitmap? Decode(byte[] data, int edge)
    {
        GalleryImageInfo? info = GalleryImageHeader.Read(data);
        if (info is not { Animated: false } || Math.Max(info.Value.Width, info.Value.Height) > 2560) return null;
        try
        {
            using MemoryStream stream = new(data, writable: false);
            return info.Value.Width >= info.Value.Height
                ? Bitmap.DecodeToWidth(stream, Math.Min(edge, info.Value.Width), Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality)
                : Bitmap.DecodeToHeight(stream, Math.Min(edge, info.Value.Height), Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or NullReferenceException)
        {
            // The decoder rejected bytes the header reader accepted.
            return null;
        }
    }
}
