using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Pelritor.Setup.Platform;

namespace Pelritor.Setup.Installation;

/// <summary>
/// Removes an installation: ends the running program, removes the shortcuts and PATH entry,
/// deletes the files, and queues what is still locked for deletion at the next restart.
/// </summary>
public sealed class Uninstaller(SetupContext context)
{
    // How long Pelritor's --uninstall-cleanup may run.
    public static TimeSpan CleanupTimeout { get; } = TimeSpan.FromSeconds(90);

    /// <summary>
    /// EndTimeout bounds the wait for ended programs to go away; LockWait is one pause between
    /// retries of locked files.
    /// </summary>
    private static readonly TimeSpan EndTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan LockWait = TimeSpan.FromMilliseconds(250);

    private readonly SetupContext _context = context;

    // Lock waits this uninstallation may still spend, for all files together, so that a file
    // still locked when they run out goes to the restart queue at once.
    private int _lockAttempts = 8;

    // Files moved aside whose deletion could not be queued for the next restart.
    private readonly List<string> _kept = [];

    /// <summary>
    /// Removes the installation in <paramref name="folder"/> as <paramref name="record"/> lists it.
    /// Files in use are moved to <paramref name="trash"/> and deleted at the next restart; the
    /// paths left for the restart are returned.
    /// </summary>
    public IReadOnlyList<string> Run(string folder, InstallRecord record, bool deleteSettings, string trash,
        IProgress<SetupProgress>? progress = null, Action? releaseUninstaller = null)
    {
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        _context.Log.Info($"Uninstalling Pelritor {record.Version} from {folder} ({record.Scope}); delete settings: {deleteSettings}");
        var removed = new List<string>();
        var stuck = new List<string>();

        progress?.Report(new SetupProgress(SetupStep.Closing, 0));
        var uninstaller = Path.Combine(folder, "Pelritor.exe");
        var runnable = File.Exists(uninstaller);
        // Cleanup runs first while Pelritor.exe still exists; if it fails it is retried after the
        // menu is unregistered, and a missing exe counts as already cleaned.
        var cleaned = !runnable || RunCleanup(uninstaller);
        foreach (var program in ProgramsLeftIn(folder, record))
        {
            _context.Log.Info($"Ending {program.Path} ({program.Id})");
            _context.System.Kill(program.Id);
        }
        // Files are not touched while a copy still runs, since its files would stay locked; the
        // throw leaves everything in place, record included.
        if (StaysRunning(folder, record))
        {
            throw new SetupException("installer.uninstall.still_running", $"Pelritor could not be ended and still runs from {folder}");
        }

        progress?.Report(new SetupProgress(SetupStep.Removing, 0.3));
        if (_context.System.ExplorerMenuSupported)
        {
            _context.System.UnregisterExplorerMenu();
        }
        if (!cleaned)
        {
            cleaned = RunCleanup(uninstaller);
        }
        if (!cleaned)
        {
            _context.Log.Warn("Pelritor's cleanup did not finish: what it registered for the user may stay");
        }

        // Without Pelritor's own cleanup, the startup entry is removed here.
        if (!cleaned || !runnable)
        {
            RemoveStartupEntry(folder);
        }

        CleanupFailed = !cleaned;

        var key = PreviousInstall.HiveOf(record.Scope);
        foreach (var shortcut in new[] { _context.Paths.StartMenu(record.Scope), _context.Paths.Desktop(record.Scope) })
        {
            DeleteFile(Path.Combine(shortcut, "BellarenConverter.lnk"), trash, removed, stuck);
        }
        if (PathVariable.Set(_context.Registry, record.Scope, Path.Combine(folder, "cli"), add: false))
        {
            _context.System.BroadcastEnvironmentChange();
            _context.Log.Info("Removed the pelritor command from PATH");
        }
        progress?.Report(new SetupProgress(SetupStep.Removing, 0.5));

        // uninstall.exe and uninstall.json are handled apart: the uninstaller may be the running
        // process, and the record must outlive every other file.
        var others = record.Files
            .Concat(SetupNames.InnoUninstallerFiles)
            .Where(f => !f.Equals("uninstall.exe", StringComparison.OrdinalIgnoreCase)
                && !f.Equals("uninstall.json", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        for (var i = 0; i < others.Count; i++)
        {
            DeleteFile(Path.Combine(folder, others[i]), trash, removed, stuck);
            // Removal spans 0.5 to 0.9 of the bar: with 4 files, the second one reports 0.5 + 0.4
            // * 2 / 4 = 0.7.
            progress?.Report(new SetupProgress(SetupStep.Removing, 0.5 + 0.4 * (i + 1) / others.Count));
        }
        // Files still locked after the shared lock waits are queued for the restart and take no
        // further waits.
        GiveUpOnLockedFiles(stuck, trash, removed);
        if (Directory.Exists(folder))
        {
            // Setup folders an update left behind.
            foreach (var orphan in Directory.EnumerateDirectories(folder, "~setup-*"))
            {
                FileSwap.DeleteTree(orphan, _context.System, _context.Log);
            }
        }

        // The record goes last, so that a run that could not finish can be resumed from it.
        if (stuck.Count == 0 && !DeleteRecord(folder))
        {
            stuck.Add(InstallRecord.PathIn(folder));
            WaitForLockedFiles(stuck, _ => DeleteRecord(folder));
        }

        if (stuck.Count > 0)
        {
            _context.Log.Error("Could not remove: " + string.Join(", ", stuck));
            throw new SetupException("installer.uninstall.files_left", $"Could not remove {stuck.Count} files of Pelritor", [folder]);
        }

        // The uninstall entry goes only after the files are gone, so a failed run stays listed and
        // can be run again.
        _context.Registry.DeleteKey(key, "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{33CA73A2-34B6-4281-92C0-2C72FE741E11}_is1");
        progress?.Report(new SetupProgress(SetupStep.Removing, 0.95));

        // The program is gone before the settings are.
        if (deleteSettings)
        {
            _context.Log.Info("Deleting the settings in " + _context.Paths.SettingsFolder);
            FileSwap.DeleteTree(_context.Paths.SettingsFolder, _context.System, _context.Log, userFolder: true);
        }

        // The caller lets go of uninstall.exe here so it can be deleted, or queued when it is
        // still in use.
        releaseUninstaller?.Invoke();
        DeleteFile(Path.Combine(folder, "uninstall.exe"), trash, removed, stuck);
        GiveUpOnLockedFiles(stuck, trash, removed);
        // Queued paths count as removed in what is returned.
        removed.AddRange(stuck);

        FileSwap.RemoveEmptyFolders(folder);
        try
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _context.Log.Warn($"{folder} stays: {ex.Message}");
            // The folder is queued only when every file left in it is already queued.
            DeleteFolderAtRestart(folder, removed);
        }
        if (_kept.Count > 0)
        {
            _context.Log.Warn($"Stay until they are deleted by hand: {string.Join(", ", _kept)}");
            FilesLeftIn = folder;
        }
        progress?.Report(new SetupProgress(SetupStep.Removing, 1));
        _context.Log.Info("Uninstalled");
        return removed;
    }

    /// <summary>True when Pelritor's cleanup did not finish</summary>
    public bool CleanupFailed { get; private set; }

    /// <summary>
    /// The folder holding files that could be neither deleted nor queued for deletion at the
    /// next restart.
    /// </summary>
    public string? FilesLeftIn { get; private set; }

    private bool RunCleanup(string exe)
    {
        // Runs as the signed-in user so the cleanup reaches that user's own settings; only exit
        // code 0 counts as success.
        var exitCode = _context.System.RunAsSignedInUser(exe, "--uninstall-cleanup", CleanupTimeout);
        _context.Log.Info($"Pelritor --uninstall-cleanup: exit code {exitCode}");
        return exitCode == 0;
    }

    // The programs running from the installed files, other than this process.
    private List<RunningProgram> ProgramsLeftIn(string folder, InstallRecord record)
    {
        var ours = record.Files
            .Where(f => !f.Equals("uninstall.exe", StringComparison.OrdinalIgnoreCase))
            .Select(f => Path.GetFullPath(Path.Combine(folder, f)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return _context.System.ProgramsIn(folder)
            .Where(p => p.Id != Environment.ProcessId && ours.Contains(p.Path))
            .ToList();
    }

    private bool StaysRunning(string folder, InstallRecord record)
    {
        var deadline = DateTime.UtcNow + EndTimeout;
        while (true)
        {
            var running = ProgramsLeftIn(folder, record);
            // For a system-wide installation, a Pelritor may run where this program cannot look.
            var unreachable = record.Scope == InstallScope.Machine
                && _context.System.RunsOutOfSight(Path.GetFileNameWithoutExtension("Pelritor.exe"));
            if (running.Count == 0 && !unreachable)
            {
                return false;
            }
            if (DateTime.UtcNow >= deadline)
            {
                _context.Log.Error(running.Count > 0
                    ? "Still running: " + string.Join(", ", running.Select(p => p.Path))
                    : "Still running: a Pelritor this program may not look at");
                return true;
            }
            Thread.Sleep(250);
        }
    }

    private void RemoveStartupEntry(string folder)
    {
        var current = _context.Registry.Get(Hive.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Run", "BellarenConverter")?.Text;
        // The folder plus a separator, so an entry pointing into a folder that only begins with
        // the same name is left alone.
        if (current is null || !current.Contains(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        _context.Registry.DeleteValue(Hive.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Run", "BellarenConverter");
        _context.Log.Info("Removed the startup entry");
    }

    // True when the record is gone, false when a lock keeps it.
    private bool DeleteRecord(string folder)
    {
        var record = InstallRecord.PathIn(folder);

        try
        {
            if (File.Exists(record))
            {
                // A read-only attribute would make File.Delete fail.
                File.SetAttributes(record, FileAttributes.Normal);
                File.Delete(record);
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _context.Log.Info($"Locked: {record} ({ex.Message})");
            return false;
        }
    }

    // Waits a moment and retries while files are still locked and lock waits are left; remove
    // reports whether a file could be taken off the list.
    private void WaitForLockedFiles(List<string> stuck, Func<string, bool> remove)
    {
        while (stuck.Count > 0 && _lockAttempts > 0)
        {
            // The counter is shared by every call in this run, so eight waits of 250 ms are at
            // most two seconds in all, however many files are locked.
            _lockAttempts--;
            Thread.Sleep(LockWait);
            // A path stays on the list only while remove returns false.
            stuck.RemoveAll(path => remove(path));
        }
    }

    // What is still locked after the wait is queued for deletion at the next restart.
    private void GiveUpOnLockedFiles(List<string> stuck, string trash, List<string> later)
    {
        WaitForLockedFiles(stuck, path => RemoveFile(path, trash, later));
        foreach (var path in stuck)
        {
            _context.Log.Warn("Still locked: " + path);
            _context.System.DeleteAtRestart(path);
        }
    }

    private void DeleteFile(string path, string trash, List<string> later, List<string> stuck)
    {
        if (!RemoveFile(path, trash, later))
        {
            _context.Log.Info("Locked: " + path);
            stuck.Add(path);
        }
    }

    private bool RemoveFile(string path, string trash, List<string> later)
    {
        if (!File.Exists(path))
        {
            return true;
        }

        string aside;
        try
        {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _context.Log.Info($"In use: {path} ({ex.Message})");
        }

        // A file in use is moved out of the way, to the trash or else beside itself under a new
        // name, and deleted at the next restart.
        aside = Path.Combine(trash, $"{Guid.NewGuid():N}-{Path.GetFileName(path)}");
        // True here means the trash could not take the file, so it is renamed beside itself
        // instead.
        var moved = !MoveToTrash(path, aside, trash);
        if (moved)
        {
            aside = path + "." + Guid.NewGuid().ToString("N")[..8] + ".old";
            try
            {
                File.Move(path, aside);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
        // A file that reached the trash counts as handled even when queueing it fails; only a file
        // renamed in place and not queued goes to _kept.
        if (_context.System.DeleteAtRestart(aside) || !moved)
        {
            later.Add(aside);
        }
        else
        {
            _kept.Add(aside);
        }
        return true;
    }

    // Only within the same drive as the trash.
    private static bool MoveToTrash(string path, string aside, string trash)
    {
        // File.Move between drives would copy the file, which fails for a locked one, so other
        // drives go straight to the rename beside the file.
        if (!string.Equals(Path.GetPathRoot(path), Path.GetPathRoot(trash), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        try
        {
            Directory.CreateDirectory(trash);
            File.Move(path, aside);
            // A move that returns while the source still exists counts as failed.
            return !File.Exists(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Queues the folder and its subfolders, deepest first, for deletion at the next restart,
    /// but only when every file left in it is already queued.
    /// </summary>
    private void DeleteFolderAtRestart(string folder, List<string> later)
    {
        if (!Directory.Exists(folder)
            || Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
                .Any(f => !later.Contains(f, StringComparer.OrdinalIgnoreCase)))
        {
            return;
        }
        foreach (var folderPath in Directory.EnumerateDirectories(folder, "*", SearchOption.AllDirectories)
            .OrderByDescending(d => d.Length).Append(folder))
        {
            _context.System.DeleteAtRestart(folderPath);
            later.Add(folderPath);
        }
    }

}
