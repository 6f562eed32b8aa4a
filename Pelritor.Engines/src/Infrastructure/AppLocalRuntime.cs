using System.IO;
using Pelritor.Core.Conversion;

namespace Pelritor.Engines.Infrastructure;

/// <summary>Recognises exits caused by a missing runtime DLL and supplies LibreOffice with the DLLs it lacks.</summary>
public static class AppLocalRuntime
{
    /// <summary><c>STATUS_DLL_NOT_FOUND</c>.</summary>
    public const int DllNotFound = unchecked((int)0xC0000135);

    /// <summary><c>STATUS_ENTRYPOINT_NOT_FOUND</c> — a dependency resolved, but its export didn't.</summary>
    public const int EntryPointNotFound = unchecked((int)0xC0000139);

    public const string ErrorKey = "error.runtime_missing";

    /// <summary>
    /// True of the two exits a missing DLL produces.
    /// </summary>
    public static bool IsMissingDll(int exitCode) => exitCode is DllNotFound or EntryPointNotFound;

    /// <summary>
    /// Converts a missing-DLL exit into a typed refusal, and lets anything else through for
    /// the caller's own reading.
    /// </summary>
    public static void ThrowIfMissing(string executable, int exitCode)
    {
        if (!IsMissingDll(exitCode))
        {
            return;
        }

        throw new ConversionRefusedException(ErrorKey, $"{Path.GetFileName(executable)}, 0x{exitCode:X8}");
    }

    /// <summary>
    /// Copies each DLL from <c>System64</c> into <c>program</c> where it isn't already there,
    /// and returns how many were copied.
    /// </summary>
    public static int CopyLibreOfficeRuntime(string root)
    {
        string system = Path.Combine(root, "System64");
        string program = Path.Combine(root, "program");
        if (!Directory.Exists(system) || !Directory.Exists(program))
        {
            return 0;
        }

        int copied = 0;
        foreach (string source in Directory.EnumerateFiles(system, "*.dll"))
        {
            string target = Path.Combine(program, Path.GetFileName(source));
            if (!File.Exists(target))
            {
                File.Copy(source, target);
                copied++;
            }
        }

        return copied;
    }
}
