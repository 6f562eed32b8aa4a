using ImageMagick;
using WordApp = Pelritor.Engines.Infrastructure.DocumentFiles;

namespace Pelritor.Engines.Vector.Canvas;

/// <summary>A picture ready to hand to the renderer: its data and media type with its draw
/// box in points and, for Save as, its pixel size.</summary>
internal sealed record CanvasPicture(
    string MediaType, byte[] Data, double Width, double Height,
    double NaturalWidth, double NaturalHeight);

/// <summary>Reads what a .canvas node asks for out of the vault next to the JSON. Node file
/// references are paths relative to the .canvas that contains them, written with forward
/// slashes and carrying percent encoding, so the walk-up resolver is reused at each ancestor
/// level without its scheme lookup - a reference is never a URL. Path length, dropped
/// folders, file size and picture count are capped: a canvas is untrusted markup.</summary>
internal sealed partial class CanvasFiles(string canvasFolder) {
    public const long MaxFileBytes = 50L * 1024 * 1024;

    public const long MaxPixels = 100_000_000;

    public const int MaxEmbeddedEdge = 2048;

    public const int MaxPictures = 200;

    public const int MaxNoteCharacters = 64 * 1024;

    public const int MaxPathLength = 1024;

    public const int MaxDroppedFolders = 8;

    private readonly Dictionary<string, string?> _found = new(StringComparer.Ordinal);

    private readonly Dictionary<(string, int), CanvasPicture?> _pictureCache = new();

    private int _pictures;

    /// <summary>Null when the reference is not a raster picture this engine decodes; SVG is
    /// told apart by <see cref="IsSvg"/>.</summary>
    public static MagickFormat? PictureFormat(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch {
            ".png" => MagickFormat.Png,
            ".jpg" or ".jpeg" => MagickFormat.Jpeg,
            ".gif" => MagickFormat.Gif,
            ".bmp" => MagickFormat.Bmp,
            ".webp" => MagickFormat.WebP,
            ".avif" => MagickFormat.Avif,
            _ => null,
        };

    public static bool IsPicture(string path) => PictureFormat(path) is not null || IsSvg(path);

    public static bool IsSvg(string path) => Path.GetExtension(path)
        .Equals(".svg", StringComparison.OrdinalIgnoreCase);

    public static bool IsNote(string path) => Path.GetExtension(path)
        .Equals(".md", StringComparison.OrdinalIgnoreCase);

    /// <summary>The absolute path a relative reference names, or null when there is no such
    /// file. Never throws on a hostile reference: it just did not exist.</summary>
    public string? Find(string? vaultPath) {
        if (string.IsNullOrWhiteSpace(vaultPath)) return null;
        if (_found.TryGetValue(vaultPath, out string? cached)) return cached;
        return _found[vaultPath] = Locate(vaultPath, canvasFolder);
    }

    public static string? Locate(string vaultPath, string folder) {
        // A vault reference is relative and clean: segments, forward slashes or
        // backslashes (files saved on Windows), no drive letters, no ~, no . or .. escapes.
        string p = vaultPath.Trim();
        if (p.Length == 0 || p.Length > MaxPathLength || p.Contains(':', StringComparison.Ordinal)
            || p.Contains('\0', StringComparison.Ordinal) || p[0] is '/' or '\\'
            || p.StartsWith('~') || Path.IsPathRooted(p)) return null;
        var segments = p.Split('/', '\\');
        if (segments.Any(s => s is ".." or "." || s.Length == 0)) return null;
        for (int i = 0; i < Math.Min(segments.Length, MaxDroppedFolders + 1); i++) {
            // Escaped again so a % the writer left literal survives the resolver's decode:
            // what it finds must be what is on disk.
            string probe = string.Join('/', segments[i..]).Replace("%", "%25",
                StringComparison.Ordinal);
            var found = WordApp.Find(probe, folder, []);
            if (found is not null) return found;
        }
        return null;
    }

    /// <summary>The picture as the renderer will draw it, cached per file and per the
    /// largest size the document will be shown at - a canvas can place a picture more than
    /// once and Save as can ask twice, and an unread picture draws blank.</summary>
    public CanvasPicture? Picture(string path, double width, double height, CancellationToken ct) {
        int edge = (int)Math.Ceiling(Math.Min(MaxEmbeddedEdge, Math.Max(2 * width, 2 * height)));
        if (_pictureCache.TryGetValue((path, edge), out var cached)) return cached;
        if (_pictures >= MaxPictures) return null;
        _pictures++;
        return _pictureCache[(path, edge)] = Decode(path, edge, ct);
    }

    private static (MagickImage Image, double Width, double Height) Raster(string path) {
        var format = PictureFormat(path)!.Value;
        var info = new MagickImageInfo();
        info.Read(path, new MagickReadSettings { Format = format });
        // Decode bombs and scrubbed files alike: a picture outside these bounds draws as
        // the missing-file mark instead of being loaded into memory.
        long pixels = (long)info.Width * info.Height;
        if (pixels > MaxPixels || pixels == 0) return (null!, 0, 0);
        var image = new MagickImage(path, new MagickReadSettings { Format = format,
            FrameIndex = 0, FrameCount = 1 });
        image.AutoOrient();
        return (image, image.Width, image.Height);
    }

    private static (MagickImage Image, double Width, double Height) Svg(string path, int edge) {
        using var drawing = SvgRenderer.Load(path);
        float scale = (float)(edge / Math.Max(drawing.Bounds.Width, drawing.Bounds.Height));
        return (SvgRenderer.Rasterize(drawing, scale), drawing.Bounds.Width,
            drawing.Bounds.Height);
    }

    public static string? Note(string path) {
        try {
            if (new FileInfo(path).Length > MaxFileBytes) return null;
            using var reader = new StreamReader(path, detectEncodingFromByteOrderMarks: true);
            var buffer = new char[MaxNoteCharacters];
            int read = reader.ReadBlock(buffer, 0, buffer.Length);
            return new string(buffer, 0, read);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return null;
        }
    }
}
