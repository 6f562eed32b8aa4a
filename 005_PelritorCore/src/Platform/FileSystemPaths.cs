namespace Pelritor.Core.Platform;

/// <summary>How paths are compared on the machine they live on — the one notion every place that compares two paths should share.</summary>
public static class FileSystemPaths
{
    /// <summary>A comparer for paths on this machine: case-insensitive on Windows, case-sensitive elsewhere.</summary>
    public static StringComparer Comparer { get; } = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>The kind of comparison <see cref="Comparer"/> makes — for the string methods that take one, which can't accept the comparer itself.</summary>
    public static StringComparison Comparison { get; } = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
