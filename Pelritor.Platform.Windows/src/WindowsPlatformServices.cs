/*
 * The program's integration with Windows, all of it in the current user's registry hive: a
 * context-menu command for every file type under ProductIdentity.WindowsContextMenuKey, a value
 * in the Run key, and Explorer opened with the file selected.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Pelritor.Core;
using Pelritor.Core.Platform;

namespace Pelritor.Platform.Windows;

/// <summary>The platform services of Windows.</summary>
public sealed class WindowsPlatformServices : IPlatformServices
{
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>The command line a registry entry starts the program with.</summary>
    internal static string Command(string executablePath, string arguments) => $"\"{executablePath}\" {arguments}";

    internal static string ContextMenuCommand(string executablePath) => Command(executablePath, "--convert \"%1\"");

    internal static string StartupCommand(string executablePath) => Command(executablePath, "--background");

    /// <inheritdoc />
    public void SetContextMenu(bool enabled, string executablePath, string title)
    {
        if (!enabled)
        {
            Registry.CurrentUser.DeleteSubKeyTree(ProductIdentity.WindowsContextMenuKey, throwOnMissingSubKey: false);
            return;
        }

        using var key = Registry.CurrentUser.CreateSubKey(ProductIdentity.WindowsContextMenuKey);
        key.SetValue("", string.IsNullOrWhiteSpace(title) ? ProductIdentity.DefaultContextMenuTitle : title);
        key.SetValue("Icon", executablePath);
        // Explorer starts one process with every selected file rather than one per file.
        key.SetValue("MultiSelectModel", "Player");
        using var command = key.CreateSubKey("command");
        command.SetValue("", ContextMenuCommand(executablePath));
    }

    /// <inheritdoc />
    public void SetStartWithSystem(bool enabled, string executablePath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (!enabled)
        {
            key.DeleteValue(ProductIdentity.WindowsStartupEntryName, throwOnMissingValue: false);
            return;
        }

        var command = StartupCommand(executablePath);
        key.SetValue(ProductIdentity.WindowsStartupEntryName, command);
        // Security software or a policy may take the value away again as it is written.
        if (key.GetValue(ProductIdentity.WindowsStartupEntryName) as string != command)
        {
            throw new StartupEntryNotKeptException($"Windows did not keep the startup entry {ProductIdentity.WindowsStartupEntryName}.");
        }
    }

    /// <inheritdoc />
    public void RevealInFileManager(string path)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
        {
            Arguments = Directory.Exists(path) ? $"\"{path}\"" : $"/select,\"{path}\"",
            UseShellExecute = false,
        };
        using var _ = Process.Start(start);
    }
}
