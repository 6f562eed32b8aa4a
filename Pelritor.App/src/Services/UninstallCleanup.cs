/*
 * Removes the app's system integration and the downloaded engine folder, returning whether every
 * step worked. Each step runs through Clean, which catches any exception except
 * OutOfMemoryException, prints its message to standard error and clears the shared succeeded flag,
 * so later steps still run. The engine folder is deleted only if no earlier step failed.
 */
using System;
using System.IO;
using Pelritor.Core.Platform;
using Pelritor.Core.Settings;
using Pelritor.Engines.Infrastructure;
using Pelritor.Platform.Linux;
using Pelritor.Platform.Windows;

namespace Pelritor.App.Services;

internal static class UninstallCleanup
{
    public static bool Run()
    {
        var platform = OperatingSystem.IsWindows() ? (IPlatformServices)new WindowsPlatformServices() :
            OperatingSystem.IsMacOS() ? new Pelritor.Platform.MacOS.MacOSPlatformServices() :
            OperatingSystem.IsLinux() ? new LinuxPlatformServices() : new NullPlatformServices();
        var succeeded = true;
        // All platform integration removal below is skipped when the user data directory is
        // overridden.
        var supportsPortableMarkers = UserDataStore.OverrideDirectory is null;
        if (PortableMode.IsEnabled)
        {
            var executable = Environment.ProcessPath;
            // The async removal is blocked on, so its exceptions reach Clean.
            if (executable is not null) Clean(() => PortableIntegrationCleanup.RemoveOwnedEntriesAsync(executable).GetAwaiter().GetResult());
        }
        if (supportsPortableMarkers)
        {
            Clean(() => platform.SetContextMenu(false, "", ""));
            Clean(() => platform.SetStartWithSystem(false, ""));
        }
        if (supportsPortableMarkers && OperatingSystem.IsLinux() && platform is LinuxPlatformServices linux)
            Clean(() => linux.SetThunarShortcut(null));
        if (supportsPortableMarkers && OperatingSystem.IsWindows() && ExplorerMenuRegistration.IsSupportedOs)
            Clean(() =>
            {
                var removal = ExplorerMenuRegistration.RemoveAsync(false);
                // A timeout or an unsuccessful result both become exceptions so Clean records the
                // step as failed.
                if (!removal.Wait(TimeSpan.FromSeconds(40)))
                    throw new TimeoutException("Timed out removing the Explorer menu.");
                if (!removal.Result.Succeeded)
                    throw new IOException(removal.Result.Error ?? "Could not remove the Explorer menu.");
            });
        if (succeeded) Clean(() => EngineInstaller.DeleteFolder(EngineEnvironment.DownloadRoot));
        return succeeded;

        void Clean(Action action)
        {
            try { action(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { succeeded = false; Console.Error.WriteLine(ex.Message); }
        }
    }
}
