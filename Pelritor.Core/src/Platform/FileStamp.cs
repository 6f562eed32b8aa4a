namespace Pelritor.Core.Platform;

/// <summary>A listed file or folder with its dates, as <see cref="FileSorter"/> orders it.</summary>
/// <param name="FilePath">The entry's full path.</param>
/// <param name="Created">When it was created (UTC), or <c>null</c> when that can't be read.</param>
/// <param name="Modified">When it was last written (UTC), or <c>null</c> when that can't be read.</param>
public sealed record FileStamp(string FilePath, DateTime? Created, DateTime? Modified)
{
    /// <summary>Reads the dates of the file or folder at <paramref name="path"/>; an entry that isn't there has neither.</summary>
    public static FileStamp Read(string path)
    {
        try
        {
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            if (!info.Exists)
                return new(path, null, null);
            return new(path, info.CreationTimeUtc, info.LastWriteTimeUtc);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return new(path, null, null);
        }
    }
}
