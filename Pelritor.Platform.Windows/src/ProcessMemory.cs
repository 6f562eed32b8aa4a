namespace Pelritor.Platform.Windows;

/// <summary>The process's memory as Windows holds it.</summary>
public static class ProcessMemory
{
    /// <summary>Lets Windows take back the pages of the working set the process isn't using; nothing elsewhere.</summary>
    public static void TrimWorkingSet()
    {
        if (OperatingSystem.IsWindows())
        {
            _ = NativeMethods.SetProcessWorkingSetSize(NativeMethods.GetCurrentProcess(), -1, -1);
        }
    }
}
