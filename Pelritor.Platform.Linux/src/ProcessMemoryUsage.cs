/*
 * Memory readings for the log of a memory trim. The process's own figures come from
 * /proc/self/smaps_rollup; the C heap's from glibc's mallinfo2, which malloc_trim returns to the
 * system. Elsewhere, or where the C library has neither, there is no reading and no trim.
 */
using System.Runtime.InteropServices;

namespace Pelritor.Platform.Linux;

/// <summary>How much memory the process holds.</summary>
/// <param name="OwnBytes">Resident pages no other process shares (private clean and dirty).</param>
/// <param name="ResidentBytes">All resident pages, shared ones included.</param>
/// <param name="AnonymousBytes">Resident pages not backed by a file: heaps and stacks.</param>
public readonly record struct ProcessMemoryUsage(long OwnBytes, long ResidentBytes, long AnonymousBytes)
{
    /// <summary>The current reading, or <c>null</c> where the system gives none.</summary>
    public static ProcessMemoryUsage? Current()
    {
        if (!OperatingSystem.IsLinux()) return null;
        try
        {
            var values = new Dictionary<string, long>(StringComparer.Ordinal);
            foreach (var line in File.ReadLines("/proc/self/smaps_rollup"))
            {
                // "Private_Dirty:      1234 kB"
                var parts = line.Split(':', 2);
                if (parts.Length == 2 && parts[1].Trim().Split(' ')[0] is var number && long.TryParse(number, out var kilobytes))
                    values[parts[0]] = kilobytes * 1024;
            }
            return values.TryGetValue("Rss", out var resident)
                ? new ProcessMemoryUsage(values.GetValueOrDefault("Private_Clean") + values.GetValueOrDefault("Private_Dirty"),
                    resident, values.GetValueOrDefault("Anonymous"))
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

/// <summary>The C library's heap usage.</summary>
/// <param name="InUseBytes">Bytes handed out by malloc.</param>
/// <param name="FreeBytes">Bytes the heap holds free.</param>
public readonly record struct NativeHeapUsage(long InUseBytes, long FreeBytes);

/// <summary>The C library's heap: its usage, and giving its free memory back to the system.</summary>
public static partial class NativeHeap
{
    /// <summary>Returns the heap's free memory to the system.</summary>
    public static void Trim()
    {
        if (!OperatingSystem.IsLinux()) return;
        try { _ = MallocTrim(0); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }

    /// <summary>The heap's usage, or <c>null</c> where the C library doesn't report it.</summary>
    public static NativeHeapUsage? Usage()
    {
        if (!OperatingSystem.IsLinux()) return null;
        try
        {
            var info = MallInfo2();
            return new NativeHeapUsage((long)(info.uordblks + info.hblkhd), (long)info.fordblks);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MallInfo
    {
        public nuint arena, ordblks, smblks, hblks, hblkhd, usmblks, fsmblks, uordblks, fordblks, keepcost;
    }

    [LibraryImport("libc.so.6", EntryPoint = "malloc_trim")]
    private static partial int MallocTrim(nuint pad);

    [LibraryImport("libc.so.6", EntryPoint = "mallinfo2")]
    private static partial MallInfo MallInfo2();
}
