/*
 * Wraps Installer and Uninstaller for the setup window and turns any failure other than
 * OutOfMemoryException into a logged error and a result that carries the exception instead of
 * throwing. Uninstall passes the folder, record, trash path and ReleaseFirstPhase callback given
 * at construction to Uninstaller.Run. It reports the count Run returns together with the
 * uninstaller's CleanupFailed and FilesLeftIn.
 */
using System.Runtime.Versioning;
using Pelritor.Setup.Installation;
using Pelritor.Setup.Payload;
using Pelritor.Setup.ViewModels;

namespace Pelritor.Setup;

/// <summary>What the window runs <c>Installer.Run</c> and <c>Uninstaller.Run</c> with.</summary>
[SupportedOSPlatform("windows")]
internal sealed class SetupRunner(SetupContext context, SetupPayload payload, PreviousInstall? previous,
    string? folder = null, InstallRecord? record = null, string? trash = null) : ISetupRunner
{
    public Action? ReleaseFirstPhase { get; init; }

    public InstallResult Install(InstallChoices choices, IProgress<SetupProgress>? progress)
    {
        try
        {
            // A null payload throws inside the try, so it also comes back as a failed
            // InstallResult rather than an exception.
            return new Installer(context, payload ?? throw new InvalidOperationException("No payload.")).Run(choices, previous, progress);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            context.Log.Error($"Install failed: {e}"); return new InstallResult(null, [], e);
        }
    }

    public UninstallResult Uninstall(bool deleteSettings, IProgress<SetupProgress>? progress)
    {
        try
        {
            var uninstaller = new Uninstaller(context);
            var retried = uninstaller.Run(folder, record, deleteSettings, trash, progress, ReleaseFirstPhase);
            return new UninstallResult(null, retried.Count, uninstaller.CleanupFailed, uninstaller.FilesLeftIn);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            context.Log.Error($"Uninstall failed: {e}"); return new UninstallResult(e, 0, false, null);
        }
    }
}
