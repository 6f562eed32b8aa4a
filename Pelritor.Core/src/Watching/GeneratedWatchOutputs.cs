/*
 * Remembers, per watch rule, the files and folders the watcher wrote itself so they can be
 * skipped, and keeps them in a JSON file inside the watched folder that is hidden on Windows. Load
 * restores the list, Remember adds outputs, Contains checks a path, and Save prunes the list and
 * writes it back. A file stays remembered only while its size and last-write time match. A folder
 * stays remembered while it exists, and that covers everything beneath it.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Pelritor.Core.Platform;

namespace Pelritor.Core.Watching;

/// <summary>A watcher's persistent refusal list for outputs it has already produced.</summary>
internal sealed class GeneratedWatchOutputs(WatchRule rule)
{
    private WatchRule _rule = rule;
    /// <summary>
    /// Each rule gets its own state file: the rule Id is hashed with SHA-256, and the first 16 hex
    /// digits, lowercased, go into the name, so rules sharing a folder keep separate files.
    /// </summary>
    private string StateFile => Path.Combine(_rule.Folder, ".pelritor-watch-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_rule.Id))).Substring(0, 16).ToLowerInvariant() + ".json");
    private readonly Dictionary<string, Entry> _entries = new(FileSystemPaths.Comparer);
    private readonly HashSet<string> _directories = new(FileSystemPaths.Comparer);

    public void Load()
    {
        if (!File.Exists(StateFile)) return;
        foreach (var entry in JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(StateFile)) ?? [])
            if (entry is not null && IsCurrent(entry))
            {
                _entries[entry.Path] = entry;
                if (entry.IsDirectory) _directories.Add(entry.Path);
            }
    }

    public bool Contains(string path) => _entries.TryGetValue(path, out var entry) && IsCurrent(entry)
        || _directories.Any(directory => IsInside(path, directory) && Directory.Exists(directory));
    public bool Remember(string path)
    {
        if (!IsInside(path, _rule.Folder)) return false;
        if (Directory.Exists(path)) { _entries[path] = new(path, 0, 0, true); _directories.Add(path); return true; }
        var info = new FileInfo(path);
        if (!info.Exists) return false;
        _entries[path] = new(path, info.Length, info.LastWriteTimeUtc.Ticks);
        return true;
    }

    public void Save()
    {
        // Entries whose file has changed or vanished are dropped before writing, so the saved list
        // holds only outputs that still match.
        foreach (var entry in _entries.Values.Where(e => !IsCurrent(e)).ToArray()) { _entries.Remove(entry.Path); _directories.Remove(entry.Path); }
        var temp = StateFile + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(_entries.Values));
            // The list is written to a temp file that is then moved over the old one, so a failed
            // write leaves the previous state intact; the finally block removes any temp file left
            // behind.
            File.Move(temp, StateFile, true);
            if (OperatingSystem.IsWindows()) File.SetAttributes(StateFile, File.GetAttributes(StateFile) | FileAttributes.Hidden);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private bool IsCurrent(Entry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.Path) || !IsInside(entry.Path, _rule.Folder)) return false;
        if (entry.IsDirectory) return Directory.Exists(entry.Path);
        var info = new FileInfo(entry.Path);
        return info.Exists && info.Length == entry.Length && info.LastWriteTimeUtc.Ticks == entry.LastWriteTicks;
    }

    private static bool IsInside(string path, string folder)
    {
        var full = Path.GetFullPath(path);
        // Appending a separator stops matches on a name prefix: with folder /data/in, the path
        // /data/inbox/a is rejected, and so is /data/in itself.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        return full.StartsWith(root, FileSystemPaths.Comparison);
    }

    internal sealed record Entry(string Path, long Length, long LastWriteTicks, bool IsDirectory = false);
}
