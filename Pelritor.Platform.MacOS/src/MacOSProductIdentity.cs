/*
 * Compile-time string constants naming the macOS bundle, services provider, service menu item and
 * managed marker key; callers embed these values when compiled.
 */
namespace Pelritor.Platform.MacOS;

internal static class MacOSProductIdentity
{
    internal const string BundleId = "com.example.hexfile";
    internal const string ServicesProviderClass = "HexFileServicesProvider";
    internal const string ServiceMenuItem = "Convert with Hex File";
    internal const string ManagedMarkerKey = "HexFileManaged";
}
