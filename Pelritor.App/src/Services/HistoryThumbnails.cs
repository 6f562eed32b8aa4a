/*
 * Builds 96-pixel square previews for History rows and keeps them in a small shared cache. Load
 * checks the cache against the file's last write time and length. On a miss it decodes outside the
 * lock: either a video frame, or an image read at reduced size, turned upright by its encoded
 * origin and centre-cropped. Cached is a lock-only read for first paint, and CanShow tells callers
 * whether a path is worth asking about.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Skia;
using Pelritor.Core.Formats;
using Pelritor.Core.Platform;
using SkiaSharp;

namespace Pelritor.App.Services;

/// <summary>Square previews for History without letting the context menu wait for a decoder.</summary>
internal static partial class HistoryThumbnails {
    public const int Size = 96;
    /// <summary>
    /// Images larger than this are never decoded, while videos only need to be non-empty.
    /// </summary>
    internal const long MaxFileBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Upper bound on the scaled width times height that Decode will allocate.
    /// </summary>
    internal const long MaxDecodedPixels = 16L * 1024 * 1024;
    private const int CacheSize = 120;
    private static readonly HashSet<string> Readable = new(StringComparer.OrdinalIgnoreCase) {
        "png", "jpg", "jpeg", "jfif", "webp", "gif", "bmp", "ico",
    };
    /// <summary>
    /// A null Bitmap entry records a failed decode, so that file is not retried until its date or
    /// size changes.
    /// </summary>
    private static readonly Dictionary<string, Entry> Cache = new(FileSystemPaths.Comparer);
    private static readonly Lock CacheLock = new();

    /// <summary>Decoder existence alone is not a thumbnail promise.</summary>
    public static bool CanShow(string path) {
        string extension = Path.GetExtension(path).TrimStart('.');
        return Readable.Contains(extension) || IsVideo(extension);
    }

    internal static bool IsVideo(string ext) {
        FileFormat? format = FormatRegistry.FindByExtension(ext);
        return format?.Category == FormatCategory.Video;
    }

    /// <summary>Synchronous cache read used only to avoid skeleton flicker.</summary>
    public static Bitmap? Cached(string path) {
        using Lock.Scope _ = CacheLock.EnterScope();
        // Date and size are ignored here, so this can return a stale preview, and null means
        // either no entry or a cached failure.
        return Cache.TryGetValue(path, out Entry? hit) ? hit.Bitmap : null;
    }

    /// <summary>Decodes at Skia's nearest subsampling, then crops around center.</summary>
    public static Bitmap? Load(string path) {
        FileInfo file;
        DateTime stamp;
        long length;
        try {
            file = new FileInfo(path);
            if (!file.Exists) return null;
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) {
            // Missing or unusable paths yield null and are not cached.
            return null;
        }
        stamp = file.LastWriteTimeUtc;
        length = file.Length;
        using (Lock.Scope _ = CacheLock.EnterScope()) {
            // A hit needs both the write time and the length to match.
            if (Cache.TryGetValue(path, out Entry? cached)
                && cached.Written == stamp && cached.Length == length)
                return cached.Bitmap;
        }

        // Decoding runs outside the lock, so two callers on the same path can both decode, and the
        // later store wins.
        Bitmap? bitmap = IsVideo(Path.GetExtension(path).TrimStart('.'))
            ? (length > 0 ? DecodeVideo(path, MaxDecodedPixels) : null)
            : (length <= MaxFileBytes ? Decode(path, MaxDecodedPixels) : null);
        using (Lock.Scope _ = CacheLock.EnterScope()) {
            // A full cache is emptied as a whole before the new entry goes in.
            if (Cache.Count >= CacheSize) Cache.Clear();
            Cache[path] = new Entry(stamp, length, bitmap);
        }
        return bitmap;
    }

    internal static Bitmap? Decode(string path, long maxPixels) {
        SKData? data;
        try {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024,
                FileOptions.SequentialScan);
            // The wide sharing lets other processes keep writing, renaming or deleting the file
            // while the whole stream is read into memory.
            data = SKData.Create(stream);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return null;
        }
        if (data is null) return null;

        using (data)
        using (SKCodec? codec = SKCodec.Create(data)) {
            if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0) {
                return null;
            }
            // Asks for a scale that brings the shorter side to Size, never above 1: 4000x3000 asks
            // for 96/3000 = 0.032, while 64x80 stays at 1 and is enlarged later.
            float providedScale = Math.Min(1f, Size / (float)Math.Min(codec.Info.Width, codec.Info.Height));
            // The codec answers with the nearest size it can decode directly, which may differ
            // from the request, hence the checks below.
            SKSizeI provided = codec.GetScaledDimensions(providedScale);
            if (provided.Width <= 0 || provided.Height <= 0
                || (long)provided.Width * provided.Height > maxPixels) {
                return null;
            }
            SKImageInfo info = new(provided.Width, provided.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using SKBitmap raw = new(info);
            SKCodecResult result = codec.GetPixels(info, raw.GetPixels());
            // IncompleteInput still counts, so a partly written file gets a preview.
            if (result is not SKCodecResult.Success and not SKCodecResult.IncompleteInput) {
                return null;
            }
            return Square(raw, codec.EncodedOrigin);
        }
    }

    private static Bitmap Square(SKBitmap source, SKEncodedOrigin origin) {
        // The origins from LeftTop onward turn the image a quarter turn, so the upright bitmap
        // takes the transposed dimensions.
        bool swap = origin >= SKEncodedOrigin.LeftTop;
        int rotatedWidth = swap ? source.Height : source.Width;
        int rotatedHeight = swap ? source.Width : source.Height;
        using SKBitmap upright = new(new SKImageInfo(rotatedWidth, rotatedHeight,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        using (SKCanvas canvas = new(upright)) {
            canvas.Clear(SKColors.Transparent);
            canvas.SetMatrix(Upright(origin, source.Width, source.Height));
            canvas.DrawBitmap(source, 0, 0);
        }
        int side = Math.Min(upright.Width, upright.Height);
        // Centre crop of the shorter side: an upright 128x96 gives side 96 and offsets 16 and 0.
        SKRect crop = SKRect.Create((upright.Width - side) / 2f,
            (upright.Height - side) / 2f, side, side);
        using SKBitmap square = new(new SKImageInfo(Size, Size,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        using (SKCanvas canvas = new(square))
        using (SKImage image = SKImage.FromBitmap(upright)) {
            canvas.Clear(SKColors.Transparent);
            // The crop is scaled to Size by Size with linear filtering, shrinking or enlarging as
            // needed.
            canvas.DrawImage(image, crop, SKRect.Create(Size, Size), new SKSamplingOptions(
                SKFilterMode.Linear, SKMipmapMode.Linear));
        }
        return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul,
            square.GetPixels(), new PixelSize(Size, Size), new Vector(96, 96), square.RowBytes);
    }

    /// <summary>
    /// Arguments run scaleX, skewX, transX, skewY, scaleY, transY. TopRight maps x to width minus
    /// x, and LeftTop swaps x and y. The swapped cases translate by the source height on x so that
    /// pixels land at non-negative coordinates.
    /// </summary>
    internal static SKMatrix Upright(SKEncodedOrigin origin, int width, int height) => origin switch {
        SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, width, 0, 1, 0, 0, 0, 1),
        SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, width, 0, -1, height, 0, 0, 1),
        SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, height, 0, 0, 1),
        SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightTop => new SKMatrix(0, -1, height, 1, 0, 0, 0, 0, 1),
        SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, height, -1, 0, width, 0, 0, 1),
        SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, width, 0, 0, 1),
        _ => SKMatrix.Identity,
    };

    private sealed record Entry(DateTime Written, long Length, Bitmap? Bitmap);
}
