using System.Runtime.Versioning;
using Pelritor.Setup.Platform;

namespace Pelritor.Setup.Installation;

/// Puts a staged update in place, and puts it back if the run fails part way.
/// The staged copy and the backup both sit under the work folder.
public sealed class FileSwap
{
    // Hidden and system entries are listed too, and a folder that cannot be
    // read is reported rather than skipped.
    private static readonly EnumerationOptions ListOnly = new()
    {
        RecurseSubdirectories = false,
        AttributesToSkip = 0,
        IgnoreInaccessible = false,
    };

    private readonly string installFolder;
    private readonly string workFolder;
    private readonly ISetupSystem system;
    private readonly SetupLog log;
    /// <summary>
    /// Every change in order; Rollback walks it backwards so a later change is undone before an
    /// earlier one.
    /// </summary>
    private readonly List<(string Target, string? Backup)> _done = [];
    private readonly string _backup;
    /// <summary>
    /// Shared by every backup and set-aside name, so no two files in the backup folder ever share a
    /// name.
    /// </summary>
    private int _backups;

    public FileSwap(string installFolder, string workFolder, ISetupSystem system, SetupLog log)
    {
        this.installFolder = installFolder;
        this.workFolder = workFolder;
        this.system = system;
        this.log = log;
        _backup = Path.Combine(this.workFolder, "old");
        Staging = Path.Combine(this.workFolder, "new");
    }

    public string Staging { get; }

    /// Puts one staged file over its old place, keeping the old one as a backup.
    public void Replace(string relative)
    {
        // Resolve the folder before acting on the copy, so a failure while
        // creating it leaves nothing half finished behind.
        var target = Within(installFolder, relative);
        var source = Within(Staging, relative);
        // A target with no folder part would give a null folder name here.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // Recorded before the move so that, if the move fails, Rollback still sees the backup and
        // restores it.
        var backup = File.Exists(target) ? MoveToBackup(target) : null;
        _done.Add((target, backup));
        File.Move(source, target);
    }

    // Joins a payload path to its folder, refusing one that leads out of it.
    private static string Within(string folder, string relative)
    {
        // An empty folder counts as the current folder rather than failing to resolve.
        var root = Path.GetFullPath(folder.Length == 0 ? "." : folder);
        var rest = Path.GetRelativePath(root, Path.GetFullPath(Path.Combine(root, relative)));
        // Covers an absolute relative path and a "..", with either separator, that climbs above
        // the root.
        if (Path.IsPathRooted(rest)
            || rest == ".."
            || rest.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || rest.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new ArgumentException($"{relative} is not inside {folder}", nameof(relative));
        }

        // The joined path is built from the folder as given, not its resolved form.
        return Path.Combine(folder, relative);
    }

    /// Moves one file out of the way, keeping it as a backup.
    public void Remove(string relative)
    {
        var target = Within(installFolder, relative);
        if (!File.Exists(target))
        {
            return;
        }

        _done.Add((target, MoveToBackup(target)));
    }

    // Numbered, because two files can share a name and a folder gives no order.
    private string MoveToBackup(string target)
    {
        Directory.CreateDirectory(_backup);
        // D5 pads the counter, so the fifth backup of "a.dll" becomes "00004-a.dll".
        var path = Path.Combine(_backup, $"{_backups++:D5}-{Path.GetFileName(target)}");

        // A read-only file could not be moved away otherwise.
        File.SetAttributes(target, FileAttributes.Normal);
        File.Move(target, path);

        return path;
    }

    /// Puts every changed file back the way it was.
    public void Rollback()
    {
        for (var i = _done.Count - 1; i >= 0; i--)
        {
            var (target, backup) = _done[i];
            try
            {
                if (backup is null)
                {
                    // This file was new, so it simply goes; one that cannot be
                    // deleted is moved aside instead.
                    if (File.Exists(target))
                    {
                        try
                        {
                            File.Delete(target);
                        }
                        catch (Exception exception) when (
                            exception is IOException or UnauthorizedAccessException)
                        {
                            MoveToBackup(target);
                        }
                    }

                    continue;
                }

                // Set the new file aside first, under its own numbered name, so
                // the backup can take its place.
                if (File.Exists(target))
                {
                    var aside = Path.Combine(_backup, $"{_backups++:D5}-new-{Path.GetFileName(target)}");
                    File.Move(target, aside);
                }

                // Only missing when the new file was set aside above, or was already gone.
                File.Move(
                    backup,
                    target);
            }

            // UnauthorizedAccessException is not an IOException, so it is named
            // as well; either one only skips this file.
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                // Not finishing a restore has to be audible: log, and keep going
                // with the next file.
                log.Error($"Rollback: could not restore {target}: {exception.Message}");
            }
        }

