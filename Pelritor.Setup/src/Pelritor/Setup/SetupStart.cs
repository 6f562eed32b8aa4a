/*
 * Decides from the executable's path and the uninstall flag whether the setup window installs,
 * uninstalls, reports a damaged file or reports an incomplete download. Of first tries to open the
 * embedded payload, and an invalid-data, IO or access error marks the file Damaged. When
 * uninstalling, any opened payload is disposed and the mode is Uninstall; otherwise a payload
 * means Install.
 */
using Pelritor.Setup.Payload;

namespace Pelritor.Setup;

/// <summary>What the window has to be: installing, uninstalling, or neither.</summary>
internal sealed record SetupStart(StartMode Mode, SetupPayload? Payload = null, string? Problem = null)
{
    public static SetupStart Of(string exe, bool uninstall)
    {
        SetupPayload? payload;
        try { payload = SetupPayload.Open(exe); }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        { return new SetupStart(StartMode.Damaged, null, e.Message); }

        if (uninstall) { payload?.Dispose(); return new SetupStart(StartMode.Uninstall); }
        if (payload is not null) return new SetupStart(StartMode.Install, payload);

        // With no payload, the names uninstall.exe and Pelritor.Setup.exe (in any case) mean
        // Uninstall, and any other name is reported as an unfinished download.
        var name = Path.GetFileName(exe);
        return name.Equals("uninstall.exe", StringComparison.OrdinalIgnoreCase) || name.Equals("Pelritor.Setup.exe", StringComparison.OrdinalIgnoreCase)
            ? new SetupStart(StartMode.Uninstall)
            : new SetupStart(StartMode.Incomplete, Problem: Describe(exe));
    }

    /// <summary>What a bare copy of the setup with nothing behind it has to say about itself.</summary>
    private static string Describe(string exe)
    {
        try
        {
            using var stream = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            return $"{Path.GetFileName(exe)} ({stream.Length} bytes) has no payload"
                + (SetupPayload.SignatureCutOff(stream) ? " and its signature is cut off" : "")
                + "; the download didn't finish";
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return $"{Path.GetFileName(exe)} has no payload ({e.Message})"; }
    }
}
