namespace Pelritor.Setup.Installation;

/// <summary>
/// Deletes one entry at a time, never through a junction or a symbolic link: a link is removed as
/// a link, and nothing is deleted in a folder that has stopped being the one it was.
/// </summary>
public static class LinkSafeDelete
{
    public enum Outcome { Removed, Failed, Outside }

    /// <summary>
    /// The full path of <paramref name="folder"/> when neither it nor any folder above it is a
    /// junction or link; null otherwise.
    /// </summary>
    public static string? RealFolder(string folder)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        for (var at = full; !string.IsNullOrEmpty(at); at = Path.GetDirectoryName(at))
        {
            var info = new DirectoryInfo(at);
            if (info.Exists && (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.LinkTarget is not null))
                return null;
        }
        return full;
    }

    /// <summary>
    /// Deletes the file, the empty folder or the link at <paramref name="path"/> when its parent
    /// is still <paramref name="folder"/> or lies inside it. A missing entry counts as removed.
    /// </summary>
    public static Outcome Entry(string path, string folder)
    {
        var full = Path.GetFullPath(path);
        var parent = RealFolder(Path.GetDirectoryName(full)!);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        if (parent is null || !(parent.Equals(root, StringComparison.OrdinalIgnoreCase)
            || parent.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            return Outcome.Outside;
        try
        {
            var info = new FileInfo(full);
            if (Directory.Exists(full))
            {
                // A folder link is removed as a link; Directory.Delete does not follow it.
                Directory.Delete(full, recursive: false);
            }
            else if (info.Exists || info.LinkTarget is not null)
            {
                if (info.LinkTarget is null)
                    File.SetAttributes(full, FileAttributes.Normal);
                File.Delete(full);
            }
            return Outcome.Removed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Outcome.Failed;
        }
    }
}
