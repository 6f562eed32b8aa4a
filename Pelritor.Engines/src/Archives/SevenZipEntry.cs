/*
 * Holds one archive entry and treats it as a symbolic link if it names a link target, or if any
 * space-separated part of Mode is ten characters long and starts with l, as in lrwxrwxrwx.
 */
namespace Pelritor.Engines.Archives;

/// <summary>
/// Entry reported by <c>7zz l -slt</c>.
/// </summary>
internal sealed record SevenZipEntry(
    string Path, bool IsFolder, long Size, bool IsEncrypted, string? SymbolicLink, string? HardLink)
{
    /// <summary>Permission string for formats that keep it.</summary>
    public string? Mode { get; init; }

    public DateTime? Modified { get; init; }

    /// <summary>True when the archive records a symlink.</summary>
    public bool IsSymbolicLink =>
        !string.IsNullOrEmpty(SymbolicLink) || Mode is { } m &&
        m.Split(' ').Any(part => part.Length == 10 && part[0] == 'l');
}
