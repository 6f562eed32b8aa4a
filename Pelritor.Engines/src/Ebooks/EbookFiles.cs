using ImageMagick;

namespace Pelritor.Engines.Ebooks;

/// <summary>Files of an e-book being made: work folders, and pictures in a format every reader shows.</summary>
internal static class EbookFiles
{
    private static readonly Dictionary<string, string> CommonTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif", [".svg"] = "image/svg+xml",
    };

    /// <summary>A new, empty folder under <paramref name="parent"/> whose name starts with <paramref name="name"/>.</summary>
    public static string NewFolder(this string parent, string name)
    {
        var folder = Path.Combine(parent, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// The picture as PNG, JPEG, GIF or SVG with its media type: the file itself when it is one of these, otherwise
    /// a PNG made from it in <paramref name="folder"/> (named after the source when <paramref name="named"/>).
    /// Null for a missing file or one that is no picture.
    /// </summary>
    public static (string Path, string Mime)? CommonImage(string path, string folder, bool named = false)
    {
        if (!File.Exists(path)) return null;
        if (CommonTypes.TryGetValue(Path.GetExtension(path), out var mime)) return (path, mime);
        try
        {
            Directory.CreateDirectory(folder);
            var stem = named ? Path.GetFileNameWithoutExtension(path) : Guid.NewGuid().ToString("N");
            var target = Path.Combine(folder, stem + ".png");
            for (var i = 2; File.Exists(target); i++) target = Path.Combine(folder, $"{stem}-{i}.png");
            using var image = new MagickImage(path, new MagickReadSettings { FrameIndex = 0, FrameCount = 1 });
            image.Write(target, MagickFormat.Png);
            return (target, "image/png");
        }
        catch (MagickException)
        {
            return null;
        }
    }
}
