using System.Runtime.InteropServices;
using Pelritor.Core.Presets;
using ImageMagick;
using SkiaSharp;

namespace Pelritor.Engines.Magick;

/// <summary>Frames a single picture on a chosen backdrop.
///
///   <para>The picture keeps its own size and is placed, with padding around it, on a
///   canvas of the chosen aspect ratio. The backdrop behind it is a gradient, a solid
///   colour or another picture scaled to cover the canvas.</para></summary>
public static partial class BackdropComposer
{
    private const int BandPixels = 16 * 1024 * 1024;

    private const double MaxSigma = 100.0;

    /// <summary>Where the picture sits on a canvas sized by the padding, the canvas shape
    ///   and the corner rounding of <paramref name="look"/>.</summary>
    public static Layout LayoutOf(int width, int height, BackdropOptions look)
    {
        look = look.Clamped();
        var padding = (int)Math.Round(Math.Max(width, height) * look.Padding / 100.0);
        var paddedWidth = width + 2 * padding;
        var paddedHeight = height + 2 * padding;
        var (canvasWidth, canvasHeight) = look.Canvas switch
        {
            BackdropCanvas.Square => (Math.Max(paddedWidth, paddedHeight), Math.Max(paddedWidth, paddedHeight)),
            BackdropCanvas.Landscape => Grow(paddedWidth, paddedHeight, 16, 9),
            BackdropCanvas.Portrait => Grow(paddedWidth, paddedHeight, 4, 5),
            _ => (paddedWidth, paddedHeight),
        };
        var radius = (int)Math.Round(Math.Min(width, height) * look.Corners / 100.0);
        return new Layout(canvasWidth, canvasHeight, (canvasWidth - width) / 2, (canvasHeight - height) / 2, radius);
    }

    /// <summary>The size the picture is drawn at, shrunk until the canvas around it stays
    ///   within <see cref="MaxPixels"/>.</summary>
    public static (int, int) PictureSizeOn(int width, int height, BackdropOptions look)
    {
        var layout = LayoutOf(width, height, look);
        if ((long)layout.Width * layout.Height <= MaxPixels)
        {
            return (width, height);
        }
        var scale = Math.Sqrt(MaxPixels / ((double)layout.Width * layout.Height));
        while (true)
        {
            var size = (Math.Max(1, (int)Math.Floor(width * scale)), Math.Max(1, (int)Math.Floor(height * scale)));
            layout = LayoutOf(size.Item1, size.Item2, look);
            if ((long)layout.Width * layout.Height <= MaxPixels || (size.Item1 == 1 && size.Item2 == 1))
            {
                return size;
            }
            scale *= 0.995;
        }
    }

    /// <summary>The size of the finished canvas.</summary>
    internal static (int, int) SizeOf(int width, int height, BackdropOptions look)
    {
        var (pictureWidth, pictureHeight) = PictureSizeOn(width, height, look);
        var layout = LayoutOf(pictureWidth, pictureHeight, look);
        return (layout.Width, layout.Height);
    }

    /// <summary>Grows one side of the canvas until it has the given aspect ratio.</summary>
    private static (int, int) Grow(int width, int height, int ratioWidth, int ratioHeight)
    {
        if ((long)width * ratioHeight < (long)height * ratioWidth)
        {
            return ((int)Math.Ceiling((double)height * ratioWidth / ratioHeight), height);
        }
        return (width, (int)Math.Ceiling((double)width * ratioHeight / ratioWidth));
    }

    /// <summary>Called after the picture behind has been read.</summary>
    internal static Action? AfterPictureBehindRead { get; set; }

