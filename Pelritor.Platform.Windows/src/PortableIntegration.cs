/*
 * Finds and removes the registry entries a portable copy of the program wrote for itself: the
 * context-menu command and the Run value, each owned only when it starts exactly that executable.
 */
using Microsoft.Win32;
using Pelritor.Core;

namespace Pelritor.Platform.Windows;

/// <summary>The integration a portable copy of the program left in the user's registry.</summary>
public static class PortableIntegration
{
    public static bool HasOwnedEntries(string executable) => OwnsContextMenu(executable) || OwnsStartup(executable);

    public static Task RemoveOwnedEntriesAsync(string executable) => Task.Run(() =>
    {
        if (OwnsContextMenu(executable))
        {
            Registry.CurrentUser.DeleteSubKeyTree(ProductIdentity.WindowsContextMenuKey, throwOnMissingSubKey: false);
        }

        if (OwnsStartup(executable))
        {
            using var run = Registry.CurrentUser.OpenSubKey(WindowsPlatformServices.RunKey, writable: true);
            run?.DeleteValue(ProductIdentity.WindowsStartupEntryName, throwOnMissingValue: false);
        }
    });

    private static bool OwnsContextMenu(string executable)
    {
        using var command = Registry.CurrentUser.OpenSubKey(ProductIdentity.WindowsContextMenuKey + @"\command");
        return string.Equals(command?.GetValue("") as string, WindowsPlatformServices.ContextMenuCommand(executable),
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool OwnsStartup(string executable)
    {
        using var run = Registry.CurrentUser.OpenSubKey(WindowsPlatformServices.RunKey);
        return string.Equals(run?.GetValue(ProductIdentity.WindowsStartupEntryName) as string,
            WindowsPlatformServices.StartupCommand(executable), StringComparison.OrdinalIgnoreCase);
    }
}
