/*
 * Converts backdrop figures (outer contours with optional holes) into packed point and contour
 * arrays and passes them, with size, blur and opacity, to a native library through P/Invoke.
 * Flatten validates and flattens the geometry once. Create, Update and Destroy each force a
 * one-time DLL import resolver before reaching their native entry point, so the library is loaded
 * from the application base directory. Create yields the context handle that Update and Destroy
 * take.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Pelritor.Platform.Windows;

[SupportedOSPlatform("windows")]
internal static class WindowsCompositionBackdropNative {
    private const string Library = "HexFile.NativeBackdrop.Windows.dll";
    /// <summary>
    /// Lazy makes the resolver registration run at most once, because SetDllImportResolver throws
    /// if called twice for the same assembly; it must be forced before the first extern call binds.
    /// </summary>
    private static readonly Lazy<bool> ResolverRegistration = new(() => {
        NativeLibrary.SetDllImportResolver(typeof(WindowsCompositionBackdropNative).Assembly, ResolveLibrary);
        return true;
    });
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal readonly record struct Point(float X, float Y);
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal readonly record struct Contour(uint Start, uint Count, uint Figure, uint Flags);
    internal sealed record GeometryData(Point[] Points, Contour[] Contours);
    internal static string LibraryPath => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, Library));
    /// <summary>
    /// Returning default (zero) for any other name lets the runtime fall back to its normal library
    /// probing.
    /// </summary>
    private static IntPtr ResolveLibrary(string name, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath) =>
        string.Equals(name, Library, StringComparison.Ordinal)
            ? NativeLibrary.Load(
                LibraryPath, assembly, DllImportSearchPath.UseDllDirectoryForDependencies | DllImportSearchPath.System32)
            : default;
    internal static GeometryData Flatten(IReadOnlyList<BackdropContour> figures) {
        ArgumentNullException.ThrowIfNull(figures);
        List<Point> points = [];
        List<Contour> contours = [];
        // Totals are kept as long so the running sums cannot overflow before the limit check.
        long contourCount = 0;
        long pointCount = 0;
        foreach (BackdropContour figure in figures) {
            if (figure?.Points == null) throw new ArgumentException("Missing backdrop contour.", nameof(figures));
            // Each figure adds its outer contour plus one per hole, so a figure with two holes
            // adds 3.
            contourCount += 1u + (figure.Holes?.Count ?? 0);
            pointCount += figure.Points.Count;
            foreach (IReadOnlyList<BackdropPoint> hole in figure.Holes ?? Array.Empty<IReadOnlyList<BackdropPoint>>()) {
                if (hole == null) throw new ArgumentException("Missing backdrop hole.", nameof(figures));
                pointCount += hole.Count;
            }
            // Checked after every figure, so oversized input fails before the copy pass; the caps
            // are 64 contours and 65536 points overall.
            if (contourCount > 64 || pointCount > 65536) throw new ArgumentException("Backdrop geometry is too complex.", nameof(figures));
        }
        if (contourCount == 0) throw new ArgumentException("Backdrop geometry is empty.", nameof(figures));
        // The limits above make these int casts safe, and the exact capacity avoids list regrowth.
        points = new((int)pointCount);
        contours = new((int)contourCount);
        // Example: figure 0 with 4 points and one 3-point hole produces contours (0,4,0,0) and
        // (4,3,0,1).
        for (int index = 0; index < figures.Count; index++) {
            Copy(figures[index].Points, (uint)index, 0, ref points, ref contours);
            foreach (IReadOnlyList<BackdropPoint> hole in figures[index].Holes ?? Array.Empty<IReadOnlyList<BackdropPoint>>())
                Copy(hole, (uint)index, 1, ref points, ref contours);
        }
        return new([.. points], [.. contours]);
    }
    private static void Copy(IReadOnlyList<BackdropPoint> source,
        uint figure, uint flags, ref List<Point> points, ref List<Contour> contours) {
        if (source.Count < 3) throw new ArgumentException("Closed backdrop contour needs three points.");
        uint start = (uint)points.Count;
        foreach (BackdropPoint value in source) {
            // Coordinates must be finite and within ±32767 before narrowing to float.
            if (!double.IsFinite(value.X) || !double.IsFinite(value.Y) || Math.Abs(value.X) > 32767 || Math.Abs(value.Y) > 32767)
                throw new ArgumentException("Invalid backdrop point.");
            points.Add(new((float)value.X, (float)value.Y));
        }
        contours.Add(new(start, (uint)source.Count, figure, flags));
    }
    internal static int Create(IntPtr window, out IntPtr context) {
        _ = ResolverRegistration.Value;
        return CreateNative(window, out context);
    }
    /// <summary>
    /// Width and height must be 1 to 8192, blur 0 to 250, opacity 0 to 1; NaN and infinity are
    /// rejected.
    /// </summary>
    internal static void ValidateParameters(int width, int height, float blur, float opacity) {
        if (width < 1 || width > 8192) throw new ArgumentOutOfRangeException(nameof(width));
        if (height < 1 || height > 8192) throw new ArgumentOutOfRangeException(nameof(height));
        if (!float.IsFinite(blur) || blur < 0 || blur > 250) throw new ArgumentOutOfRangeException(nameof(blur));
        if (!float.IsFinite(opacity) || opacity < 0 || opacity > 1) throw new ArgumentOutOfRangeException(nameof(opacity));
    }
    internal static int Update(IntPtr context, int width, int height,
        float blur, float opacity, GeometryData geometry) {
        ValidateParameters(width, height, blur, opacity);
        ArgumentNullException.ThrowIfNull(geometry);
        _ = ResolverRegistration.Value;
        // Width and height convert implicitly from int to the float parameters of the native
        // signature.
        return UpdateNative(context, width, height, blur, opacity,
            geometry.Points, (uint)geometry.Points.Length,
            geometry.Contours, (uint)geometry.Contours.Length);
    }
    internal static int Destroy(IntPtr context) {
        // A zero handle returns 0 without loading the library.
        if (context == IntPtr.Zero) return 0;
        _ = ResolverRegistration.Value;
        return DestroyNative(context);
    }

    [DllImport(Library, EntryPoint = "HexBackdropCreate", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int CreateNative(IntPtr window, out IntPtr context);

    [DllImport(Library, EntryPoint = "HexBackdropUpdate", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int UpdateNative(IntPtr context, float width, float height,
        float blur, float opacity, [In] Point[] points, uint pointCount,
        [In] Contour[] contours, uint contourCount);

    [DllImport(Library, EntryPoint = "HexBackdropDestroy", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int DestroyNative(IntPtr context);
}
