using Pelritor.Setup.Platform;

namespace Pelritor.Setup.Installation;

/// <summary>
/// The folder of the pelritor command on PATH: the user's PATH for a per-user install, the
/// machine's for one for all users.
/// </summary>
public static class PathVariable
{
    private const string UserKey = "Environment";
    private const string MachineKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";

    private static (Hive Hive, string Key) Where(InstallScope scope) =>
        scope == InstallScope.Machine ? (Hive.LocalMachine, MachineKey) : (Hive.CurrentUser, UserKey);

    private static List<string> Entries(ISetupRegistry registry, InstallScope scope)
    {
        var (hive, key) = Where(scope);
        return (registry.Get(hive, key, "Path")?.Text ?? "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    private static bool Same(string entry, string folder) =>
        Path.TrimEndingDirectorySeparator(entry.Trim().Trim('"')).Equals(Path.TrimEndingDirectorySeparator(folder), StringComparison.OrdinalIgnoreCase);

    public static bool IsOnPath(ISetupRegistry registry, InstallScope scope, string folder) =>
        Entries(registry, scope).Any(e => Same(e, folder));

    /// <summary>Adds or removes the folder; true when PATH changed.</summary>
    public static bool Set(ISetupRegistry registry, InstallScope scope, string folder, bool add)
    {
        var entries = Entries(registry, scope);
        if (entries.Any(e => Same(e, folder)) == add)
            return false;
        if (add)
            entries.Add(folder);
        else
            entries.RemoveAll(e => Same(e, folder));
        var (hive, key) = Where(scope);
        // PATH is expandable, so the entries written with %VARIABLES% keep working. A PATH that
        // held only this folder goes with it.
        if (entries.Count == 0)
            registry.DeleteValue(hive, key, "Path");
        else
            registry.SetString(hive, key, "Path", string.Join(';', entries), expandable: true);
        return true;
    }
}
