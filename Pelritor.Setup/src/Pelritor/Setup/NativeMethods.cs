/*
 * Wraps the Win32 calls the setup needs behind methods that check OperatingSystem.IsWindows first.
 * Elsewhere, they return a fixed answer, do nothing, or use a .NET substitute. The largest part
 * starts programs as the user who owns the desktop. ShellToken finds the process behind the shell
 * window and opens its token. IsShellUser compares that token's user with the current one, and
 * StartWithShellToken turns the token into a primary token for CreateProcessWithTokenW. Every
 * handle opened here is closed in a finally block, either by the method that opened it or by the
 * caller it is handed to.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Pelritor.Setup;

/// <summary>
/// The Windows calls the setup makes. On other systems (the sandbox run) each one that a
/// sandbox run reaches answers quietly instead of throwing.
/// </summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// These are flags for the type argument of MessageBox, combined with |: a button set, an icon,
    /// and bringing the box to the front.
    /// </summary>
    public const uint MB_OK = 0x0;
    public const uint MB_ICONERROR = 0x10;
    public const uint MB_ICONWARNING = 0x30;
    public const uint MB_SETFOREGROUND = 0x10000;

    /// <summary>The person said no to the UAC prompt.</summary>
    public const int ERROR_CANCELLED = 1223;

    /// <summary>
    /// SEM_FAILCRITICALERRORS and SEM_NOOPENFILEERRORBOX are combined in QuietErrors. The access
    /// rights, the wait result and the creation flag are Win32 values passed through unchanged.
    /// </summary>
    private const uint SEM_FAILCRITICALERRORS = 0x1;
    private const uint SEM_NOOPENFILEERRORBOX = 0x8000;
    private const uint PROCESS_QUERY_INFORMATION = 0x400;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    private const uint TOKEN_DUPLICATE = 0x2;
    private const uint TOKEN_QUERY = 0x8;
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const uint WAIT_OBJECT_0 = 0;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x400;

    /// <summary>No "insert a disk" or "file not found" boxes from the system.</summary>
    public static void QuietErrors()
    {
        // SetErrorMode returns the previous mode, which is discarded here, so the quiet mode stays
        // in force for the rest of the process.
        if (OperatingSystem.IsWindows())
            SetErrorMode(SEM_FAILCRITICALERRORS | SEM_NOOPENFILEERRORBOX);
    }

    /// <summary>Whether this process runs with administrator rights (an elevated token).</summary>
    public static bool IsElevated() => OperatingSystem.IsWindows() && Environment.IsPrivilegedProcess;

    /// <summary>The language of the user's Windows interface, e.g. "de-DE".</summary>
    public static string UiLanguage() => CultureInfo.CurrentUICulture.Name;

    public static int MessageBox(nint owner, string text, string caption, uint type)
    {
        if (OperatingSystem.IsWindows())
            return MessageBoxW(owner, text, caption, type);
        // Elsewhere the message goes to the terminal.
        Console.Error.WriteLine($"{caption}: {text}");
        // 1 is IDOK, the value MessageBoxW returns when OK is pressed, so callers get the same
        // answer as from a box with a single OK button.
        return 1;
    }

    /// <summary>
    /// Creates a folder that must not exist yet, with the access list <paramref name="sddl"/>
    /// when one is given; otherwise it inherits the parent's.
    /// </summary>
    public static void CreateNewFolder(string folder, string? sddl)
    {
        // Path.Exists is true for a file as well as a folder, so either one at the path stops
        // creation.
        if (Path.Exists(folder))
            throw new IOException(folder + " exists already.");
        // Without an access list, and always off Windows where the SDDL string is ignored, the
        // folder gets the default permissions.
        if (sddl is not null && OperatingSystem.IsWindows())
        {
            // The descriptor is parsed from the SDDL text first and passed in with the creation
            // call, rather than applied to an existing folder.
            var security = new DirectorySecurity();
            security.SetSecurityDescriptorSddlForm(sddl);
            new DirectoryInfo(folder).Create(security);
        }
        else
            Directory.CreateDirectory(folder);
    }

    /// <summary>Tells every window that the environment (PATH) changed.</summary>
    public static void BroadcastEnvironmentChange()
    {
        // The message goes to every top-level window. SMTO_ABORTIFHUNG and the 5000 ms limit stop
        // a hung window from holding up the setup, and the reply is discarded.
        if (OperatingSystem.IsWindows())
            SendMessageTimeoutW(0xFFFF /*HWND_BROADCAST*/, 0x1A /*WM_SETTINGCHANGE*/, 0, "Environment",
                0x2 /*SMTO_ABORTIFHUNG*/, 5000, out _);
    }

    /// <summary>
    /// Returns false off Windows without touching the file. On Windows it returns MoveFileExW's
    /// result, and SetLastError on the import keeps the error code readable.
    /// </summary>
    public static bool MoveFileEx(string path, string? newPath, uint flags) =>
        OperatingSystem.IsWindows() && MoveFileExW(path, newPath, flags);

    /// <summary>The full path of a process' program; null when it can't be read.</summary>
    public static string? ImagePathOf(int processId)
    {
        // Outside Windows, the path comes from the process's main module. A process that is gone,
        // or that cannot be inspected, turns into null through the exception filter.
        if (!OperatingSystem.IsWindows())
        {
            try
            {
                using var process = System.Diagnostics.Process.GetProcessById(processId);
                return process.MainModule?.FileName;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
            {
                return null;
            }
        }
        // Limited query rights are enough for QueryFullProcessImageNameW. A handle of 0 means the
        // process could not be opened.
        var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)processId);
        if (handle == 0)
            return null;
        try
        {
            // 32768 characters covers the longest extended-length Windows path. length goes in as
            // the buffer size and comes back as the count of characters written, without the
            // terminating null.
            var buffer = new char[32768];
            var length = buffer.Length;
            unsafe
            {
                fixed (char* name = buffer)
                    return QueryFullProcessImageNameW(handle, 0, name, ref length) ? new string(buffer, 0, length) : null;
            }
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>Whether this process runs as the user whose desktop (Explorer) is shown.</summary>
    public static bool IsShellUser()
    {
        // Off Windows there is no shell token to compare against, so the answer is yes.
        if (!OperatingSystem.IsWindows())
            return true;
        var token = ShellToken(TOKEN_QUERY, out _);
        // No desktop window, or no access to its owner's token, gives false rather than an
        // exception.
        if (token == 0)
            return false;
        try
        {
            using var shell = new WindowsIdentity(token);
            using var current = WindowsIdentity.GetCurrent();
            // This compares the two tokens' account SIDs, so elevation does not affect the result.
            return shell.User == current.User;
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>Starts a program as the signed-in user, with the rights of their Explorer.</summary>
    public static bool StartAsShellUser(string executable, string arguments, string folder, out string? error)
    {
        // This method does not wait. Closing both handles at once leaves the new process running
        // on its own.
        var started = StartWithShellToken(executable, arguments, folder, out var info, out error);
        if (started)
        {
            CloseHandle(info.hProcess);
            CloseHandle(info.hThread);
        }
        return started;
    }

    /// <summary>
    /// Runs a program as the signed-in user and waits for it; false when it could not start.
    /// A program still running after <paramref name="timeout"/> gives exit code -1.
    /// </summary>
    public static bool RunAsShellUser(string executable, string arguments, string folder, TimeSpan timeout,
        out int exitCode, out string? error)
    {
        exitCode = -1;
        if (!StartWithShellToken(executable, arguments, folder, out var info, out error))
            return false;
        try
        {
            // uint.MaxValue means INFINITE to WaitForSingleObject, so the timeout is capped one
            // below it to stay finite. For example, a 30 s timeout waits 30000 ms.
            if (WaitForSingleObject(info.hProcess, (uint)Math.Min(uint.MaxValue - 1, timeout.TotalMilliseconds)) != WAIT_OBJECT_0)
            {
                // A timeout still returns true because the program did start. exitCode stays -1
                // and error says why.
                error = $"did not finish within {timeout.TotalSeconds:0} s";
                return true;
            }
            // If the exit code cannot be read, it stays -1. Codes above int.MaxValue, such as
            // NTSTATUS crash codes, come out negative after the cast.
            if (GetExitCodeProcess(info.hProcess, out var code))
                exitCode = (int)code;
            return true;
        }
        finally
        {
            CloseHandle(info.hProcess);
            CloseHandle(info.hThread);
        }
    }

    /// <summary>
    /// On success, info holds open process and thread handles that the caller must close. On
    /// failure, info stays default and error holds the reason.
    /// </summary>
    private static bool StartWithShellToken(string executable, string arguments, string folder,
        out PROCESS_INFORMATION info, out string? error)
    {
        info = default;
        if (!OperatingSystem.IsWindows())
        {
            error = "only on Windows";
            return false;
        }
        var shellToken = ShellToken(TOKEN_DUPLICATE, out error);
        if (shellToken == 0)
            return false;
        try
        {
            // CreateProcessWithTokenW needs a primary token, so the shell's token, opened only
            // with TOKEN_DUPLICATE, is copied into one with the most access allowed.
            if (!DuplicateTokenEx(shellToken, MAXIMUM_ALLOWED, 0, 2 /*SecurityImpersonation*/, 1 /*TokenPrimary*/, out var primary))
            {
                // The error is read straight after the failing call, before the CloseHandle calls
                // in the finally blocks run.
                error = new Win32Exception(Marshal.GetLastPInvokeError()).Message;
                return false;
            }
            try
            {
                // cb must hold the struct's size. Every other field is left zero.
                var startup = new STARTUPINFOW { cb = Marshal.SizeOf<STARTUPINFOW>() };
                // The command line must be writable memory.
                var commandLine = (SetupOptions.Quote(executable) + " " + arguments + "\0").ToCharArray();
                bool created;
                unsafe
                {
                    // The array is pinned so the native call can write into it. The quoted
                    // executable becomes the first token of the command line, and the trailing \0
                    // ends it, since a raw char* carries no length.
                    fixed (char* line = commandLine)
                        created = CreateProcessWithTokenW(primary, 0, executable, line, CREATE_UNICODE_ENVIRONMENT, 0, folder,
                            ref startup, out info);
                }
                if (!created)
                {
                    error = new Win32Exception(Marshal.GetLastPInvokeError()).Message;
                    return false;
                }
                return true;
            }
            finally
            {
                // The primary token is closed whether creation succeeded or not; only the handles
                // in info outlive this method.
                CloseHandle(primary);
            }
        }
        finally
        {
            CloseHandle(shellToken);
        }
    }

    /// <summary>The token of the process that owns the desktop window, or 0 with the reason.</summary>
    private static nint ShellToken(uint access, out string? error)
    {
        error = null;
        var window = GetShellWindow();
        // GetShellWindow gives 0 when no shell window exists, for example when Explorer is not
        // running.
        if (window == 0)
        {
            error = "no desktop window";
            return 0;
        }
        // The function's return value is ignored; only the process id written to shellId is used.
        GetWindowThreadProcessId(window, out var shellId);
        var process = OpenProcess(PROCESS_QUERY_INFORMATION, false, shellId);
        // Failure, such as missing rights or a shell process that has exited since the window
        // lookup, returns 0 with the system's message.
        if (process == 0)
        {
            error = new Win32Exception(Marshal.GetLastPInvokeError()).Message;
            return 0;
        }
        try
        {
            if (OpenProcessToken(process, access, out var token))
                return token;
            error = new Win32Exception(Marshal.GetLastPInvokeError()).Message;
            return 0;
        }
        finally
        {
            // The process handle is closed even when a token is returned. The token is a separate
            // handle, and the caller closes it.
            CloseHandle(process);
        }
    }

    /// <summary>
    /// The sequential layout mirrors the Win32 STARTUPINFOW field by field, so Marshal.SizeOf gives
    /// the size that cb must report.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct STARTUPINFOW
    {
        public int cb;
        public nint lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    /// <summary>
    /// CreateProcessWithTokenW fills this struct; only the two handles are used here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [LibraryImport("kernel32.dll")]
    private static partial uint SetErrorMode(uint mode);

    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int MessageBoxW(nint owner, string text, string caption, uint type);

    [LibraryImport("user32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint SendMessageTimeoutW(nint window, uint message, nint wParam, string lParam,
        uint flags, uint timeout, out nint result);

    [LibraryImport("kernel32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool MoveFileExW(string existing, string? newName, uint flags);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    private static partial nint OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inherit, uint processId);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool QueryFullProcessImageNameW(nint process, uint flags, char* name, ref int size);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseHandle(nint handle);

    [LibraryImport("kernel32.dll")]
    private static partial uint WaitForSingleObject(nint handle, uint milliseconds);

    [LibraryImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetExitCodeProcess(nint process, out uint exitCode);

    [LibraryImport("user32.dll")]
    private static partial nint GetShellWindow();

    [LibraryImport("user32.dll")]
    private static partial uint GetWindowThreadProcessId(nint window, out uint processId);

    /// <summary>
    /// SetLastError = true on these imports is what lets Marshal.GetLastPInvokeError return their
    /// failure codes for the error messages.
    /// </summary>
    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool OpenProcessToken(nint process, uint access, out nint token);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DuplicateTokenEx(nint token, uint access, nint attributes, int level, int type, out nint newToken);

    /// <summary>
    /// commandLine is a raw pointer rather than a string so the callee receives the writable,
    /// pinned buffer.
    /// </summary>
    [LibraryImport("advapi32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool CreateProcessWithTokenW(nint token, uint logonFlags, string application, char* commandLine,
        uint creationFlags, nint environment, string folder, ref STARTUPINFOW startup, out PROCESS_INFORMATION info);
}
