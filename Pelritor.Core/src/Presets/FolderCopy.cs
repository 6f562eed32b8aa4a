/*
 * Validates the rule and resolves a target with Prepare, then publishes under the first free name
 * that Candidate builds. A move is tried first as a rename when source and folder share a volume.
 * Otherwise the file or folder is copied to a staged name inside the destination folder and then
 * renamed into place, and for a move the original is deleted afterwards. Whatever staged entry is
 * left after a failure or cancellation is removed in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelritor.Core.Platform;

namespace Pelritor.Core.Presets;

/// <summary>
/// Copies or moves one finished file or folder into the destination fixed on
/// the actioner. The copy is staged under a work name in the destination and
/// only then published under a free name, so nothing there is overwritten.
/// </summary>
public static class FolderCopy
{
    /// <summary>
    /// Staged entries start with this prefix and end in ".tmp"; IsWorkPath recognises exactly that
    /// shape, so WorkName and CopyThenPublishAsync must keep building names the same way.
    /// </summary>
    private const string WorkPrefix = ".pelritor-copy-";

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so WorkName("x") is the prefix, "x-",
    /// those digits and ".tmp".
    /// </summary>
    public static string WorkName(string what) => $"{WorkPrefix}{what}-{Guid.NewGuid():N}.tmp";

    /// <summary>
    /// Splits on both separator kinds and tests every segment, so anything nested inside a staged
    /// folder also counts as a work path.
    /// </summary>
    public static bool IsWorkPath(string path) => path.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(part => part.StartsWith(WorkPrefix, StringComparison.Ordinal) && part.EndsWith(".tmp", StringComparison.Ordinal));

    /// <summary>
    /// Null means Prepare found the source already in the destination folder; a plain copy skips
    /// the size check that a move makes.
    /// </summary>
    public static async Task<string?> CopyAsync(string source, OutputRule rule, CancellationToken cancellationToken) =>
        Prepare(ref source, rule) is not { } target
            ? null
            : await CopyThenPublishAsync(source, target, moved: false, cancellationToken);

    /// <summary>
    /// Returns (null, null) when there is nothing to do. An error comes back only when the copy was
    /// published but the original could not be deleted, so both then exist.
    /// </summary>
    public static async Task<(string? Destination, string? Error)> MoveAsync(string source, OutputRule rule, CancellationToken cancellationToken)
    {
        if (Prepare(ref source, rule) is not { } target) return (null, null);
        // A rename needs no copy and leaves nothing to delete; it is only tried when both paths
        // resolve to the same volume root.
        if (SameVolume(Path.GetDirectoryName(source), target.Folder))
            if (Rename(source, target, cancellationToken) is { } rename)
                return (rename, null);
        // If the copy throws, the exception propagates before the delete below, so the original
        // stays in place.
        var destination = await CopyThenPublishAsync(source, target, moved: true, cancellationToken);
        try
        {
            if (target.Directory) Directory.Delete(source, recursive: true);
            else File.Delete(source);
            return (destination, null);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            return (destination, failure.Message);
        }
    }

    /// <summary>
    /// Folder is the full destination path, Name the published name, and Directory says whether the
    /// source is a folder.
    /// </summary>
    private sealed record Target(string Folder, string Name, bool Directory);

    // The rule's custom folder, and the confirmed file's name when there is one,
    // else the source's own name. Null when the source already sits in that folder.
    private static Target? Prepare(ref string source, OutputRule rule)
    {
        // Only a rule with a fixed custom folder can drive this; asking every time or any other
        // location is refused.
        if (rule.AskEveryTime || rule.Location != OutputLocation.CustomFolder || string.IsNullOrWhiteSpace(rule.CustomFolder))
            throw new IOException("Choose a destination folder for Copy to folder.");
        var folder = Path.GetFullPath(rule.CustomFolder);
        if (!Directory.Exists(folder))
            throw new DirectoryNotFoundException("The destination folder is missing or unavailable: " + folder);
        source = Path.TrimEndingDirectorySeparator(Path.GetFullPath(source));
        // The source's parent is compared with the folder after trailing separators are trimmed on
        // both, so "D:\Out\" still matches a source in "D:\Out".
        if (FileSystemPaths.Comparer.Equals(Path.GetDirectoryName(source), Path.TrimEndingDirectorySeparator(folder)))
            return null;    // Already where this rule wants it.
        var isDirectory = Directory.Exists(source);
        // The separator is appended to the source so that "/a/bc" is not taken to lie inside
        // "/a/b", while "/a/b/c" is.
        if (isDirectory && (FileSystemPaths.Comparer.Equals(folder, source)
            || folder.StartsWith(source + Path.DirectorySeparatorChar, FileSystemPaths.Comparison)))
            throw new IOException("A folder cannot be copied into itself or one of its subfolders.");
        // A confirmed output path lends only its file name; the folder always comes from the rule.
        string name = rule.ConfirmedPath is { } confirmed ? Path.GetFileName(confirmed) : Path.GetFileName(source);
        return new Target(folder, name, isDirectory);
    }

    private static string Candidate(Target target, int n)
    {
        // A folder keeps its whole name as the stem, so "Photos" becomes "Photos (2)" rather than
        // splitting at a dot.
        var extension = target.Directory ? "" : Path.GetExtension(target.Name);
        var stem = target.Directory ? target.Name : Path.GetFileNameWithoutExtension(target.Name);
        // n = 1 is the bare name; n = 3 for "clip.mp4" gives "clip (3).mp4".
        return Path.Combine(target.Folder, n == 1 ? target.Name : $"{stem} ({n}){extension}");
    }

    private static string? Rename(string source, Target target, CancellationToken cancellationToken)
    {
        for (var n = 1; ; n++)
        {
            // The loop has no upper bound, so cancellation is the only way out while every
            // candidate name is taken.
            cancellationToken.ThrowIfCancellationRequested();
            var destination = Candidate(target, n);
            try
            {
                // With overwrite false, a taken name throws IOException; the first filter sends
                // the loop on to the next n.
                if (target.Directory) Directory.Move(source, destination);
                else File.Move(source, destination, overwrite: false);
                return destination;
            }
            catch (IOException) when (File.Exists(destination) || Directory.Exists(destination)) { }
            catch (IOException) when (target.Directory && Directory.Exists(source))
            {
                // A folder move that failed while the source is still present returns null, and
                // MoveAsync falls back to copying.
                return null;
            }
        }
    }

    private static async Task<string?> CopyThenPublishAsync(string source, Target target, bool moved, CancellationToken cancellationToken)
    {
        // Staging inside the destination folder keeps the final publish to a rename within that
        // same folder.
        var stage = Path.Combine(target.Folder, WorkPrefix + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            if (target.Directory) await CopyDirectoryAsync(source, stage, cancellationToken);
            else await CopyFileAsync(source, stage, cancellationToken);
            // Total content bytes are compared only when moving, because the original is deleted
            // afterwards.
            if (moved && SizeOf(stage) != SizeOf(source))
                throw new IOException("The copy is incomplete, so the original was kept: " + source);
            for (var n = 1; ; n++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var destination = Candidate(target, n);
                try
                {
                    if (target.Directory) Directory.Move(stage, destination);
                    else File.Move(stage, destination, overwrite: false);
                    return destination;
                }
                catch (IOException) when (File.Exists(destination) || Directory.Exists(destination)) { }
            }
        }
        finally
        {
            // After a successful publish the stage no longer exists, so this only clears a partial
            // copy left by a failure or cancellation.
            if (File.Exists(stage)) File.Delete(stage);
            else if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true);
        }
    }

    private static async Task CopyFileAsync(string source, string target, CancellationToken cancellationToken)
    {
        const int bufferSize = 64 * 1024;
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize, useAsync: true);
        // CreateNew throws rather than overwrite anything already at the target path.
        await using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, bufferSize, useAsync: true);
        await input.CopyToAsync(output, cancellationToken);
    }

    private static async Task CopyDirectoryAsync(string source, string target, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Checked at every level of the recursion before the target folder is created, so a linked
        // directory aborts the whole copy.
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) is not 0)
            throw new IOException("Copy to folder cannot follow a linked directory: " + source);
        Directory.CreateDirectory(target);
        // Files are copied first, then each subfolder is copied recursively under the same name.
        foreach (var file in Directory.EnumerateFiles(source))
            await CopyFileAsync(file, Path.Combine(target, Path.GetFileName(file)), cancellationToken);
        foreach (var folder in Directory.EnumerateDirectories(source))
            await CopyDirectoryAsync(folder, Path.Combine(target, Path.GetFileName(folder)), cancellationToken);
    }

    // Content size, not an apparent on-disk size.
    private static long SizeOf(string path) => Directory.Exists(path)
        ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length)
        : new FileInfo(path).Length;

    /// <summary>
    /// The default answers false whenever the first path's volume cannot be found, which forces the
    /// copy path.
    /// </summary>
    internal static Func<string?, string?, bool> SameVolume { get; set; } = (left, right) =>
        VolumeOf(left) is { } first && FileSystemPaths.Comparer.Equals(first, VolumeOf(right));

    // The root of the drive that holds a path: C:\ on Windows, "/" or the mount
    // point itself (/mnt/usb, /Volumes/Photos) elsewhere — the longest that
    // matches. Null when none matches or the drives cannot be read; a move then
    // copies instead of renaming.
    private static string? VolumeOf(string? path)
    {
        path = Path.GetFullPath(path!);
        string? best = null;
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                // Roots without a trailing separator get one, so a path inside "/mnt/usb" matches
                // only at a directory boundary.
                var root = drive.RootDirectory.FullName;
                var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
                // The longest matching root wins: for "/mnt/usb/a" with roots "/" and "/mnt/usb",
                // "/mnt/usb" is chosen.
                if ((FileSystemPaths.Comparer.Equals(path, root) || path.StartsWith(prefix, FileSystemPaths.Comparison))
                    && (best == null || root.Length > best.Length)) best = root;
            }
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            return null;
        }
        return best;
    }
}
