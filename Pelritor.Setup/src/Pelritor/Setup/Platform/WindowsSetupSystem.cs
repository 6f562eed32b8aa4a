/*
 * Carries out Setup's changes to a Windows machine behind ISetupSystem: it registers and removes
 * the Explorer menu package through PowerShell scripts, writes shortcuts through the Shell Link
 * COM object, starts programs and waits on them, finds and ends programs running from a folder,
 * and schedules deletions for the next restart. Before a program is run, the file must start with
 * MZ. An elevated process hands a run to the signed-in user, and runs it directly only when it
 * already is that user. Process lookups and kills go through SeeingOtherAccounts, which holds the
 * debug privilege during the call. Each public member is virtual, as is CreateStartInfo, so a
 * subclass can replace single steps.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Runtime.Versioning;
using Pelritor.Core.Platform;
using Pelritor.Platform.Windows;

namespace Pelritor.Setup.Platform;

/// <summary>The real system, on Windows.</summary>
[SupportedOSPlatform("windows")]
public class WindowsSetupSystem : ISetupSystem
{
    /// <summary>
    /// Set once at construction. When false, SeeingOtherAccounts never asks for the debug
    /// privilege, even in an elevated process.
    /// </summary>
    private readonly bool SeeOtherAccounts;

    public WindowsSetupSystem(SetupLog log, bool seeOtherAccounts = false)
    {
        SeeOtherAccounts = seeOtherAccounts;
        Log = log;
    }

    protected SetupLog Log { get; }

    public virtual bool ExplorerMenuSupported => ExplorerMenuRegistration.IsSupportedOs;

    /// <summary>
    /// A missing native library or entry point counts as not registered instead of failing Setup;
    /// any other exception from Find still propagates.
    /// </summary>
    public virtual bool IsExplorerMenuRegistered()
    {
        try
        {
            return ExplorerMenuRegistration.Find() is not null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// True only when GetState reports Current; every other state, and a missing native library or
    /// entry point, gives false.
    /// </summary>
    public virtual bool IsExplorerMenuCurrent(string installFolder)
    {
        try
        {
            return ExplorerMenuRegistration.GetState(installFolder) == ModernContextMenuState.Current;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null on success, or a short failure message from RunPowerShell. An existing package
    /// is removed first when removeFirst is set or when IsOtherArchitecture flags it against x64.
    /// The package is taken from PelritorExplorerMenu.msix in the install folder.
    /// </summary>
    public virtual string? RegisterExplorerMenu(string installFolder, bool removeFirst)
    {
        if (removeFirst || RegisteredForOtherArchitecture())
        {
            UnregisterExplorerMenu();
        }
        var package = Path.Combine(installFolder, "PelritorExplorerMenu.msix");
        return RunPowerShell(errorFile => ExplorerMenuRegistration.BuildAddScript(package, installFolder, errorFile, false));
    }

    private static bool RegisteredForOtherArchitecture()
    {
        try
        {
            var package = ExplorerMenuRegistration.Find();
            return package is not null && ExplorerMenuRegistration.IsOtherArchitecture(package, "x64");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }

    public virtual void UnregisterExplorerMenu()
    {
        // Nothing registered means no PowerShell run at all. A failed removal is only logged, so a
        // registration that follows still goes ahead.
        if (!IsExplorerMenuRegistered())
        {
            return;
        }

        var failure = RunPowerShell(ExplorerMenuRegistration.BuildRemoveScript);
        if (failure is not null)
        {
            Log.Warn("Removing the Explorer menu package failed: " + failure);
        }
    }

    /// <summary>
    /// Runs a short PowerShell script that writes any deployment error to a file, as the exit code
    /// only tells whether it succeeded and not why.
    /// </summary>
    private string? RunPowerShell(Func<string, string> buildScript)
    {
        // A fresh GUID per run keeps error files of separate runs apart, and the finally block
        // removes the file on every path out.
        var errorFile = Path.Combine(Path.GetTempPath(), $"Pelritor-Setup-powershell-{Guid.NewGuid():N}.txt");
        try
        {
            using var process = Process.Start(ExplorerMenuRegistration.CreateStartInfo(buildScript(errorFile), false));
            if (process is null)
            {
                return "PowerShell did not start.";
            }
            // A script still running after 3 minutes is killed and reported, so Setup does not
            // wait without end.
            if (!process.WaitForExit(TimeSpan.FromMinutes(3)))
            {
                process.Kill();
                return "Windows did not finish within 3 minutes.";
            }
            if (process.ExitCode == 0)
            {
                return null;
            }
            // On a nonzero exit, the shortened text of the error file is preferred. If the file is
            // missing or shortens to nothing, the exit code becomes the message, e.g. exit code 1
            // gives "PowerShell exit code 1.".
            var detail = File.Exists(errorFile) ? ExplorerMenuRegistration.ShortenDeploymentError(File.ReadAllText(errorFile)) : "";
            return detail.Length > 0 ? detail : $"PowerShell exit code {process.ExitCode}.";
        }
        catch (Win32Exception ex)
        {
            // A Win32Exception from starting PowerShell is returned as the message instead of
            // escaping to the caller.
            return ex.Message;
        }
        finally
        {
            TryDelete(errorFile);
        }
    }

    public virtual void CreateShortcut(string path, string target, string workingFolder, string description)
    {
        ShellLink.Create(path, target, workingFolder, description);
    }

    public virtual void BroadcastEnvironmentChange()
    {
        NativeMethods.BroadcastEnvironmentChange();
    }

    /// <summary>
    /// Returns the program's exit code, or -1 when the file is not an MZ program, the process does
    /// not start, it runs past the timeout (and is then killed), or starting it throws.
    /// </summary>
    public virtual int RunAndWait(string executable, string arguments, TimeSpan timeout)
    {
        if (!IsProgram(executable))
        {
            Log.Warn("Not running " + executable + ": it is not a Windows program");
            return -1;
        }
        try
        {
            // Uses the virtual CreateStartInfo, so a subclass's changes to the start info, such as
            // extra environment variables, apply to every run made here.
            using var process = Process.Start(CreateStartInfo(executable, arguments));
            if (process is null)
            {
                return -1;
            }
            if (process.WaitForExit(timeout))
            {
                return process.ExitCode;
            }
            Log.Warn($"{Path.GetFileName(executable)} {arguments} did not finish within {timeout.TotalSeconds:0} s");
            process.Kill();
            return -1;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Log.Warn($"Could not run {executable} {arguments}: {ex.Message}");
            return -1;
        }
    }

    public virtual int RunAsSignedInUser(string executable, string arguments, TimeSpan timeout)
    {
        // A process that is not elevated already runs as the user, so a plain run is enough.
        if (!NativeMethods.IsElevated())
        {
            return RunAndWait(executable, arguments, timeout);
        }
        if (!IsProgram(executable))
        {
            Log.Warn("Not running " + executable + ": it is not a Windows program");
            return -1;
        }

        // Defaults for the case that RunAsShellUser does not start the program: not started, exit
        // code -1.
        var started = false;
        var exitCode = -1;
        string? error = null;
        SeeingOtherAccounts(() => started = NativeMethods.RunAsShellUser(executable, arguments,
                                                                         Path.GetDirectoryName(executable) ?? "", timeout, out exitCode, out error));
        // Any error is logged, whether or not the program started.
        if (error is not null)
        {
            Log.Warn($"{Path.GetFileName(executable)} {arguments} as the signed-in user: {error}");
        }
        if (started)
        {
            return exitCode;
        }
        // If the start as shell user failed, a direct run is tried only when this elevated process
        // itself belongs to the shell user; otherwise the result is -1.
        return NativeMethods.IsShellUser() ? RunAndWait(executable, arguments, timeout) : -1;
    }

    /// <summary>
    /// Runs an action while this process can open programs started by other accounts, as an
    /// administrator that has not raised the privilege sees only its own.
    /// </summary>
    private void SeeingOtherAccounts(Action action)
    {
        // Without the setting, or without elevation, the action runs as it is, with no privilege
        // change.
        if (!SeeOtherAccounts || !NativeMethods.IsElevated())
        {
            action();
            return;
        }
        try
        {
            // If debug mode cannot be entered, this is logged and the action still runs, only
            // seeing fewer processes.
            Process.EnterDebugMode();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            Log.Warn("Programs of other accounts stay out of sight: " + ex.Message);
        }
        try
        {
            action();
        }
        finally
        {
            try
            {
                // Giving the privilege back in finally keeps it from outliving the action, even
                // when the action throws.
                Process.LeaveDebugMode();
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                Log.Warn("Could not give up the debug privilege: " + ex.Message);
            }
        }
    }

    /// <summary>True if the file starts with the two characters of an MS-DOS program.</summary>
    private static bool IsProgram(string path)
    {
        try
        {
            // A file shorter than two bytes, or one that cannot be opened, counts as not a
            // program; e.g. a script starting with "#!" fails the check.
            using var stream = File.OpenRead(path);
            Span<byte> firstTwo = stackalloc byte[2];
            return stream.Read(firstTwo) == 2 && firstTwo[0] == (byte)'M' && firstTwo[1] == (byte)'Z';
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// No shell execute and no window. The working folder is the program's own folder, or empty
    /// when there is none.
    /// </summary>
    protected virtual ProcessStartInfo CreateStartInfo(string executable, string arguments) => new(executable, arguments)
    {
        UseShellExecute = false,
        CreateNoWindow = true,
        WorkingDirectory = Path.GetDirectoryName(executable) ?? "",
    };

    public virtual IReadOnlyList<RunningProgram> ProgramsIn(string folder)
    {
        // The trailing separator keeps C:\App from matching programs under C:\AppData. The
        // comparison ignores case, as Windows paths do.
        var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        var found = new List<RunningProgram>();
        SeeingOtherAccounts(() =>
        {
            foreach (var process in Process.GetProcesses())
            {
                // The using disposes every Process handle, including those skipped.
                using (process)
                {
                    // Setup's own process is never listed, even when it runs from the folder.
                    if (process.Id == Environment.ProcessId)
                    {
                        continue;
                    }
                    // A process whose image path comes back null is left out here. RunsOutOfSight
                    // is the check that notices such processes.
                    var path = NativeMethods.ImagePathOf(process.Id);
                    if (path is not null && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        found.Add(new RunningProgram(process.Id, path));
                    }
                }
            }
        });
        return found;
    }

    public virtual bool RunsOutOfSight(string programName)
    {
        var unreadable = false;
        SeeingOtherAccounts(() =>
        {
            foreach (var process in Process.GetProcessesByName(programName))
            {
                using (process)
                {
                    // Any single process of that name, other than Setup, whose path comes back
                    // null makes the result true.
                    unreadable |= process.Id != Environment.ProcessId && NativeMethods.ImagePathOf(process.Id) is null;
                }
            }
        });
        return unreadable;
    }

    public virtual void Kill(int processId)
    {
        SeeingOtherAccounts(() =>
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                // Ends only this process, not its children, then waits up to 10 seconds without
                // checking whether it exited. A process already gone raises ArgumentException,
                // which is ignored.
                process.Kill(entireProcessTree: false);
                process.WaitForExit(TimeSpan.FromSeconds(10));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
            {
            }
        });
    }

    public virtual bool DeleteAtRestart(string path)
    {
        // Only schedules the deletion; the file stays until the next restart. A failed request is
        // logged and returns false.
        if (NativeMethods.MoveFileEx(path, null, 0x4 /*MOVEFILE_DELAY_UNTIL_REBOOT*/))
        {
            return true;
        }
        Log.Warn("Could not schedule " + path + " for deletion at the next restart");
        return false;
    }

    /// <summary>
    /// Best effort: a file that is locked or not permitted is left in the temp folder.
    /// </summary>
    private static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>
