using System.Diagnostics;
using System.Runtime.Versioning;

namespace Pelritor.Setup.Platform;

/// <summary>
/// The real system in Pelritor's sandbox, where changing the machine is refused: menu entries,
/// registration, restarts and freeing a running file, and where every process Setup starts
/// works on Pelritor's own data as the signed-in account would.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SandboxSetupSystem(SetupLog log, string dataFolder) : WindowsSetupSystem(log, seeOtherAccounts: false)
{
    /// <summary>
    /// Every machine-wide change is turned off, so callers see no menu and skip it.
    /// </summary>
    public override bool ExplorerMenuSupported => false;

    public override bool IsExplorerMenuRegistered() => false;

    public override bool IsExplorerMenuCurrent(string installFolder) => false;

    /// <summary>
    /// Never null, so a sandbox run always reports the menu as not registered.
    /// </summary>
    public override string RegisterExplorerMenu(string installFolder, bool removeFirst) => "Not in a sandbox.";

    public override void UnregisterExplorerMenu()
    {
    }

    /// <summary>
    /// The Shell Link object exists only on Windows; elsewhere the sandbox keeps a plain file
    /// naming the target where the shortcut goes.
    /// </summary>
    public override void CreateShortcut(string path, string target, string workingFolder, string description)
    {
        if (OperatingSystem.IsWindows())
        {
            base.CreateShortcut(path, target, workingFolder, description);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path, [target, workingFolder, description]);
    }

    public override void BroadcastEnvironmentChange()
    {
    }

    public override bool DeleteAtRestart(string path)
    {
        Log.Info("Sandbox: would delete " + path + " at the next restart");
        return true;
    }

    /// <summary>
    /// No elevation is used here, so a direct run already runs as the user.
    /// </summary>
    public override int RunAsSignedInUser(string executable, string arguments, TimeSpan timeout) =>
        RunAndWait(executable, arguments, timeout);

    public override bool RunsOutOfSight(string programName) => false;

    protected override ProcessStartInfo CreateStartInfo(string executable, string arguments)
    {
        var info = base.CreateStartInfo(executable, arguments);
        // Every process started through RunAndWait uses the sandbox's data folder instead of the
        // user's.
        info.Environment["PELRITOR_DATA_DIR"] = dataFolder;
        return info;
    }
}
