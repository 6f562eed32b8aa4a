namespace Pelritor.Platform.Linux;

/// <summary>Whether the program runs as a native Wayland client rather than through XWayland.</summary>
public static class WaylandSupport
{
    /// <summary>A Wayland session with no X display to fall back on: windows there are Wayland
    /// surfaces, which the compositor places itself, so they can't be placed over an owner.</summary>
    public static bool NativeWaylandRequested { get; } = OperatingSystem.IsLinux()
        && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"))
        && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"));
}