/// Creates .lnk shortcuts through the Shell Link COM object.
/// </summary>
[SupportedOSPlatform("windows")]
internal static partial class ShellLink
{
    /// <summary>CLSID_ShellLink.</summary>
    private static readonly Guid ClsidShellLink = new("00021401-0000-0000-C000-000000000046");

    /// <summary>IID_IShellLinkW.</summary>
    private static readonly Guid IidShellLinkW = new("000214F9-0000-0000-C000-000000000046");

    /// <summary>
    /// Blocks the caller until the worker thread ends. A COM, cast or file error on that thread is
    /// thrown here as an IOException that names the shortcut path.
    /// </summary>
    public static void Create(string path, string target, string workingFolder, string description)
    {
        // The Shell Link object needs a single-threaded apartment, so it runs on a thread of its own.
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            try
            {
                CreateOnThisThread(path, target, workingFolder, description);
            }
            catch (Exception ex) when (ex is COMException or InvalidCastException or IOException or UnauthorizedAccessException)
            {
                failure = ex;
            }
        })
        {
            // As a background thread, it does not keep the process alive on its own; Join still
            // waits for it.
            IsBackground = true,
            Name = "Pelritor Setup shortcut",
        };
        // The apartment state has to be set before Start, since it cannot change once the thread
        // runs.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        if (failure is not null)
        {
            throw new IOException("Could not create the shortcut " + path + ": " + failure.Message, failure);
        }
    }

    private static void CreateOnThisThread(string path, string target, string workingFolder, string description)
    {
        // CoUninitialize is called only after a non-negative result, because each successful
        // CoInitializeEx needs one matching call. A negative result, such as a clash with an
        // apartment already set on the thread, skips it.
        var initialized = CoInitializeEx(0, 0x2 /*COINIT_APARTMENTTHREADED*/) >= 0;
        try
        {
            // A failed HRESULT turns into an exception here, before any pointer is wrapped or
            // released.
            Marshal.ThrowExceptionForHR(CoCreateInstance(ClsidShellLink, 0, 0x1 /*CLSCTX_INPROC_SERVER*/, IidShellLinkW,
                                                         out var unknown));
            var comWrappers = new StrategyBasedComWrappers();
            try
            {
                // UniqueInstance gives a wrapper that is not shared with any cached one for the
                // same pointer.
                var link = (IShellLinkW)comWrappers.GetOrCreateObjectForComInstance(unknown,
                                                                                    CreateObjectFlags.UniqueInstance);
                link.SetPath(target);
                link.SetWorkingDirectory(workingFolder);
                link.SetDescription(description);
                // The shortcut shows the first icon of its target.
                link.SetIconLocation(target, 0);
                // The shortcut's folder may not exist yet, e.g. a new Start menu subfolder.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                ((IPersistFile)link).Save(path, true);
            }
            finally
            {
                // Releases the pointer CoCreateInstance handed out, whether or not the calls above
                // succeeded.
                Marshal.Release(unknown);
            }
        }
        finally
        {
            if (initialized)
            {
                CoUninitialize();
            }
        }
    }

    /// <summary>
    /// IShellLinkW, the interface of a shortcut.
    /// </summary>
    [GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    internal partial interface IShellLinkW
    {
        // The methods stand in the order of the interface; those not used take raw pointers.
        void GetPath(nint file, int length, nint findData, uint flags);
        void GetIDList(nint idList);
        void SetIDList(nint idList);
        void GetDescription(nint name, int length);
        void SetDescription(string name);
        void GetWorkingDirectory(nint folder, int length);
        void SetWorkingDirectory(string folder);
        void GetArguments(nint arguments, int length);
        void SetArguments(string arguments);
        void GetHotkey(nint hotkey);
        void SetHotkey(ushort hotkey);
        void GetShowCmd(nint showCommand);
        void SetShowCmd(int showCommand);
        void GetIconLocation(nint iconPath, int length, nint icon);
        void SetIconLocation(string iconPath, int icon);
        void SetRelativePath(string relativePath, uint reserved);
        void Resolve(nint window, uint flags);
        /// <summary>
        /// SetPath stands last because its place in the interface's method table follows the
        /// others; moving any declaration changes which method COM calls.
        /// </summary>
        void SetPath(string file);
    }

    /// <summary>A persistent object, here the shortcut it writes.</summary>
    [GeneratedComInterface(StringMarshalling = StringMarshalling.Utf16)]
    [Guid("0000010B-0000-0000-C000-000000000046")]
    internal partial interface IPersistFile
    {
        void GetClassID(out Guid classId);

        // HRESULT, called directly.
        [PreserveSig]
        int IsDirty();

        void Load(string fileName, uint mode);

        /// <summary>
        /// Writes the shortcut to fileName; with remember true, that file becomes the object's
        /// current file.
        /// </summary>
        void Save(
            string fileName,
            [MarshalAs(UnmanagedType.Bool)]
            bool remember);

        void SaveCompleted(string fileName);

        void GetCurFile(out nint fileName);
    }

    /// <summary>Starts an apartment on a thread.</summary>
    [LibraryImport("ole32.dll")]
    private static partial int CoInitializeEx(nint reserved, uint coInit);

    /// <summary>Ends what an apartment started.</summary>
    [LibraryImport("ole32.dll")]
    private static partial void CoUninitialize();

    /// <summary>Makes an instance of a class in a DLL of this process.</summary>
    [LibraryImport("ole32.dll")]
    private static partial int CoCreateInstance(in Guid clsid, nint outer, uint context, in Guid iid, out nint instance);
}
