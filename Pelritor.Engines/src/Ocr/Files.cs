using System.Security.Cryptography;

namespace Pelritor.Engines.Ocr;

/// <summary>File steps of the OCR output: a private staging folder beside it, and a move that never replaces.</summary>
internal static class Files
{
    /// <summary>A short random name part.</summary>
    public static string RandomSuffix() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

    /// <summary>Creates a new folder in <paramref name="folder"/> named prefix + random + suffix, and returns it.</summary>
    public static string CreateSibling(string folder, string prefix, string suffix)
    {
        for (var attempt = 0; ; attempt++)
        {
            var path = Path.Combine(folder, prefix + RandomSuffix() + suffix);
            if (Directory.Exists(path) || File.Exists(path))
            {
                if (attempt > 8) throw new IOException("Could not create a private OCR staging folder.");
                continue;
            }
            var created = Directory.CreateDirectory(path);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(created.FullName, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            return created.FullName;
        }
    }

    /// <summary>Flushes the file through to the disk.</summary>
    public static void ForceFlush(FileStream stream) => stream.Flush(flushToDisk: true);

    /// <summary>Moves the file; false when the target exists and <paramref name="overwrite"/> is off.</summary>
    public static Task<bool> MoveNoReplaceAsync(string source, string target, bool overwrite, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!overwrite && (File.Exists(target) || Directory.Exists(target))) return Task.FromResult(false);
        try
        {
            File.Move(source, target, overwrite);
            return Task.FromResult(true);
        }
        catch (IOException) when (!overwrite && File.Exists(target))
        {
            return Task.FromResult(false);
        }
    }
}
