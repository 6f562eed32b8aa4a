namespace Pelritor.Core.Platform;

/// <summary>How paths are compared on the machine they live on — the one notion every place that compares two paths should share.</summary>
public static class FileSystemPaths
{
    /// <summary>A comparer for paths on this machine: case-insensitive on Windows, case-sensitive elsewhere.</summary>
    public static StringComparer Comparer { get; } = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>The kind of comparison <see cref="Comparer"/> makes — for the string methods that take one, which can't accept the comparer itself.</summary>
    public static StringComparison Comparison { get; } = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// The full path with every link along it followed to what it points at; the part of the path
    /// that does not exist yet is kept as written.
    /// </summary>
    public static string PhysicalPath(string path)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        var parent = Path.GetDirectoryName(full);
        if (parent is null)
            return full;
        var resolved = Path.Combine(PhysicalPath(parent), Path.GetFileName(full));
        FileSystemInfo entry = Directory.Exists(resolved) ? new DirectoryInfo(resolved) : new FileInfo(resolved);
        return entry.Exists && entry.LinkTarget is not null && entry.ResolveLinkTarget(returnFinalTarget: true) is { } target
            ? PhysicalPath(target.FullName)
            : resolved;
    }

    /// <summary>Whether the two paths lead to the same existing file or folder once links are followed.</summary>
    public static bool SameFile(string first, string second) =>
        (File.Exists(first) || Directory.Exists(first)) && (File.Exists(second) || Directory.Exists(second))
        && Comparer.Equals(PhysicalPath(first), PhysicalPath(second));
}
