using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Pelritor.Setup.Platform;

/// <summary>
/// Setup is one executable file, so it carries the native libraries it draws with
/// inside it as resources. They are unpacked into a folder of their own, loaded from
/// there, and handed to the runtime whenever it asks for them by name.
/// </summary>
[SupportedOSPlatform("windows")]
internal static partial class NativeLibraries
{
    private const uint LoadLibrarySearchDllLoadDir = 0x100;
    private const uint LoadLibrarySearchSystem32 = 0x800;

    /// <summary>The libraries carried as resources.</summary>
    internal static readonly IReadOnlyList<string> Carried = ["libSkiaSharp", "libHarfBuzzSharp"];

    private static string ResourceName(string library) => $"native.{library}.dll";

    private static readonly Lock Gate = new();
    private static readonly Dictionary<string, nint> Loaded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether this build carries them.</summary>
    public static readonly bool AreCarried =
        typeof(NativeLibraries).Assembly.GetManifestResourceInfo(ResourceName(Carried[0])) is not null;

    /// <summary>Where they were unpacked.</summary>
    public static string? Folder { get; private set; }

    /// <summary>
    /// Makes the runtime ask <see cref="Resolve"/> for the native libraries that the
    /// given assembly imports.
    /// </summary>
    private static void Register(Assembly assembly)
    {
        // System.Private.CoreLib is left to the runtime.
        if (assembly == typeof(object).Assembly)
            return;

        // The runtime allows one resolver per assembly and throws when one is already set; that
        // case is ignored.
        try { NativeLibrary.SetDllImportResolver(assembly, Resolve); }
        catch (InvalidOperationException) { }
    }

    internal static nint Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath)
    {
        // The runtime may ask with or without the extension, so both forms are matched against the
        // carried names.
        string library = name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;

        // A carried library is only ever answered with the copy Setup unpacked.
        if (Carried.Contains(library, StringComparer.OrdinalIgnoreCase))
        {
            using (Gate.EnterScope())
                if (Loaded.TryGetValue(library, out nint handle))
                    return handle;

            // Once the build carries them, a request before unpacking is an error rather than a
            // fall back to some other copy on the search path.
            if (AreCarried)
                throw new DllNotFoundException($"{library} is used before Setup has unpacked it.");

            // Zero hands the name back to the runtime's default search; only builds without the
            // resources get here.
            return 0;
        }

        // A path is left to the runtime's own search.
        if (name.Contains('\\') || name.Contains('/'))
            return 0;

        // Anything else is looked for in System32 alone.
        nint native = LoadLibraryEx(name, LoadLibrarySearchSystem32);
        // Builds without carried libraries keep the runtime's own search for anything missing from
        // System32.
        if (native != 0 || !AreCarried)
            return native;

        throw new DllNotFoundException($"{name} is not in System32, and Setup loads no other library by name.");
    }

    // ------------------------------------------------------------------
    // Unpacking
    // ------------------------------------------------------------------

    public static void Unpack(SetupPaths paths, bool elevated, SetupLog log)
    {
        // Runs at most once per process; a second call leaves the first folder and handles in
        // place.
        if (Folder is not null || !AreCarried) return;

        string parent = elevated ? paths.SystemTemp : paths.Temp;
        Directory.CreateDirectory(parent);
        // Old folders are swept before this run's folder exists, so the new one can never be among
        // them.
        RemoveOld(parent, elevated, log);

        string folder = Path.Combine(parent, "Pelritor-Native-" + Guid.NewGuid().ToString("N"));
        // When elevated the folder gets a protected list: full access for SYSTEM and
        // Administrators, read and execute only for the owner.
        NativeMethods.CreateNewFolder(folder, elevated ? "D:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;0x1200a9;;;OW)" : null);
        // Set before the copies, so a folder left half filled by a failure is still removed after
        // exit.
        Folder = folder;

        foreach (string name in Carried)
        {
            string target = Path.Combine(folder, name + ".dll");
            // CreateNewFile mode fails if the name already exists, so a file placed in the fresh
            // folder is never reused.
            using (Stream carried = typeof(NativeLibraries).Assembly.GetManifestResourceStream(ResourceName(name))
                    ?? throw new InvalidDataException(name + " is missing from Setup."))
            using (FileStream output = new(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                carried.CopyTo(output);

            // Loaded by full path; its dependencies are looked for beside it and in
            // System32 only.
            nint handle = LoadLibraryEx(target, LoadLibrarySearchDllLoadDir | LoadLibrarySearchSystem32);
            if (handle == 0)
            {
                int error = Marshal.GetLastSystemError();
                // The last error is read straight after the call, before anything else can
                // overwrite it.
                throw new Win32Exception(error, $"Could not load {target}: {new Win32Exception(error).Message}");
            }

            using (Gate.EnterScope())
                Loaded[name] = handle;
        }

        log.Info($"Native libraries in {folder}");
    }

    /// <summary>
    /// Removes the folders that earlier runs left behind.
    ///
    /// Only those older than ten minutes, and, when elevated, only those owned by
    /// Administrators or SYSTEM.
    /// </summary>
    internal static void RemoveOld(string parent, bool elevated, SetupLog log)
    {
        // The ten minute margin keeps a folder another Setup is still filling or using out of
        // reach.
        DateTime stale = DateTime.UtcNow - TimeSpan.FromMinutes(10);

        IEnumerable<string> folders;
        // Listed up front so deleting does not disturb the enumeration; an unreadable parent just
        // skips the sweep.
        try { folders = Directory.EnumerateDirectories(parent, "Pelritor-Native-*").ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }

        foreach (string leftover in folders)
        {
            try
            {
                var info = new DirectoryInfo(leftover);
                // A reparse point could lead the deletes outside the temp folder, so it is never
                // followed.
                if (info.Attributes.HasFlag(FileAttributes.ReparsePoint) || info.CreationTimeUtc > stale)
                    continue;
                if (elevated && !MadeByAdministrators(info))
                    continue;

                // Only the known file names are deleted, and the folder delete then fails if
                // anything else is inside.
                foreach (string name in Carried)
                    File.Delete(Path.Combine(leftover, name + ".dll"));
                Directory.Delete(leftover);
                log.Info($"Removed {leftover}");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Left for a later run.
            }
        }
    }

    private static bool MadeByAdministrators(DirectoryInfo folder)
    {
        // Owned by Administrators or by SYSTEM.
        var owner = folder.GetAccessControl(AccessControlSections.Owner)
                          .GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        return owner is not null
            && (owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid)
                || owner.IsWellKnown(WellKnownSidType.LocalSystemSid));
    }

    /// <summary>
    /// Removed by a process of its own, once Setup has exited — its files cannot be
    /// deleted while it is running. The wait is ping's.
    /// </summary>
    public static void RemoveAfterExit(SetupLog log)
    {
        // Nothing to remove when nothing was unpacked.
        if (Folder is not { } folder) return;

        try
        {
            using Process? _ = Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                "/d /c ping -n 4 127.0.0.1 >nul & rd /s /q \"" + folder + "\"")
                { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Environment.SystemDirectory });
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            log.Warn($"Could not clean up {folder}: {e.Message}");
        }
    }
}