        // Cleared even when some restores failed, so a second rollback does not try them again.
        _done.Clear();

        // The work folder still holds the backups, so it must not count as empty.
        RemoveEmptyFolders(installFolder, keep: workFolder);

        // Deletes the backups, so any restore that failed above cannot be retried from them.
        Cleanup();
    }

    /// Keeps the new files in place, and sweeps out anything left empty.
    public void Commit()
    {
        _done.Clear();

        RemoveEmptyFolders(installFolder, keep: workFolder);
        Cleanup();
    }

    public void Cleanup()
        => DeleteTree(workFolder, system, log);

    /// <summary>
    /// Deletes one folder tree. A linked folder is removed only as a link.
    /// </summary>
    public static void DeleteTree(string folder, ISetupSystem system, SetupLog log, bool userFolder = false)
    {
        if (!Directory.Exists(folder))
        {
            return;
        }

        // A linked folder is removed as a link, never walked into.
        if (new DirectoryInfo(folder).Attributes.HasFlag(FileAttributes.ReparsePoint))
        {
            log.Info($"{folder} is a link; removing only the link");
            // The link can be removed only from within its parent's real path; if that parent is
            // itself reached through a link, nothing is removed.
            var parent = LinkSafeDelete.RealFolder(Path.GetDirectoryName(Path.GetFullPath(folder))!);
            if (parent is null
                || LinkSafeDelete.Entry(folder, parent) != LinkSafeDelete.Outcome.Removed)
            {
                // Contents are never deleted through a link.
                log.Warn($"Could not remove the link {folder}");
            }
            return;
        }

        // Walk the folder only under its real path.
        var keep = LinkSafeDelete.RealFolder(folder);
        if (keep is null)
        {
            log.Warn($"Not deleting {folder}: it is reached through a junction or link");
            return;
        }

        DeleteContents(keep, keep, system, log, userFolder);
        // Once emptied, the folder itself goes last; if it is in use, it is queued.
        if (LinkSafeDelete.Entry(keep, Path.GetDirectoryName(keep)!) == LinkSafeDelete.Outcome.Failed)
        {
            Later(keep, system, log, userFolder);
        }
    }

    /// Depth-first, so a folder is only looked at once it is empty.
    [SupportedOSPlatform("windows")]
    private static void DeleteContents(string folder, string root, ISetupSystem system, SetupLog log, bool userFolder)
    {
        // One folder failing to be listed must not stop the rest being removed.
        IEnumerable<FileSystemInfo> entries;
        try
        {
            // ToList reads the folder fully before anything in it is removed.
            entries = new DirectoryInfo(folder).EnumerateFileSystemInfos("*", ListOnly).ToList();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            log.Warn($"Could not list {folder}: {exception.Message}");
            return;
        }

        foreach (var entry in entries)
        {
            // A linked child folder is not walked into; it is removed as a link just below.
            if (entry is DirectoryInfo { Attributes: var attributes }
                && !attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                DeleteContents(entry.FullName, root, system, log, userFolder);
            }

            switch (LinkSafeDelete.Entry(entry.FullName, root))
            {
                case LinkSafeDelete.Outcome.Failed:
                    // Only a failed delete is queued; an entry already removed needs no more work.
                    Later(entry.FullName, system, log, userFolder);
                    break;
                case LinkSafeDelete.Outcome.Outside:
                    // A parent folder reached through a junction: stepping up to it
                    // would mean emptying some other folder and deleting it too.
                    log.Warn($"Not deleting {entry.FullName}: it is no longer inside {root}");
                    break;
            }
        }
    }

    private static void Later(string path, ISetupSystem system, SetupLog log, bool userFolder)
    {
        // The user's own folder takes no restart-time deletes.
        if (userFolder)
        {
            // In the user's own folder, a file in use is left where it is.
            log.Info($"In use, left in place: {path}");
            return;
        }

        log.Info($"In use, deleted at the next restart: {path}");
        system.DeleteAtRestart(path);
    }

    /// Removes empty folders under the root, deepest first, but never the root
    /// itself.
    public static void RemoveEmptyFolders(string root, string? keep = null)
    {
        if (!Directory.Exists(root))
        {
            return;
        }

        // Deepest first, so a folder that held only an empty child goes as
        // well. The child has longer path than its parent.
        foreach (var folder in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories)
            .OrderByDescending(d => d.Length))
        {
            // The kept folder and everything inside it are skipped.
            if (keep is not null
                && (folder.Equals(keep, StringComparison.OrdinalIgnoreCase)
                    || folder.StartsWith(keep + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            try
            {
                // A folder that still holds anything, hidden entries included, is left.
                if (!Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Nothing to lose by leaving it empty, and a rollback must not
                // throw over it.
            }
        }
    }
}
