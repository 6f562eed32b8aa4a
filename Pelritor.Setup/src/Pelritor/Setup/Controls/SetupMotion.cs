using System.Runtime.InteropServices;

namespace Pelritor.Setup.Controls;

/// <summary>
/// Whether the setup animates: off when Windows is told to show no animations
/// (Settings, Accessibility, "Animation effects").
/// </summary>
public static partial class SetupMotion
{
    private const uint SPI_GETCLIENTAREAANIMATION = 0x1042;

    public static bool Enabled { get; } = !OperatingSystem.IsWindows()
        || !SystemParametersInfoW(SPI_GETCLIENTAREAANIMATION, 0, out var animate, 0) || animate;

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SystemParametersInfoW(uint action, uint param, [MarshalAs(UnmanagedType.Bool)] out bool value, uint winIni);
}
