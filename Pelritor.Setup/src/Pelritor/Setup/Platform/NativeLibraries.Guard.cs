using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Pelritor.Setup.Platform;

/// <summary>The half that puts <see cref="Resolve"/> in front of every native library lookup.</summary>
internal static partial class NativeLibraries
{
    /// <summary>
    /// Makes every assembly, loaded now or later, ask <see cref="Resolve"/> for its native
    /// libraries, so none is found in the folder Setup was started from. Only Windows has a
    /// System32 to look in; elsewhere the runtime's own search stays.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static void Guard()
    {
        if (!OperatingSystem.IsWindows())
            return;
        AppDomain.CurrentDomain.AssemblyLoad += (_, e) => Register(e.LoadedAssembly);
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            Register(assembly);
    }

    private static nint LoadLibraryEx(string name, uint flags) => LoadLibraryExW(name, 0, flags);

    [LibraryImport("kernel32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint LoadLibraryExW(string name, nint file, uint flags);
}