    /// <summary>Whether the file still exists with the given write time and length.</summary>
    private static bool Unchanged(string path, DateTime? written, long? length)
    {
        try
        {
            var file = new FileInfo(path ?? "");
            return file.Exists
                && (written == null || file.LastWriteTimeUtc == written)
                && (length == null || file.Length == length);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>How many rows each draw paints.</summary>
    internal static int BandRows { get; set; }

    /// <summary>Paints the backdrop, the shadow for <paramref name="tile"/> and the picture
    ///   onto <paramref name="canvas"/>.</summary>
    private static void Paint(SKCanvas canvas, Layout layout, BackdropOptions look, SKImage picture, Cover? behind, Shadow? shadow, SKRectI tile)
    {
        var onto = SKRect.Create(layout.Width, layout.Height);
        if (look.Kind == BackdropKind.Color)
        {
            canvas.Clear(SkiaColorOf(look.Color, SKColors.White));
        }
        else if (behind is not null)
        {
            canvas.Clear(SKColors.White);
            var scale = Math.Max(layout.Width / behind.FullWidth, layout.Height / behind.FullHeight);
            var left = (layout.Width - behind.FullWidth * scale) / 2;
            var top = (layout.Height - behind.FullHeight * scale) / 2;
            var placed = SKRect.Create((float)(left + behind.Left * scale), (float)(top + behind.Top * scale), (float)(behind.Image.Image.Width * scale), (float)(behind.Image.Image.Height * scale));
            canvas.DrawImage(behind.Image.Image, placed, new SKSamplingOptions(SKCubicResampler.Mitchell));
        }
        else
        {
            using var paint = new SKPaint { Shader = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(layout.Width, layout.Height), new[] { SkiaColorOf(look.From, new SKColor(142, 197, 252)), SkiaColorOf(look.To, new SKColor(224, 195, 252)) }, SKShaderTileMode.Clamp) };
            canvas.DrawRect(onto, paint);
        }
        shadow?.Draw(canvas, tile);
        canvas.DrawImage(picture, layout.X, layout.Y);
    }

    /// <summary>Graduates the bottom alpha the way a rounded quad is: each corner loses
    ///   coverage outside its quarter-circle, one pixel wide across the curve.</summary>
    private static void CutCorners(byte[] pixels, int width, int height, double radius)
    {
        if (radius <= 0)
        {
            return;
        }
        var reach = (int)Math.Ceiling(radius);
        for (var y = 0; y < reach; y++)
        {
            for (var x = 0; x < reach; x++)
            {
                var dx = radius - (x + 0.5);
                var dy = radius - (y + 0.5);
                if (dx <= 0 || dy <= 0)
                {
                    continue;
                }
                var kept = Math.Clamp(radius - Math.Sqrt((dx * dx) + (dy * dy)) + 0.5, 0, 1);
                if (kept >= 1)
                {
                    continue;
                }
                foreach (var (cx, cy) in new[] { (x, y), (width - 1 - x, y), (x, height - 1 - y), (width - 1 - x, height - 1 - y) })
                {
                    var offset = ((long)cy * width + cx) * 4 + 3;
                    pixels[offset] = (byte)Math.Round(pixels[offset] * kept);
                }
            }
        }
    }

    private static byte[] AlphaOf(byte[] pixels)
    {
        var alpha = new byte[pixels.Length / 4];
        for (var i = 0; i < alpha.Length; i++)
        {
            alpha[i] = pixels[(i * 4) + 3];
        }
        return alpha;
    }

    private static SKPaint ShadowPaint(ShadowShape look) => new()
    {
        ImageFilter = SKImageFilter.CreateDropShadowOnly(0, (float)look.Drop, (float)look.Sigma, (float)look.Sigma, new SKColor(0, 0, 0, (byte)Math.Round(look.Opacity * 255))),
    };

    internal static void PaintShadow(SKCanvas canvas, byte[] shape, int width, int height, float x, float y, ShadowShape look, SKRectI tile)
    {
        using var image = SKImage.FromPixelCopy(new SKImageInfo(width, height, SKColorType.Alpha8, SKAlphaType.Premul), shape) ?? throw new InvalidOperationException("No shape for the shadow.");
        if (look.Sigma > MaxSigma)
        {
            using var shadow = Shadow.Of(shape, width, height, new Layout(0, 0, (int)x, (int)y, 0), look);
            shadow.Draw(canvas, tile);
        }
        else
        {
            PaintShadow(canvas, image, x, y, look, tile);
        }
    }

    /// <summary>Draws only the part of the shadow that can reach the band: the source
    ///   is cut to what lies within the blur and the drop of it, because the blur is a
    ///   convolution and the rest of the shape contributes nothing here.</summary>
    private static void PaintShadow(SKCanvas canvas, SKImage shape, float x, float y, ShadowShape look, SKRectI tile)
    {
        var reach = (int)Math.Ceiling(3 * look.Sigma) + 2;
        var wanted = new SKRectI(tile.Left - (int)Math.Floor(x) - reach, tile.Top - (int)Math.Floor(y + look.Drop) - reach, tile.Right - (int)Math.Floor(x) + reach, tile.Bottom - (int)Math.Floor(y) + reach);
        if (!wanted.IntersectsWith(new SKRectI(0, 0, shape.Width, shape.Height)))
        {
            return;
        }
        wanted.Intersect(new SKRectI(0, 0, shape.Width, shape.Height));
        var cut = shape.Subset(wanted);
        if (cut is null)
        {
            return;
        }
        try
        {
            using var paint = ShadowPaint(look);
            canvas.DrawImage(cut, x + wanted.Left, y + wanted.Top, paint);
        }
        finally
        {
            if (cut != shape)
            {
                cut.Dispose();
            }
        }
    }

    /// <summary>Keeps the whole picture behind rather than the part the cover shows.</summary>
    internal static bool KeepWholePictureBehind { get; set; }

    /// <summary>Opens the picture behind and crops it to what the cover of the canvas
    ///   shows, with a margin of two pixels, as pinned pixels ready to draw.</summary>
    internal static Cover? CoverOf(string path, Layout layout)
    {
        using var picture = ReadPictureBehind(path, layout.Width, layout.Height);
        if (picture is null)
        {
            return null;
        }
        var fullWidth = (double)picture.Width;
        var fullHeight = (double)picture.Height;
        // The cover (CSS background-size: cover): the scale that fills every point of the
        // canvas, from whichever side is tighter.
        var scale = Math.Max(layout.Width / fullWidth, layout.Height / fullHeight);
        var coverWidth = layout.Width / scale;
        var coverHeight = layout.Height / scale;
        var left = 0;
        var top = 0;
        var right = (int)picture.Width;
        var bottom = (int)picture.Height;
        if (!KeepWholePictureBehind)
        {
            // Keep a little more than the canvas, so that the scaled drawing can
            // interpolate a pixel or two past the canvas edge.
            left = Math.Max(0, (int)Math.Floor((fullWidth - coverWidth) / 2) - 2);
            top = Math.Max(0, (int)Math.Floor((fullHeight - coverHeight) / 2) - 2);
            right = Math.Min((int)fullWidth, (int)Math.Ceiling((fullWidth + coverWidth) / 2) + 2);
            bottom = Math.Min((int)fullHeight, (int)Math.Ceiling((fullHeight + coverHeight) / 2) + 2);
            picture.Crop(new MagickGeometry(left, top, (uint)(right - left), (uint)(bottom - top)));
            picture.ResetPage();
        }
        var width = right - left;
        var height = bottom - top;
        using var collection = picture.GetPixels();
        var pixels = collection.ToByteArray(PixelMapping.RGBA) ?? throw new InvalidOperationException("The picture behind could not be read.");
        return new Cover(Pinned.Of(pixels, width, height), fullWidth, fullHeight, left, top);
    }

    private static SKColor SkiaColorOf(string? text, SKColor fallback)
        => SKColor.TryParse(text?.Trim(), out var color) ? color.WithAlpha(255) : fallback;

    /// <summary>Converts the image to sRGB true colour, through its colour profile when it
    ///   has one that is not sRGB already.</summary>
    public static void ToSrgb(IMagickImage<byte> image)
    {
        var profile = image.GetColorProfile();
        if (profile is not null && profile.Description?.Contains("sRGB", StringComparison.OrdinalIgnoreCase) != true)
        {
            image.RenderingIntent = RenderingIntent.Relative;
            image.TransformColorSpace(profile, ColorProfiles.SRGB);
        }
        if (image.ColorSpace != ColorSpace.sRGB)
        {
            image.ColorSpace = ColorSpace.sRGB;
        }
        if (image.ColorType is not (ColorType.TrueColor or ColorType.TrueColorAlpha))
        {
            image.ColorType = image.HasAlpha ? ColorType.TrueColorAlpha : ColorType.TrueColor;
        }
    }

    public static MagickImage? ReadPictureBehind(string path, int coverWidth = 0, int coverHeight = 0)
    {
        if (!IsPicturePath(path, out var format) || !File.Exists(path))
        {
            return null;
        }
        // A picture can be stored under the wrong extension, and a failed decode says
        // nothing about the bytes: if the name disagrees with them, there is still a
        // picture to frame.
        var sniffed = Sniff(path);
        foreach (var tried in new[] { format, sniffed }.Distinct())
        {
            if (tried == MagickFormat.Unknown)
            {
                continue;
            }
            MagickImage? picture = null;
            try
            {
                var read = new MagickReadSettings { Format = tried };
                var info = new MagickImageInfo(path, read);
                if ((long)info.Width * info.Height > MaxPixels)
                {
                    return null;
                }
                if (tried == MagickFormat.Jpeg && coverWidth > 0 && coverHeight > 0)
                {
                    // A JPEG can be decoded at a fraction of its size: ask for no more
                    // than the cover needs.
                    var target = (double)Math.Max(coverWidth, coverHeight) / Math.Min(info.Width, info.Height);
                    if (target <= 0.5)
                    {
                        read.SetDefine(MagickFormat.Jpeg, "size", $"{(int)Math.Ceiling(info.Width * target)}x{(int)Math.Ceiling(info.Height * target)}");
                    }
                }
                picture = new MagickImage(path, read);
                picture.AutoOrient();
                ToSrgb(picture);
                picture.BackgroundColor = MagickColors.White;
                picture.Alpha(AlphaAction.Remove);
                if (coverWidth > 0 && coverHeight > 0)
                {
                    // Shrink the decode to its nearest output once, rather than leaving the
                    // cover pass to resize a skewed source on every draw.
                    var downscale = Math.Max((double)coverWidth / picture.Width, (double)coverHeight / picture.Height);
                    if (downscale < 1)
                    {
                        var width = (uint)Math.Max(1, Math.Ceiling(picture.Width * downscale));
                        var height = (uint)Math.Max(1, Math.Ceiling(picture.Height * downscale));
                        picture.Resize(new MagickGeometry(width, height) { IgnoreAspectRatio = true });
                    }
                }
                picture.ResetPage();
                return picture;
            }
            catch (MagickException)
            {
                picture?.Dispose();
            }
        }
        return null;
    }

    /// <summary>The format the bytes name rather than the extension, from the containers
    ///   the picture reader takes — nothing else, because a file that turned out to be
    ///   audio or a PDF is not a picture behind anything, whatever it claims.</summary>
    private static MagickFormat Sniff(string path)
    {
        var head = new byte[16];
        try
        {
            using var stream = File.OpenRead(path);
            if (stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) < 12)
            {
                return MagickFormat.Unknown;
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return MagickFormat.Unknown;
        }
        bool At(int offset, string text) => System.Text.Encoding.ASCII.GetString(head, offset, text.Length) == text;
        if (head[0] == 0x89 && At(1, "PNG"))
        {
            return MagickFormat.Png;
        }
        if (head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF)
        {
            return MagickFormat.Jpeg;
        }
        if (At(0, "GIF8"))
        {
            return MagickFormat.Gif;
        }
        if (At(0, "RIFF") && At(8, "WEBP"))
        {
            return MagickFormat.WebP;
        }
        if (At(0, "BM"))
        {
            return MagickFormat.Bmp;
        }
        if ((At(0, "II") && head[2] == 42 && head[3] == 0) || (At(0, "MM") && head[2] == 0 && head[3] == 42))
        {
            return MagickFormat.Tiff;
        }
        // ISO BMFF: the brand follows the 'ftyp' box type.
        if (!At(4, "ftyp"))
        {
            return MagickFormat.Unknown;
        }
        if (At(8, "avif") || At(8, "avis"))
        {
            return MagickFormat.Avif;
        }
        return At(8, "heic") || At(8, "heix") || At(8, "mif1") ? MagickFormat.Heic : MagickFormat.Unknown;
    }

    /// <summary>The file patterns of the extensions the picture reader accepts, in both
    ///   cases.</summary>
    public static IReadOnlyList<string> PictureBehindPatterns => [.. PictureFormats.Keys.SelectMany(extension => new[] { "*" + extension, "*" + extension.ToUpperInvariant() })];

    /// <summary>Whether the path names a picture the reader takes: a fully qualified path
    ///   that is not a device path and has one of the picture extensions.</summary>
    internal static bool IsPicturePath(string path, out MagickFormat format)
    {
        format = MagickFormat.Unknown;
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || IsDevicePath(path))
        {
            return false;
        }
        return PictureFormats.TryGetValue(Path.GetExtension(path), out format);
    }

