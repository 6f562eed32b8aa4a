namespace Pelritor.Platform.Linux;

/// <summary>
/// Canonical Linux integration identities.
/// </summary>
internal static class LinuxProductIdentity
{
    /// <summary>
    /// XDG desktop entry id / launcher identifier (XDG Desktop Entry
    /// Specification). Must match the installed file that declares it.
    /// </summary>
    internal const string DesktopId = "com.daldatro.hexfile";

    /// <summary>Desktop entry file name used for the integration.</summary>
    internal const string IntegrationFileName = "hexfile.desktop";

    /// <summary>Thunar custom action id.</summary>
    internal const string ThunarActionId = "hexfile-convert";

    /// <summary>Ownership marker written into managed desktop entries only.</summary>
    internal const string ManagedMarker = "X-HexFile-Managed=true";
}
