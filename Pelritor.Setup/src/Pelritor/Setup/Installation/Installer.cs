/*
 * Installs the program by checking the payload, closing running copies, unpacking into a staging
 * folder inside the target, swapping the staged files into place, and then writing the uninstall
 * entry, shortcuts, PATH entry and Explorer menu. Run drives the whole sequence in that order.
 * Registry and shortcut changes push undo actions onto a stack, and file changes go through a
 * FileSwap. On failure the FileSwap is rolled back if the commit point was passed, or only cleaned
 * up if it was not. LaunchArguments builds the command line used to start the installed program
 * afterwards.
 */
using System.Globalization;
using System.IO;
using Pelritor.Platform.Windows;
using Pelritor.Setup.Payload;
using Pelritor.Setup.Platform;

namespace Pelritor.Setup.Installation;

/// <summary>
/// Lays down the program files and the references to them: the uninstall entry in the registry and
/// the shortcuts. Rolls everything back when something fails.
/// </summary>
public sealed class Installer
{
    /// <summary>
    /// Registry path under the Windows uninstall list. Register snapshots and restores it on
    /// failure, and WriteUninstallEntry rewrites it from scratch.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{33CA73A2-34B6-4281-92C0-2C72FE741E11}_is1";
    /// <summary>
    /// Name prefix of the per-run staging folder created inside the install folder. Leftovers with
    /// this prefix are deleted at the start, and paths starting with it are never treated as
    /// orphans.
    /// </summary>
    private const string StagingPrefix = "~setup-";

    private readonly SetupContext context;
    private readonly SetupPayload payload;

    public Installer(SetupContext context, SetupPayload payload)
    {
        this.context = context;
        this.payload = payload;
    }

    /// <summary>How long the running Pelritor gets to close itself before it is ended.</summary>
    public static TimeSpan QuitTimeout { get; } = TimeSpan.FromSeconds(40);

    /// <summary>
    /// Shortcuts onto the shared context, so every step uses the same registry, system, paths and
    /// log.
    /// </summary>
    private ISetupRegistry Registry => context.Registry;
    private ISetupSystem System => context.System;
    private SetupPaths Paths => context.Paths;
    private SetupLog Log => context.Log;

    /// <summary>
    /// Returns a launch request on success. On failure it returns the exception and whether the
    /// commit point was reached; every exception except OutOfMemoryException is turned into a
    /// result instead of being rethrown.
    /// </summary>
    public InstallResult Run(InstallChoices choices, PreviousInstall? previous,
        IProgress<SetupProgress>? progress = null, CancellationToken cancellation = default)
    {
        // Normalized to a full path without a trailing separator so the comparison with the
        // previous folder matches; for example C:\Apps\X\ and C:\Apps\X both become C:\Apps\X.
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(choices.Folder));
        // Counts as an update only when the previous install is in this same folder, compared
        // case-insensitively. Installing elsewhere is treated as a fresh install for launch
        // arguments, shortcuts and the Explorer menu.
        var update = previous is not null && string.Equals(previous.Folder, folder, StringComparison.OrdinalIgnoreCase);
        Log.Info($"{(update ? "Update" : choices.Portable ? "Portable copy" : "Install")} of Pelritor {payload.Manifest.Version} " +
            $"into {folder} for {(choices.Scope == InstallScope.Machine ? "all users" : "this user")}; " +
            $"previous: {(previous == null ? "none" : previous.Version + " in " + previous.Folder + (previous.ByInno ? " (Inno Setup)" : ""))}; " +
            $"options: {choices.Tasks.ToInnoString()}; engines: {string.Join(',', choices.Engines)}; language: {choices.Language}");

        var warnings = new List<SetupWarning>();
        FileSwap? swap = null;
        // Undo actions for registry, shortcut and PATH changes, popped newest first if anything
        // fails.
        var undo = new Stack<(string What, Action Do)>();
        // Set once staged files start replacing live ones. From then on a failure rolls the swap
        // back instead of just discarding staging.
        var committed = false;
        // True only if this run made the folder, so a failed run removes it again when it is left
        // empty.
        var created = false;

