using System.IO;

namespace Pelritor.Engines.Infrastructure;

/// <summary>Finds the file a document links to (a picture, a style sheet), never outside the folders it may use.</summary>
public static class DocumentFiles
{
    /// <summary>
    /// The existing file <paramref name="address"/> names, read relative to <paramref name="folder"/>: a relative
    /// path, an absolute one or a <c>file:</c> URL, with its %-escapes decoded and any query or fragment dropped.
    /// Null when it names nothing, or a file outside <paramref name="folder"/> and <paramref name="roots"/>.
    /// </summary>
    public static string? Find(string address, string folder, IReadOnlyList<string> roots)
    {
        if (string.IsNullOrWhiteSpace(address)) return null;
        var text = address.Trim();
        var cut = text.IndexOfAny(['?', '#']);
        if (cut >= 0) text = text[..cut];
        if (text.Length == 0) return null;

        string path;
        try
        {
            if (text.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || !uri.IsFile) return null;
                path = uri.LocalPath;
            }
            else
            {
                // Other schemes (http:, data:, mailto:) are not files; a drive letter is.
                var colon = text.IndexOf(':');
                if (colon > 1 && !Path.IsPathRooted(text)) return null;
                path = Path.Combine(folder, Uri.UnescapeDataString(text).Replace('\\', Path.DirectorySeparatorChar)
                    .Replace('/', Path.DirectorySeparatorChar));
            }
            path = Path.GetFullPath(path);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException or UriFormatException)
        {
            return null;
        }

        if (!File.Exists(path)) return null;
        return roots.Append(folder).Any(root => Inside(path, root)) ? path : null;
    }

    private static bool Inside(string path, string root)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return path.StartsWith(full, comparison);
    }
}
