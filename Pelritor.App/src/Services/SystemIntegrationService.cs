/*
 * Starting with the system and the file manager's context-menu entry, through the platform's
 * services. A portable copy registers neither: it would leave entries behind that point at a
 * folder that can move.
 */
using Pelritor.Core.Localization;
using Pelritor.Core.Platform;
using Pelritor.Core.Settings;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.Services;

public sealed class SystemIntegrationService
{
    private readonly IPlatformServices _platform;
    private readonly UserDataStore _store;
    private readonly ILocalizer _loc;
    private readonly ILogger<SystemIntegrationService> _log;

    public SystemIntegrationService(IPlatformServices platform, UserDataStore store, ILocalizer loc,
        ILogger<SystemIntegrationService> log)
    {
        _platform = platform;
        _store = store;
        _loc = loc;
        _log = log;
    }

    /// <summary>Whether the integration can be changed at all (not in a portable copy).</summary>
    public bool IsAvailable => !PortableMode.IsEnabled;

    private static string Executable => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Pelritor");

    /// <summary>Adds or removes the entry that starts Pelritor at sign-in; false when it failed.</summary>
    public bool SetStartWithSystem(bool enabled)
    {
        if (!IsAvailable) enabled = false;
        try
        {
            _platform.SetStartWithSystem(enabled, Executable);
            _store.Settings.StartWithSystem = enabled;
            _store.SaveSettings();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _log.LogWarning(ex, "Could not {Action} the start with the system", enabled ? "add" : "remove");
            return false;
        }
    }

    /// <summary>Adds or removes the file manager's context-menu entry; false when it failed.</summary>
    public bool SetContextMenu(bool enabled)
    {
        if (!IsAvailable) enabled = false;
        try
        {
            _platform.SetContextMenu(enabled, Executable, _loc["app.context_menu"]);
            _store.Settings.ContextMenuEnabled = enabled;
            _store.SaveSettings();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _log.LogWarning(ex, "Could not {Action} the context menu entry", enabled ? "add" : "remove");
            return false;
        }
    }
}