        try
        {
            progress?.Report(new SetupProgress(SetupStep.Verifying, 0));
            // Space is checked before the checksum so a full drive fails early. Errors while
            // reading the free space are only logged.
            CheckSpace(folder);
            // Verification progress is mapped onto 0 to 0.08 of the overall bar.
            payload.Verify(Scaled(progress, SetupStep.Verifying, 0, 0.08), cancellation);
            Log.Info("Payload checksum OK");

            // Captured before anything changes so an update can keep the menu in the state it was
            // in.
            var hadMenu = !choices.Portable && System.ExplorerMenuSupported && System.IsExplorerMenuRegistered();
            var hadVelopack = !choices.Portable && VelopackInstall.Exists(Paths);

            progress?.Report(new SetupProgress(SetupStep.Closing, 0.08));
            // When the older install location exists, its running programs are included too,
            // because that install is removed next.
            ClosePelritor(folder, choices.ForceClose, velopack: hadVelopack);
            cancellation.ThrowIfCancellationRequested();

            if (hadVelopack)
            {
                progress?.Report(new SetupProgress(SetupStep.RemovingOld, 0.1));
                VelopackInstall.Remove(Paths, Registry, System, Log);
            }

            created = !Directory.Exists(folder);
            Directory.CreateDirectory(folder);
            // Clears staging folders left by interrupted earlier runs before a new one is made.
            RemoveLeftoverWorkFolders(folder);

            // Staging name takes the first 8 hex digits of a new GUID, giving a name such as
            // ~setup-1a2b3c4d.
            swap = new FileSwap(folder, Path.Combine(folder, StagingPrefix + Guid.NewGuid().ToString("N")[..8]), System, Log);
            progress?.Report(new SetupProgress(SetupStep.Copying, 0.12));
            // At least 1 so an empty manifest cannot divide by zero. Copy progress maps bytes onto
            // 0.12 to 0.80; for example, half the bytes gives 0.12 + 0.34 = 0.46.
            var total = Math.Max(1, payload.Manifest.TotalSize);
            payload.ExtractTo(swap.Staging, new SyncProgress<long>(bytes =>
                progress?.Report(new SetupProgress(SetupStep.Copying, 0.12 + 0.68 * bytes / total))), cancellation);
            Log.Info($"Unpacked and checked {payload.Manifest.Files.Count} files ({payload.Manifest.TotalSize / 1_000_000} MB)");

            // Relative paths that end up in the folder. This list is replaced into place and also
            // decides which old files count as orphans.
            var installed = payload.Manifest.Files.Select(f => f.Path).ToList();
            if (choices.Portable)
            {
                // Empty marker file written only for portable copies, which get no uninstaller and
                // no registry entry.
                File.WriteAllText(Path.Combine(swap.Staging, "pelritor.portable"), "");
                installed.Add("pelritor.portable");
            }
            if (!choices.Portable)
            {
                payload.CopyProgramTo(Path.Combine(swap.Staging, "uninstall.exe"));
                installed.Add("uninstall.exe");
                // uninstall.json is added before the record is built, so the record lists itself
                // along with the uninstaller.
                installed.Add("uninstall.json");
                File.WriteAllBytes(Path.Combine(swap.Staging, "uninstall.json"),
                    new InstallRecord(payload.Manifest.Version, choices.Scope, installed).ToJson());
            }

            // Checks the staged programs against DLLs in the system folder. Missing ones only add
            // a warning and never stop the install.
            var missing = RuntimeCheck.FindMissing(swap.Staging, Paths.SystemFolder);
            Log.Info("Microsoft Visual C++ runtime check: " + (missing.Count == 0 ? "nothing missing" : $"{missing.Count} missing"));
            if (missing.Count > 0)
            {
                Log.Warn("Missing Microsoft Visual C++ runtime: " + string.Join(", ", missing.Select(m => $"{m.Program} needs {m.Dll}")));
                warnings.Add(new RuntimeWarning(missing));
            }

            // Last point where cancellation is honored; after this the live folder is being
            // changed.
            cancellation.ThrowIfCancellationRequested();
            committed = true;
            progress?.Report(new SetupProgress(SetupStep.Copying, 0.82));
            // Each listed path is replaced from staging through the swap, whose Rollback is used
            // if a later step fails.
            foreach (var path in installed)
                swap.Replace(path);

            // Everything the setup of the previous version put there and that this version does not use.
            var orphans = (previous?.OwnedFiles() ?? Array.Empty<string>())
                .Concat(SetupNames.InnoUninstallerFiles)
                .Except(installed, StringComparer.OrdinalIgnoreCase)
                .Where(f => !f.StartsWith(StagingPrefix, StringComparison.OrdinalIgnoreCase))
                .Where(f => File.Exists(Path.Combine(folder, f)))
                .ToList();
            // Orphans are removed through the swap rather than being deleted directly.
            foreach (var path in orphans)
                swap.Remove(path);
            Log.Info($"Installed {installed.Count} files; {orphans.Count} files of the previous version are no longer needed");

            progress?.Report(new SetupProgress(SetupStep.Finishing, 0.88));
            // Portable copies skip the uninstall entry, shortcuts and PATH change.
            if (!choices.Portable)
                Register(folder, choices, update, undo);
            if (!choices.Portable && System.ExplorerMenuSupported)
            {
                progress?.Report(new SetupProgress(SetupStep.ExplorerMenu, 0.92));
                // A refusal by Windows becomes a warning, and the install still succeeds.
                var error = UpdateExplorerMenu(folder, choices, update, hadMenu);
                if (error is not null)
                    warnings.Add(new ExplorerMenuWarning(error));
            }

            progress?.Report(new SetupProgress(SetupStep.Finishing, 0.97));
            // Commit comes after all registry work, so a failure there still leaves the swap open
            // to roll back.
            swap.Commit();
            progress?.Report(new SetupProgress(SetupStep.Finishing, 1));
            Log.Info("Done");

            // Portable copies get no launch request. Update launches pass the old version along
            // for the what's new notice.
            return new InstallResult(
                choices.Portable ? null : new LaunchRequest(Path.Combine(folder, "Pelritor.exe"),
                    LaunchArguments(choices, update, false, previous?.Version)),
                warnings, null, false);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Log.Error($"Install failed: {exception}");
            if (committed)
                progress?.Report(new SetupProgress(SetupStep.RollingBack, 1));

            // Undo runs newest first. A failing step is logged and the remaining steps still run.
            while (undo.TryPop(out var step))
            {
                try { step.Do(); }
                catch (Exception undoException) when (undoException is not OutOfMemoryException)
                { Log.Error($"Undo {step.What} failed: {undoException.Message}"); }
            }

            if (swap != null)
            {
                // Before the commit point the live folder is untouched, so only staging needs
                // removing.
                if (committed) swap.Rollback();
                else swap.Cleanup();
            }
            if (created) DeleteIfEmpty(folder);

            // Warnings gathered before the failure are still returned.
            return new InstallResult(null, warnings, exception, committed);
        }
    }

    /// <summary>
    /// Removes the folder only when it has no entries. IO and access errors are swallowed so
    /// cleanup never hides the install error.
    /// </summary>
    private static void DeleteIfEmpty(string folder)
    {
        try
        {
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// What Pelritor needs to know when it is started by the installer: the engines, options and language
    /// picked after a first install; "what's new" after an update, in the background unless
    /// <paramref name="shown"/>.
    ///
    /// <paramref name="updatedFrom"/> is passed on only when it looks like a version.
    /// </summary>
    public static string LaunchArguments(InstallChoices choices, bool update, bool shown = false,
        string? updatedFrom = null) =>
        !update
            ? $"--install-engines={string.Join(',', choices.Engines)} " +
              $"--start-with-windows={OnOff(choices.Tasks.Startup)} --context-menu={OnOff(choices.Tasks.ContextMenu)}" +
              (choices.LanguagePicked ? " --language=" + choices.Language : "")
            : (shown ? "" : "--background ") + "--whats-new" + (IsVersion(updatedFrom) ? "=" + updatedFrom : "");

    private static string OnOff(bool value) => value ? "on" : "off";

    /// <summary>Only digits and dots go on the command line.</summary>
    private static bool IsVersion(string? text) =>
        !string.IsNullOrEmpty(text) && text.Length <= 32 && text.All(c => char.IsAsciiDigit(c) || c == '.');

    /// <summary>
    /// Needs the payload size, the payload offset and 64 MiB of slack. For example, 300,000,000
    /// bytes at offset 5,000,000 needs 372,108,864 bytes.
    /// </summary>
    private void CheckSpace(string folder)
    {
        try
        {
            var root = Path.GetPathRoot(folder);
            // UNC paths and paths without a root skip the check, since DriveInfo takes a local
            // drive root.
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal)) return;

            var drive = new DriveInfo(root);
            var needed = payload.Manifest.TotalSize + payload.Offset + 64L * 1024 * 1024;
            Log.Info($"Space on {root}: {drive.AvailableFreeSpace / 1_000_000} MB free, {needed / 1_000_000} MB needed");
            // SetupException is not among the caught types, so it reaches Run and fails the
            // install.
            if (drive.AvailableFreeSpace < needed)
                throw new SetupException("installer.error.space", "Not enough space on " + root,
                    root, FormatSize(needed), FormatSize(drive.AvailableFreeSpace));
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException)
        {
            Log.Warn("Could not read the free space: " + exception.Message);
        }
    }

    /// <summary>
    /// Below 1 GB the size is shown in whole megabytes with a floor of 1, so 400,000 bytes gives 1
    /// MB and 523,000,000 gives 523 MB. From 1 GB it is shown in gigabytes with one decimal, so
    /// 2,340,000,000 gives 2.3 GB.
    /// </summary>
    public static string FormatSize(long bytes) => bytes < 1_000_000_000
        ? string.Create(CultureInfo.InvariantCulture, $"{Math.Max(1, bytes / 1_000_000)} MB")
        : string.Create(CultureInfo.InvariantCulture, $"{bytes / 1e9:0.0} GB");

    private void ClosePelritor(string folder, bool force, bool velopack)
    {
        var exe = Path.Combine(folder, "Pelritor.exe");
        if (File.Exists(exe))
        {
            // Pelritor is asked to quit on its own first. What is still running after the timeout is
            // listed below and is ended only when force is set.
            var code = System.RunAndWait(exe, "--quit", QuitTimeout);
            Log.Info($"Pelritor --quit: exit code {code}");
        }

        // Whatever still runs from the install folder, plus the older install location when asked,
        // is gathered after the quit attempt.
        var running = System.ProgramsIn(folder).ToList();
        if (velopack) running.AddRange(System.ProgramsIn(VelopackInstall.Root(Paths)));
        if (running.Count == 0) return;

        // Without force, running programs are only logged and left running.
        if (!force)
        {
            Log.Warn("Still running, left alone (/NOCLOSEAPPLICATIONS): " + string.Join(", ", running.Select(p => p.Path)));
            return;
        }
        foreach (var program in running)
        {
            Log.Info($"Ending {program.Path} ({program.Id})");
            System.Kill(program.Id);
        }
    }

    private void RemoveLeftoverWorkFolders(string folder)
    {
        foreach (var leftover in Directory.EnumerateDirectories(folder, StagingPrefix + "*"))
        {
            Log.Info("Removing " + leftover + " (left by an interrupted Setup)");
            FileSwap.DeleteTree(leftover, System, Log, false);
        }
    }

    /// <summary>
    /// Each undo is pushed before its change is made, so a throw halfway through still restores
    /// what was touched.
    /// </summary>
    private void Register(string folder, InstallChoices choices, bool update, Stack<(string, Action)> undo)
    {
        var hive = PreviousInstall.HiveOf(choices.Scope);
        // Snapshot is null when the key is absent, so the undo then just deletes the key.
        var before = Snapshot(hive, UninstallKey);
        undo.Push(("uninstall entry", () => Restore(hive, UninstallKey, before)));
        WriteUninstallEntry(hive, folder, choices);

        var startMenu = Path.Combine(Paths.StartMenu(choices.Scope), "BellarenConverter.lnk");
        var desktop = Path.Combine(Paths.Desktop(choices.Scope), "BellarenConverter.lnk");
        var program = Path.Combine(folder, "Pelritor.exe");

        if (!choices.NoIcons)
        {
            // Undo is pushed only for a shortcut that did not exist before, so rollback never
            // deletes one an earlier install created.
            if (!File.Exists(startMenu)) undo.Push(("Start menu shortcut", () => File.Delete(startMenu)));
            System.CreateShortcut(startMenu, program, folder, "BellarenConverter");
        }
        // When the desktop icon is not wanted, an update deletes any existing desktop shortcut
        // instead.
        if (choices.Tasks.DesktopIcon && !choices.NoIcons)
        {
            if (!File.Exists(desktop)) undo.Push(("desktop shortcut", () => File.Delete(desktop)));
            System.CreateShortcut(desktop, program, folder, "BellarenConverter");
        }
        else if (update && File.Exists(desktop)) File.Delete(desktop);

        var cli = Path.Combine(folder, "cli");
        // Undo and the broadcast happen only when Set returns true. The undo applies the opposite
        // of the chosen Cli setting and broadcasts again.
        if (PathVariable.Set(Registry, choices.Scope, cli, choices.Tasks.Cli))
        {
            undo.Push(("PATH", () => { PathVariable.Set(Registry, choices.Scope, cli, !choices.Tasks.Cli); System.BroadcastEnvironmentChange(); }));
            System.BroadcastEnvironmentChange();
            Log.Info($"{(choices.Tasks.Cli ? "Added" : "Removed")} {cli} {(choices.Tasks.Cli ? "to" : "from")} PATH");
        }
    }

    /// <summary>
    /// The uninstall entry, written under the key the old Inno Setup used.
    /// </summary>
    private void WriteUninstallEntry(Hive hive, string folder, InstallChoices choices)
    {
        const string key = UninstallKey;
        var version = payload.Manifest.Version;
        var uninstaller = Path.Combine(folder, "uninstall.exe");
        var site = SetupInfo.RepositoryUrl.TrimEnd('/');

        // The key is deleted first so values from an earlier entry do not linger.
        Registry.DeleteKey(hive, key);
        Registry.SetString(hive, key, "DisplayName", "BellarenConverter", false);
        Registry.SetString(hive, key, "DisplayVersion", version, false);
        Registry.SetString(hive, key, "Publisher", "EVNERIA Bilişim", false);
        Registry.SetString(hive, key, "DisplayIcon", Path.Combine(folder, "Pelritor.exe"), false);
        Registry.SetString(hive, key, "InstallLocation", folder + Path.DirectorySeparatorChar, false);
        Registry.SetString(hive, key, "UninstallString", SetupOptions.Quote(uninstaller), false);
        Registry.SetString(hive, key, "QuietUninstallString", SetupOptions.Quote(uninstaller) +
            " /VERYSILENT /SUPPRESSMSGBOXES /NORESTART", false);
        Registry.SetString(hive, key, "URLInfoAbout", site, false);
        Registry.SetString(hive, key, "HelpLink", site + "/issues", false);
        Registry.SetString(hive, key, "URLUpdateInfo", site + "/releases", false);
        Registry.SetString(hive, key, "InstallDate", DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture), false);
        Registry.SetNumber(hive, key, "NoModify", 1);
        Registry.SetNumber(hive, key, "NoRepair", 1);
        // Size in KiB of the payload plus offset, capped at int.MaxValue; for example, 104,857,600
        // bytes gives 102,400.
        Registry.SetNumber(hive, key, "EstimatedSize", (int)Math.Min(int.MaxValue, (payload.Manifest.TotalSize + payload.Offset) / 1024));
        // Text after the first - or + is cut before parsing, so 2.5.1-beta gives major 2 and minor
        // 5. An unparsable version skips both values.
        if (Version.TryParse(version.Split('-', '+')[0], out var parsed))
        {
            Registry.SetNumber(hive, key, "VersionMajor", parsed.Major);
            Registry.SetNumber(hive, key, "VersionMinor", parsed.Minor);
        }
        Registry.SetString(hive, key, "Pelritor Setup: Tasks", choices.Tasks.ToInnoString(), false);
        Registry.SetString(hive, key, "Pelritor Setup: Language", choices.Language, false);
        Registry.SetString(hive, key, "Pelritor Setup: Scope", choices.Scope == InstallScope.Machine ? "machine" : "user", false);
        Log.Info($"Uninstall entry written ({(hive == Hive.LocalMachine ? "HKLM" : "HKCU")}\\{key})");
    }

    /// <summary>
    /// Copies every value of the key into a case-insensitive map and drops names whose value reads
    /// as null. Returns null when the key does not exist.
    /// </summary>
    private Dictionary<string, RegistryEntry>? Snapshot(Hive hive, string key) =>
        !Registry.KeyExists(hive, key) ? null
            : Registry.ValueNames(hive, key).Select(name => (name, value: Registry.Get(hive, key, name)))
                .Where(v => v.value is not null)
                .ToDictionary(v => v.name, v => v.value!, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Deletes the key and rewrites the snapshot, storing int values as numbers and everything else
    /// as strings with their expandable flag. A null snapshot leaves the key deleted.
    /// </summary>
    private void Restore(Hive hive, string key, Dictionary<string, RegistryEntry>? values)
    {
        Registry.DeleteKey(hive, key);
        foreach (var (name, entry) in values ?? new Dictionary<string, RegistryEntry>())
            if (entry.Value is int number) Registry.SetNumber(hive, key, name, number);
            else Registry.SetString(hive, key, name, (string)entry.Value!, entry.Expandable);
    }

    /// <summary>
    /// Registers or unregisters the Windows 11 Explorer menu package as chosen; returns why Windows
    /// refused, or null.
    /// </summary>
    private string? UpdateExplorerMenu(string folder, InstallChoices choices, bool update, bool wasRegistered)
    {
        // A build without the menu files returns null, so no warning reaches the user.
        if (!ExplorerMenuRegistration.HasFiles(folder))
        {
            Log.Warn("The Explorer menu files are not in this build");
            return null;
        }

        string? error = null;
        // An update leaves the menu alone when it was registered and the system reports it current
        // for this folder. Otherwise an update re-registers only what was registered before. A
        // fresh install registers when both menu tasks are ticked, and otherwise unregisters any
        // existing package.
        if (update && wasRegistered && System.IsExplorerMenuCurrent(folder))
            Log.Info("The Windows 11 Explorer menu package is registered already; Explorer loads the new menu by itself");
        else if (update ? wasRegistered : choices.Tasks.ContextMenu && choices.Tasks.ModernMenu)
        {
            Log.Info("Registering the Windows 11 Explorer menu package");
            error = System.RegisterExplorerMenu(folder, !update);
        }
        else if (!update && System.IsExplorerMenuRegistered()) System.UnregisterExplorerMenu();

        if (error is not null) Log.Warn("Windows did not register the Explorer menu: " + error);
        return error;
    }

    /// <summary>
    /// Maps a 0 to 1 fraction onto the from to range, so 0.5 with 0 to 0.08 reports 0.04. Returns
    /// null when no progress sink is given.
    /// </summary>
    private static IProgress<double>? Scaled(IProgress<SetupProgress>? progress, SetupStep step, double from, double to) =>
        progress is null ? null : new SyncProgress<double>(f => progress.Report(new SetupProgress(step, from + (to - from) * f)));
}

/// <summary>An IProgress that reports on the calling thread.</summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Calls the delegate directly, unlike Progress&lt;T&gt;, which posts to the captured
    /// synchronization context.
    /// </summary>
    public void Report(T value) => report(value);
}
