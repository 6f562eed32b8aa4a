/*
 * Routes detection and removal of a portable launch's system entries to the integration for the
 * running OS. Any other OS reports none and removes nothing. Only the Windows removal runs
 * asynchronously.
 */
using Pelritor.Platform.Linux;
using Pelritor.Platform.MacOS;
using Pelritor.Platform.Windows;

namespace Pelritor.App.Services;

/// <summary>
/// Detects and removes the system integration a portable launch created.
/// </summary>
internal static class PortableIntegrationCleanup
{
    internal static bool HasOwnedEntries(string executable)
    {
        if (OperatingSystem.IsWindows())
        {
            return PortableIntegration.HasOwnedEntries(executable);
        }

        if (OperatingSystem.IsLinux())
        {
            return LinuxPortableIntegration.Current.HasOwnedEntries(executable);
        }

        // Reached only off Windows and Linux, so every OS other than macOS reports no owned
        // entries.
        return OperatingSystem.IsMacOS()
            && MacOSPortableIntegration.Current.HasOwnedEntries(executable);
    }

    internal static Task RemoveOwnedEntriesAsync(string executable)
    {
        if (OperatingSystem.IsWindows())
        {
            return PortableIntegration.RemoveOwnedEntriesAsync(executable);
        }

        // Linux and macOS removal finishes synchronously before the completed task is returned.
        if (OperatingSystem.IsLinux())
        {
            LinuxPortableIntegration.Current.RemoveOwnedEntries(executable);
        }

        if (OperatingSystem.IsMacOS())
        {
            MacOSPortableIntegration.Current.RemoveOwnedEntries(executable);
        }

        return Task.CompletedTask;
    }
}
