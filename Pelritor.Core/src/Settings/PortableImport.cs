/*
 * Copies settings, presets, profiles, history and an engines folder from an existing data folder
 * into an empty portable folder, and records the user's choice in a marker file. CanOffer decides
 * whether the offer applies. Copy checks it again, parses each selected JSON file, lists every
 * file to copy, streams them into a hidden staging folder, then moves the staged items into the
 * destination and writes the marker. Decline writes the same marker without copying anything.
 * EngineSize lets a caller show the engine size beforehand.
 */
namespace Pelritor.Core.Settings;

/// <summary>Copies existing user data into a first-run portable folder.</summary>
public static class PortableImport
{
    /// <summary>
    /// Copy publishes these after the engines folder, in this order, and CanOffer requires that
    /// none of them exists at the destination yet.
    /// </summary>
    private static readonly string[] Files = ["presets.json", "profiles.json", "history.json", "settings.json"];
    // Prevents the first prompt from returning after the user declines it.
    public const string DecisionFile = ".portable-import-decided";

    /// <summary>Which portions of a source may be copied.</summary>
    public sealed class Selection
    {
        public bool Settings { get; set; } = true;
        public bool Presets { get; set; } = true;
        public bool Profiles { get; set; } = true;
        public bool History { get; set; } = true;
        public bool Engines { get; set; } = true;
        public bool Any => Settings || Presets || Profiles || History || Engines;
        /// <summary>
        /// Any other name maps to false. Engines is never matched here because Copy checks it
        /// separately.
        /// </summary>
        internal bool Includes(string file) => file switch {
            "settings.json" => Settings, "presets.json" => Presets,
            "profiles.json" => Profiles, "history.json" => History, _ => false,
        };
    }

    /// <summary>
    /// Example: a destination holding only history.json returns false, and so does a source without
    /// settings.json.
    /// </summary>
    public static bool CanOffer(string source, string destination)
        => !SamePath(source, destination)
        && File.Exists(Path.Combine(source, "settings.json"))
        && !File.Exists(Path.Combine(destination, DecisionFile))
        && Files.All(name => !File.Exists(Path.Combine(destination, name)))
        && !Directory.Exists(Path.Combine(destination, "engines"));

    /// <summary>Records that the user declined the first-run import offer.</summary>
    public static void Decline(string destination)
        => File.WriteAllText(Path.Combine(destination, DecisionFile), "declined");

