using System.Xml;
using System.Xml.Linq;
using Pelritor.Core.Platform;

namespace Pelritor.Platform.MacOS;

/// <summary>Pasteboard types and file/picture path parsing.</summary>
public static class PasteboardPaths
{
    /// Pasteboard types accepted for drags, file types first.
    public static IReadOnlyList<string> DragTypes { get; } =
    [
        "public.file-url",
        "NSFilenamesPboardType",
        "com.apple.NSFilePromiseItemMetaData",
        "com.apple.pasteboard.promised-file-url",
        "Apple files promise pasteboard type",
        "public.url",
        "public.html",
        "public.png",
        "public.jpeg",
        "public.tiff",
        "com.compuserve.gif",
        "org.webmproject.webp",
    ];

    /// Image pasteboard types in order of preference, with their file extension.
    public static IReadOnlyList<(string Type, string Extension)> PictureTypes { get; } =
    [
        ("public.png",           "png"),
        ("public.jpeg",          "jpg"),
        ("public.heic",          "heic"),
        ("org.webmproject.webp", "webp"),
        ("com.compuserve.gif",   "gif"),
        ("public.tiff",          "tiff"),
    ];

    public const string FilenamesType = "NSFilenamesPboardType";
    public const string FilenamesUti = "dyn.ah62d4rv4gu8y6y4grf0gn5xbrzw1gydcr7u1e3cytf2gn";
    public const string FileUrlType = "public.file-url";
    public const string TextType    = "public.utf8-plain-text";

    /// <summary>Pasteboard UTI of the image at <paramref name="path"/>; <c>null</c>
    /// for an extension with no known image type.</summary>
    public static string PictureTypeOf(string path)
    {
        var extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant()
            switch { "jpeg" or "jpe" => "jpg", "tif" => "tiff", var e => e };
        return (from t in PictureTypes where t.Extension == extension select t.Type).FirstOrDefault();
    }

    /// <summary>Whether <paramref name="type"/> is a file-path pasteboard type.</summary>
    public static bool IsFilenamesType(string type) =>
        type == FilenamesType || type == FilenamesUti;

    /// <summary>Absolute paths from a UTF-8 XML property list (string array).
    /// Empty for anything malformed.</summary>
    public static IReadOnlyList<string> FromPropertyList(byte[]? data)
        => data is { Length: > 0 } ? FromPropertyList(System.Text.Encoding.UTF8.GetString(data)) : [];

    /// <inheritdoc cref="FromPropertyList(byte[])"/>
    public static IReadOnlyList<string> FromPropertyList(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return [];
        try
        {
            using var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
                { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
            var root = XDocument.Load(reader).Root;
            var array = root?.Name.LocalName == "plist" ? root.Element("array")
                      : root?.Name.LocalName == "array" ? root : null;
            return array?.Elements("string").Select(e => e.Value).Where(IsAbsolute).ToList() ?? [];
        }
        catch (XmlException) { return []; }
    }

    /// <summary>Absolute local path from a <c>file://</c> URL; <c>null</c> for
    /// anything else. The <c>/.file/id=…</c> reference URLs of fileReferenceURL
    /// pasteboard content are deliberately rejected: they name no stable path
    /// and must not end up opened or dragged as one.</summary>
    public static string? FromFileUrl(string? url)
    {
        url = url?.Trim();
        if (url is null
            || !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !uri.IsFile || uri.Host is not ("" or "localhost"))
            return null;
        var path = Uri.UnescapeDataString(uri.AbsolutePath);
        return IsAbsolute(path) && !path.StartsWith("/.file/id=", StringComparison.Ordinal)
            ? path : null;
    }

    /// <summary>Absolute paths out of a plain-text pasteboard entry — one per
    /// line, as tools like Terminal or a text editor put dragged files there.
    /// Only clean absolute paths and <c>file:</c> URLs are taken: arbitrary text
    /// is not mistaken for a file.</summary>
    public static IReadOnlyList<string> FromText(string? text)
    {
        if (string.IsNullOrEmpty(text)) return [];
        return text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                   .Select(line => line.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                                       ? FromFileUrl(line) : line)
                   .OfType<string>()
                   .Where(IsAbsolute)
                   .ToList();
    }

    /// <summary>The existing paths of the first source that has any — sources are
    /// evaluated lazily, i.e. only when every earlier one has come up empty.</summary>
    public static IReadOnlyList<string> FirstExisting(
        IEnumerable<Func<IEnumerable<string>>> sources, Func<string, bool> exists)
    {
        foreach (var source in sources)
        {
            var paths = source().Where(exists).Distinct(FileSystemPaths.Comparer).ToList();
            if (paths.Count > 0) return paths;
        }
        return [];
    }

    /// <summary>Whether a path names an existing file or directory.</summary>
    public static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    private static bool IsAbsolute(string path) => path.StartsWith('/') && path.Length > 1;
}
