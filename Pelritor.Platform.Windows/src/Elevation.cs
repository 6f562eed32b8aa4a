using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using Pelritor.Core.Platform;

namespace Pelritor.Platform.Windows;

/// <summary>Process elevation, and a way to relaunch the process through Explorer.</summary>
public static partial class Elevation
{
    /// <summary>ShellExecuteW show command for a normal window.</summary>
    private const int SW_SHOWNORMAL = 1;

    /// <summary>This process's integrity level, the shell's, and whether this process is elevated.</summary>
    [SuppressMessage("Reliability", "CA1031",
        Justification = "A process without the token needed to ask has no level to report, which is what Unknown says.")]
    public static ElevationState Probe()
    {
        if (!OperatingSystem.IsWindows())
        {
            return ElevationState.Unknown;
        }

        try
        {
            var level = LevelOfProcess(NativeMethods.GetCurrentProcess(), out var elevated);
            return new ElevationState(level, ShellLevel(), elevated);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return ElevationState.Unknown;
        }
    }

    /// <summary>
    ///     Relaunches through Explorer's <c>IShellDispatch2.ShellExecute</c>, so the new process is started by
    ///     Explorer rather than by this one.
    /// </summary>
    /// <remarks>
    ///     The shell call runs on its own STA thread. Returns false with an error string on any shell failure, or when
    ///     Explorer does not answer within 15 seconds.
    /// </remarks>
    public static bool RelaunchThroughShell(string executable, string arguments, out string? error)
    {
        if (!OperatingSystem.IsWindows())
        {
            error = "Not supported on this operating system.";
            return false;
        }

        return RelaunchOnWindows(executable, arguments, out error);
    }

    [SupportedOSPlatform("windows")]
    private static bool RelaunchOnWindows(string executable, string arguments, out string? error)
    {
        // IShellDispatch2.ShellExecute is COM and must run on an STA thread. Doing the COM work on a
        // background thread avoids blocking the caller's message loop.
        string? failure = null;
        var worker = new Thread(() =>
        {
            try
            {
                ShellExecuteFromDesktop(executable, arguments);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                failure = $"{ex.GetType().Name}: {ex.Message}";
            }
        })
        {
            IsBackground = true,
            Name = "Pelritor shell relaunch"
        };
        worker.SetApartmentState(ApartmentState.STA);
        worker.Start();
        if (!worker.Join(TimeSpan.FromSeconds(15)))
        {
            error = "Explorer did not answer.";
            return false;
        }

        error = failure;
        return failure == null;
    }

    /// <summary>
    ///     Has Explorer run the new process.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void ShellExecuteFromDesktop(string executable, string arguments)
    {
        // The desktop view's background object lives in Explorer; its Application is Explorer's own shell
        // dispatch, so ShellExecute runs there.
        _ = DesktopShellView.Use(background =>
        {
            object shell = ((dynamic)background).Application;
            try
            {
                ((dynamic)shell).ShellExecute(executable, arguments, Path.GetDirectoryName(executable) ?? "", "", SW_SHOWNORMAL);
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell);
            }

            return true;
        });
    }

    /// <summary>Puts a blocking MessageBox up so a user whose only view of a pre-start failure is a window learns of it.</summary>
    public static void ShowWarning(string text)
    {
        // MB_ICONWARNING (0x30) | MB_OK (0x0) | MB_SETFOREGROUND (0x10000) | MB_TOPMOST (0x40000).
        if (OperatingSystem.IsWindows())
        {
            _ = NativeMethods.MessageBox(0, text, "Pelritor", 0x30u | 0x10000u | 0x40000u);
        }
    }

    /// <summary>The shell's (Explorer's) integrity level, or Unknown if there is no shell window.</summary>
    [SupportedOSPlatform("windows")]
    private static IntegrityLevel ShellLevel()
    {
        var hwnd = NativeMethods.GetShellWindow();
        if (hwnd == 0)
        {
            return IntegrityLevel.Unknown;
        }

        _ = NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
        if (pid == 0)
        {
            return IntegrityLevel.Unknown;
        }

        // PROCESS_QUERY_LIMITED_INFORMATION
        var process = NativeMethods.OpenProcess(0x00001000u, false, pid);
        if (process == 0)
        {
            return IntegrityLevel.Unknown;
        }

        try
        {
            return LevelOfProcess(process, out _);
        }
        finally
        {
            _ = NativeMethods.CloseHandle(process);
        }
    }
}
