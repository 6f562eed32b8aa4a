using Pelritor.Setup.Platform;

namespace Pelritor.Setup.Installation;

/// <summary>The Pelritor build already on disk, found through its own uninstall entry.</summary>
/// <param name="ByInno">Whether the Inno Setup installer put that build there</param>
/// <param name="RecordedTasks">The choices that install recorded; null when it recorded none</param>
public sealed record PreviousInstall(
    string Folder,
    string? Version,
    InstallScope Scope,
    bool ByInno,
    SetupTasks? RecordedTasks,
    string? Language,
    InstallRecord? Record)
{
    /// <summary>Where that install's uninstall entry lives, at the scope it was installed for.</summary>
    public static Hive HiveOf(InstallScope scope) => scope == InstallScope.Machine ? Hive.LocalMachine : Hive.CurrentUser;

    public static PreviousInstall? Find(ISetupRegistry registry, InstallScope scope)
    {
        // The Inno Setup entry for this app is its AppId plus "_is1"; a missing key means nothing
        // was installed at this scope.
        const string key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{33CA73A2-34B6-4281-92C0-2C72FE741E11}_is1";
        var hive = HiveOf(scope);
        if (!registry.KeyExists(hive, key)) return null;
        var folder = registry.Get(hive, key, "InstallLocation")?.Text;
        // Older entries may lack InstallLocation, so the Inno app path is tried next; a blank
        // value in both means no usable install.
        if (string.IsNullOrWhiteSpace(folder)) folder = registry.Get(hive, key, "Inno Setup: App Path")?.Text;
        if (string.IsNullOrWhiteSpace(folder)) return null;

        // Registry values can carry quotes, spaces, environment variables or a trailing slash, and
        // all of these are stripped so later joins and comparisons use one form.
        folder = Path.TrimEndingDirectorySeparator(Environment.ExpandEnvironmentVariables(folder.Trim().Trim('"')));
        // An entry whose folder no longer holds Pelritor.exe is treated as no install at all.
        if (!File.Exists(Path.Combine(folder, "Pelritor.exe"))) return null;

        // Either the Inno version value or its uninstaller file beside the app is enough to count
        // the install as Inno's.
        var byInno = registry.Get(hive, key, "Inno Setup: Setup Version") is not null
                     || File.Exists(Path.Combine(folder, SetupNames.InnoUninstallerFiles[0]));
        // This setup's own value wins over Inno's; both are read in Inno's task-string form.
        var recorded = registry.Get(hive, key, "Pelritor Setup: Tasks")?.Text
                        ?? registry.Get(hive, key, "Inno Setup: Selected Tasks")?.Text;
        var language = registry.Get(hive, key, "Pelritor Setup: Language")?.Text
                        ?? registry.Get(hive, key, "Inno Setup: Language")?.Text;
        return new PreviousInstall(
            folder,
            registry.Get(hive, key, "DisplayVersion")?.Text,
            scope,
            byInno,
            string.IsNullOrWhiteSpace(recorded) ? null : SetupTasks.FromInnoString(recorded),
            language,
            InstallRecord.Read(folder));
    }

    /// <summary>Everything that install put there: its own list of files, or, for an Inno install without
    /// the list, the files in its folder other than the setup's own temporary ones.</summary>
    public IReadOnlyList<string> OwnedFiles()
    {
        // A recorded file list is used as is, even when it is empty.
        if (Record is not null) return Record.Files;
        // Without a list, only an Inno install owns its whole folder; for anything else nothing is
        // claimed.
        if (!ByInno) return Array.Empty<string>();
        // Paths come back relative to the folder, and the setup's own "~setup-" temporary files
        // are left out.
        return Directory.EnumerateFiles(Folder, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(Folder, f))
            .Where(f => !f.StartsWith("~setup-", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>What that install set up beside its own folder, as it stands now.</summary>
    public SetupTasks CurrentTasks(ISetupRegistry registry, ISetupSystem system, SetupPaths paths) => new(
        ContextMenu: RecordedTasks?.ContextMenu ?? true,
        ModernMenu: system.ExplorerMenuSupported && system.IsExplorerMenuRegistered(),
        Startup: RecordedTasks?.Startup ?? true,
        Cli: PathVariable.IsOnPath(registry, Scope, Path.Combine(Folder, "cli")),
        DesktopIcon: File.Exists(Path.Combine(paths.Desktop(Scope), "BellarenConverter.lnk")));
}

/// <summary>The 1.1 build installed through Velopack.</summary>
public static class VelopackInstall
{
    /// <summary>
    /// Velopack installs per user under local app data, so this root and its uninstall entry are
    /// only ever under the current user.
    /// </summary>
    public static string Root(SetupPaths paths) => Path.Combine(paths.LocalAppData, "BellarenConverter-velopack-yok");

    public static bool Exists(SetupPaths paths) =>
        File.Exists(Path.Combine(Root(paths), "Update.exe")) && Directory.Exists(Path.Combine(Root(paths), "current"));

    /// <summary>Everything the Velopack build put there, nothing else: never its settings or engines.</summary>
    public static void Remove(SetupPaths paths, ISetupRegistry registry, ISetupSystem system, SetupLog log)
    {
        var root = Root(paths);
        log.Info($"Removing Pelritor 1.1 (Velopack) from {root}; settings and engines stay");
        // The Explorer menu is unregistered before any file goes, so the shell is not left
        // pointing at removed files.
        system.UnregisterExplorerMenu();
        foreach (var file in new[] { "Update.exe", "Pelritor.exe" }) DeleteFile(Path.Combine(root, file), log);
        // Program folders: what is still in use goes at the next restart.
        FileSwap.DeleteTree(Path.Combine(root, "current"), system, log);
        FileSwap.DeleteTree(Path.Combine(root, "packages"), system, log);
        DeleteFile(Path.Combine(paths.UserStartMenu, "BellarenConverter.lnk"), log);
        DeleteFile(Path.Combine(paths.UserDesktop, "BellarenConverter.lnk"), log);
        // The uninstall entry is removed last, so it still points at the build if an earlier step
        // throws.
        registry.DeleteKey(Hive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BellarenConverter-velopack-yok");
    }

    private static void DeleteFile(string path, SetupLog log)
    {
        if (!Path.Exists(path)) return;
        // A null real folder means the path goes through a junction or link, and then nothing is
        // deleted.
        var folder = LinkSafeDelete.RealFolder(Path.GetDirectoryName(path)!);
        if (folder is null) { log.Warn($"Not deleting {path}: its folder is reached through a junction or link"); return; }
        switch (LinkSafeDelete.Entry(path, folder))
        {
            case LinkSafeDelete.Outcome.Failed: log.Info($"In use, left in place: {path}"); break;
            case LinkSafeDelete.Outcome.Outside: log.Warn($"Not deleting {path}: it is no longer inside {folder}"); break;
        }
    }
}