    /// <summary>Total engine-file size (zero when missing), or <see langword="null"/> when undeterminable.</summary>
    public static long? EngineSize(string directory)
    {
        // A missing folder counts as zero bytes, which keeps it distinct from null (size unknown).
        if (!Directory.Exists(directory)) return 0;
        try
        {
            long total = 0;
            var pending = new Stack<string>();
            pending.Push(directory);
            while (pending.TryPop(out var current))
            {
                // This is an iterative depth-first walk. A reparse point at any level makes the
                // size unknown instead of following the link.
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) return null;
                foreach (var entry in new DirectoryInfo(current).EnumerateFileSystemInfos())
                {
                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) return null;
                    // The sum uses checked addition, so an overflow raises OverflowException and
                    // the catch turns it into null.
                    if (entry is DirectoryInfo directory2) pending.Push(directory2.FullName);
                    else total = checked(total + ((FileInfo)entry).Length);
                }
            }
            return total;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>Transactionally copies selected data and reports progress in percent.</summary>
    public static void Copy(string source, string engines, string destination,
        IProgress<double>? progress = null, Selection? selection = null)
    {
        // A null selection means everything is copied.
        selection ??= new Selection();
        if (!selection.Any) throw new ArgumentException("Select data to import.");
        // Checking again means a destination that filled up after the offer is never overwritten.
        if (!CanOffer(source, destination)) throw new IOException("Portable data is no longer empty.");
        // The staging folder sits inside the destination, so publishing is a move within one
        // folder. The random suffix keeps it from clashing with anything already there.
        var staging = Path.Combine(destination, ".portable-import-" + Guid.NewGuid().ToString("N"));
        var published = new List<string>();
        Directory.CreateDirectory(staging);
        try
        {
            if (Files.Any(selection.Includes)) RejectLink(source);
            var copies = new List<(string From, string To)>();
            foreach (var file in Files.Where(selection.Includes))
            {
                var from = Path.Combine(source, file);
                // A selected file that is absent from the source is skipped without error.
                if (!File.Exists(from)) continue;
                RejectLink(from);
                // The parsed document is thrown away. Malformed JSON throws here, before any byte
                // is copied.
                using (System.Text.Json.JsonDocument.Parse(File.ReadAllText(from))) { }
                copies.Add((from, Path.Combine(staging, file)));
            }
            if (selection.Engines && Directory.Exists(engines))
                CollectDirectory(engines, Path.Combine(staging, "engines"), copies);
            // Sizes are read before copying. The floor of 1 avoids dividing by zero when every
            // file is empty.
            long totalBytes = Math.Max(1, copies.Sum(copy => new FileInfo(copy.From).Length));
            long copiedBytes = 0;
            var buffer = new byte[1024 * 1024];
            foreach (var copy in copies)
            {
                // CreateNew makes the copy fail instead of overwriting a file that already exists
                // in staging.
                using (var input = File.OpenRead(copy.From))
                using (var output = new FileStream(copy.To, FileMode.CreateNew, FileAccess.Write))
                {
                    int count;
                    while ((count = input.Read(buffer)) > 0)
                    {
                        output.Write(buffer, 0, count);
                        copiedBytes += count;
                        // Progress is capped at 99 so that 100 is reported only after publishing.
                        // Example: 50 of 200 bytes reports 25.
                        progress?.Report(Math.Min(99, 100.0 * copiedBytes / totalBytes));
                    }
                    // On Unix the source's permission bits are carried over to the copy.
                    if (!OperatingSystem.IsWindows())
                        File.SetUnixFileMode(copy.To, File.GetUnixFileMode(copy.From));
                }
            }
            // Only items that were staged are moved, and each move is recorded so it can be
            // undone.
            foreach (var name in new[] { "engines" }.Concat(Files))
            {
                var stagingPath = Path.Combine(staging, name);
                var destinationPath = Path.Combine(destination, name);
                if (Directory.Exists(stagingPath)) Directory.Move(stagingPath, destinationPath);
                else if (File.Exists(stagingPath)) File.Move(stagingPath, destinationPath);
                else continue;
                published.Add(destinationPath);
            }
            // The marker is written after every move. Once it exists, CanOffer returns false.
            File.WriteAllText(Path.Combine(destination, DecisionFile), "imported");
            progress?.Report(100);
        }
        catch
        {
            // Published items are deleted newest first, then the error is rethrown. The finally
            // block removes staging in both cases.
            foreach (var path in published.AsEnumerable().Reverse())
            {
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else File.Delete(path);
            }
            throw;
        }
        finally { Directory.Delete(staging, true); }
    }

    /// <summary>
    /// Mirrors the folder tree into staging, creating each subfolder and queuing each file. A link
    /// at any level aborts the whole import.
    /// </summary>
    private static void CollectDirectory(string source, string destination,
        List<(string From, string To)> copies)
    {
        RejectLink(source);
        Directory.CreateDirectory(destination);
        foreach (var path in Directory.EnumerateFileSystemEntries(source))
        {
            RejectLink(path);
            var target = Path.Combine(destination, Path.GetFileName(path));
            if (Directory.Exists(path)) CollectDirectory(path, target, copies);
            else copies.Add((path, target));
        }
    }

    private static void RejectLink(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Cannot import a symbolic link or junction: " + path);
    }

    /// <summary>
    /// Paths are compared in full form, ignoring a trailing separator. On Windows the comparison
    /// ignores case, so "C:\Data\" equals "c:\data".
    /// </summary>
    private static bool SamePath(string a, string b) => string.Equals(
        Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
        Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
