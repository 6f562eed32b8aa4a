/*
 * Hooks visibility changes on every window and looks at each one whose transparency hint includes
 * Transparent twice: once right after it appears, and again 600 ms later. Each check resets the
 * accent and reads the backdrop state. The first time a window class is seen, that state is
 * logged. Any foreign material is cleared, with a warning only the first time per class. Both
 * checks are reached only through the dispatcher, which is also the only way the shared static
 * sets are touched.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using Pelritor.Platform.Windows;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;

namespace Pelritor.App.Services;

/// <summary>
/// Keeps a transparent window from being replaced by a backdrop.
/// </summary>
/// <remarks>
/// A program that restyles windows can put a backdrop material behind some of ours. When one is
/// found on a window that asked for transparency, it is logged so the next one is recognisable,
/// and it is set back to none.
/// </remarks>
internal static class TransparentWindows
{
    /// <summary>
    /// Long enough to be past whatever asks for the material, which does so while the window
    /// opens, short enough that the window does not sit on a backdrop for the length of a
    /// gesture.
    /// </summary>
    private static readonly TimeSpan LookAgainAfter = TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// These are keyed by window class name and live for the whole process, so each message appears
    /// at most once per class, not once per window instance.
    /// </summary>
    private static readonly HashSet<string> Described = new(StringComparer.Ordinal);
    private static readonly HashSet<string> Warned = new(StringComparer.Ordinal);

    /// <summary>
    /// Watches windows asking for transparency and clears whatever else ends up on them.
    /// </summary>
    /// <remarks>
    /// Checked when the window comes up and again after it has had a moment to be given a
    /// backdrop by something else.
    /// </remarks>
    [SupportedOSPlatform("windows")]
    public static void Watch(ILogger log)
    {
        // A class handler fires for every Window, including ones created after Watch returns.
        // Calling Watch twice would register two handlers and run every check twice.
        Window.IsVisibleProperty.Changed.AddClassHandler<Window>((window, e) =>
        {
            // Not while it is being hidden.
            if (!e.GetNewValue<bool>()) return;

            // Not among ours unless it asks for transparency.
            if (!((TopLevel)window).TransparencyLevelHint.Contains(WindowTransparencyLevel.Transparent))
                return;

            // After this handler returns, so the preference is already on the window, and once
            // again after a moment, for whatever was not finished then.
            Dispatcher.UIThread.Post(() => Check(window, log), DispatcherPriority.Background);
            // By the time this fires, the window may be hidden or closed. Check returns early in
            // that case.
            DispatcherTimer.RunOnce(() => Check(window, log), LookAgainAfter);
        });
    }

    [SupportedOSPlatform("windows")]
    private static void Check(Window window, ILogger log)
    {
        // The window may have been hidden between scheduling and running, for example closed
        // before the delayed check.
        if (!window.IsVisible) return;

        // The window may have had its handle taken down between now and when the check was
        // asked for, and then there is nothing left to read it from or put it back on.
        var handle = window.TryGetPlatformHandle()?.Handle ?? 0;
        if (handle == 0) return;

        // Only the simple type name is used, so same-named classes in different namespaces share
        // one log entry.
        var name = window.GetType().Name;

        // Written back unconditionally.
        WindowBackdrop.ResetAccent(handle);

        // The state is read after the reset, so what is logged and tested below is what remains
        // once the accent has been written back.
        var state = WindowBackdrop.Read(handle);

        if (Described.Add(name))
        {
            log.LogInformation("{Window}: transparency {Actual} (asked {Asked}), {State}, transparency effects {Effects}",
                name,
                window.ActualTransparencyLevel,
                string.Join(", ", window.TransparencyLevelHint),
                state,
                WindowBackdrop.TransparencyEffects() switch { true => "on", false => "off", null => "unknown" });
        }

        // ClearForeign runs on every check that finds foreign material. Only the warning is
        // limited to once per class.
        if (!state.HasForeignMaterial) return;

        var cleared = WindowBackdrop.ClearForeign(handle);
        if (Warned.Add(name))
        {
            log.LogWarning("{Window} got a backdrop Pelritor didn't ask for ({State}), probably from a program that restyles windows; {Result}",
                name, state, cleared ? "set it back to none" : "could not set it back to none");
        }
    }
}