    /// <summary>Whether the path is one of the device spellings (<c>\\.\</c>,
    ///   <c>\\?\</c> or <c>\??\</c>), which name a device rather than a file.</summary>
    private static bool IsDevicePath(string path)
    {
        bool Slash(char e) => e == '/' || e == '\\';
        return path.StartsWith("\\??\\", StringComparison.Ordinal)
            || path.Length >= 4 && Slash(path[0]) && Slash(path[1]) && path[2] is '.' or '?' && Slash(path[3]);
    }

    /// <summary>The shadow for a picture of the given size: its blur, drop and opacity
    ///   grow with <paramref name="strength"/>.</summary>
    public static ShadowShape ShadowOf(int width, int height, int strength)
    {
        var amount = Math.Clamp(strength, 0, 100) / 100.0;
        var side = Math.Min(width, height);
        return new ShadowShape(Sigma: side * (0.012 + 0.045 * amount), Drop: side * (0.006 + 0.03 * amount), Opacity: 0.18 + 0.42 * amount);
    }

    /// <summary>The most pixels a picture behind, or a canvas, may have.</summary>
    internal static long MaxPixels { get; set; } = 200_000_000;

    private static readonly Dictionary<string, MagickFormat> PictureFormats = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = MagickFormat.Png,
        [".jpg"] = MagickFormat.Jpeg,
        [".jpeg"] = MagickFormat.Jpeg,
        [".webp"] = MagickFormat.WebP,
        [".gif"] = MagickFormat.Gif,
        [".bmp"] = MagickFormat.Bmp,
        [".tif"] = MagickFormat.Tiff,
        [".tiff"] = MagickFormat.Tiff,
        [".heic"] = MagickFormat.Heic,
        [".heif"] = MagickFormat.Heif,
        [".avif"] = MagickFormat.Avif,
    };

    internal static int TileSide { get; set; } = 2048;

    /// <summary>Where the picture sits on the canvas, in pixels of the output.</summary>
    public readonly record struct Layout(int Width, int Height, int X, int Y, int Radius);

    /// <summary>A picture's shadow, drawn at a reduced scale when its blur is too wide to
    ///   draw directly.</summary>
    private sealed partial class Shadow : IDisposable
    {
        private readonly SKImage _shape;
        private readonly Layout _layout;
        private readonly ShadowShape _look;
        private readonly int _scale;
        private readonly SKImage? _small;
        private readonly SKPoint _smallAt;

        private Shadow(SKImage shape, Layout layout, ShadowShape look, int scale, SKImage? small, SKPoint smallAt)
        {
            _shape = shape;
            _layout = layout;
            _look = look;
            _scale = scale;
            _small = small;
            _smallAt = smallAt;
        }

        public static Shadow Of(byte[] alpha, int width, int height, Layout layout, ShadowShape look)
        {
            var shape = SKImage.FromPixelCopy(new SKImageInfo(width, height, SKColorType.Alpha8, SKAlphaType.Premul), alpha) ?? throw new InvalidOperationException("No shape for the shadow.");
            var scale = (int)Math.Max(1, Math.Ceiling(look.Sigma / MaxSigma));
            if (scale == 1)
            {
                return new Shadow(shape, layout, look, 1, null, default);
            }
            try
            {
                var smallWidth = Math.Max(1, (int)Math.Ceiling((double)width / scale));
                var smallHeight = Math.Max(1, (int)Math.Ceiling((double)height / scale));
                var reach = (int)Math.Ceiling(3 * look.Sigma / scale) + 2;
                var drop = look.Drop / scale;
                var bounds = new SKRectI(-reach, -reach, smallWidth + reach, smallHeight + (int)Math.Ceiling(drop) + reach);
                using var surface = SKSurface.Create(new SKImageInfo(bounds.Width, bounds.Height, SKColorType.Alpha8, SKAlphaType.Premul)) ?? throw new InvalidOperationException("No surface for the shadow.");
                surface.Canvas.Clear(SKColors.Transparent);
                surface.Canvas.Translate(-bounds.Left, -bounds.Top);
                using var paint = ShadowPaint(new ShadowShape(look.Sigma / scale, drop, look.Opacity));
                surface.Canvas.DrawImage(shape, SKRect.Create(smallWidth, smallHeight), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), paint);
                return new Shadow(shape, layout, look, scale, surface.Snapshot(), new SKPoint(bounds.Left * scale, bounds.Top * scale));
            }
            catch
            {
                shape.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            _shape.Dispose();
            _small?.Dispose();
        }
    }

    /// <summary>The picture behind, cropped to what the cover shows:
    ///   <see cref="FullWidth"/> and <see cref="FullHeight"/> are the picture's own size,
    ///   for the scale it is covered at; <see cref="Left"/> and <see cref="Top"/> are where
    ///   the first kept pixel fell in the original.</summary>
    internal sealed class Cover(Pinned image, double fullWidth, double fullHeight, int left, int top) : IDisposable
    {
        public Pinned Image { get; } = image;
        public double FullWidth { get; } = fullWidth;
        public double FullHeight { get; } = fullHeight;
        public int Left { get; } = left;
        public int Top { get; } = top;

        public void Dispose() => Image.Dispose();
    }

    /// <summary>A managed pixel array pinned for SkiaSharp, which keeps the address, not
    ///   the bytes; the pin is released with the image.</summary>
    internal sealed class Pinned : IDisposable
    {
        private Pinned(SKImage image) => Image = image;

        public SKImage Image { get; }

        public static Pinned Of(byte[] pixels, int width, int height)
        {
            var grip = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            using var pixmap = new SKPixmap(info, grip.AddrOfPinnedObject(), info.RowBytes);
            var image = SKImage.FromPixels(pixmap, static (_, held) => ((GCHandle)held).Free(), grip);
            if (image is null)
            {
                grip.Free();
                throw new InvalidOperationException("The picture could not be drawn.");
            }
            return new Pinned(image);
        }

        public void Dispose() => Image.Dispose();
    }

    /// <summary>The blur, the downward drop and the opacity of a shadow.</summary>
    public readonly record struct ShadowShape(double Sigma, double Drop, double Opacity);
}
