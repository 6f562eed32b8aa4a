using System.IO;

namespace Pelritor.Engines.Infrastructure;

/// <summary>Folder and stream chores shared by the engines that unpack and write folders.</summary>
public static class ArchiveFiles
{
    /// <summary>
    /// The folder an unpacked archive's content starts in: archives often wrap everything in one folder, which
    /// is stepped into for as long as it is all there is.
    /// </summary>
    public static string ContentRoot(string folder)
    {
        var root = folder;
        while (Directory.GetFiles(root).Length == 0 && Directory.GetDirectories(root) is [var only])
        {
            root = only;
        }
        return root;
    }

    /// <summary>Copies a stream, giving up with <paramref name="fail"/>'s exception past <paramref name="limit"/> bytes.</summary>
    public static async Task CopyLimited(Stream from, Stream to, long limit, CancellationToken cancellationToken,
        Func<Exception> fail)
    {
        var buffer = new byte[81920];
        long copied = 0;
        int read;
        while ((read = await from.ReadAsync(buffer, cancellationToken)) > 0)
        {
            copied += read;
            if (copied > limit) throw fail();
            await to.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
        }
    }

    /// <summary>Moves a folder's content to <paramref name="destination"/>, which may already exist.</summary>
    public static void MoveFolder(string source, string destination)
    {
        if (!Directory.Exists(destination))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
            Directory.Move(source, destination);
            return;
        }

        foreach (var file in Directory.GetFiles(source))
        {
            File.Move(file, Path.Combine(destination, Path.GetFileName(file)), overwrite: true);
        }
        foreach (var folder in Directory.GetDirectories(source))
        {
            MoveFolder(folder, Path.Combine(destination, Path.GetFileName(folder)));
        }
        Directory.Delete(source, recursive: false);
    }

    /// <summary>Deletes a folder and all in it; one still in use is left behind.</summary>
    public static bool TryDeleteFolder(string folder)
    {
        try
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
