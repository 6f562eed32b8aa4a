/*
 * Services AppHost registers whose work comes with their screens: the conversion screens (toasts,
 * the donut, preset availability), engine downloads, the spreadsheet print studio, watch folders,
 * global triggers and updates. Here they exist so the program composes and starts; each does no
 * work of its own yet.
 */
using Pelritor.Core.Web;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.Services
{
    public sealed class ConversionService
    {
        /// <summary>Saves the files of a browser drop; a file that fails is reported and skipped.</summary>
        public Task<IReadOnlyList<string>> SaveBrowserFilesAsync(WebDrop web, Action<string, Exception> failed)
            => Task.FromResult<IReadOnlyList<string>>([]);
    }

    public sealed class PresetAvailability;

    public sealed class SpreadsheetPrintService;

    public sealed class WatchFolderService;

    public sealed class UpdateService
    {
        /// <summary>The running version, as three parts.</summary>
        public static string CurrentVersion => typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    public sealed class EngineDownloadService(ILogger<EngineDownloadService> log)
    {
        /// <summary>Downloads and installs an engine package; false when it could not be installed.</summary>
        public Task<bool> InstallAsync(string id)
        {
            log.LogWarning("No engine package named {Id} is known", id);
            return Task.FromResult(false);
        }
    }
}

namespace Pelritor.App.Services.Triggers
{
    public sealed class TriggerService
    {
        /// <summary>Whether the hook waits for the system's accessibility permission; no hook runs yet.</summary>
        public bool NeedsAccessibilityPermission => false;
    }
}

namespace Pelritor.App.ViewModels
{
    public sealed class RadialViewModel;
}

namespace Pelritor.App.Services.Connect
{
    /// <summary>Phone connect: the session, its web server and clients come with the connect window.</summary>
    public sealed class PelritorConnectService;

    /// <summary>The folder shared with a phone.</summary>
    public sealed class SharedFolderManager;
}
