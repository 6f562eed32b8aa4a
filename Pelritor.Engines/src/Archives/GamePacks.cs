/*
 * Maps each pack format to the marker file that identifies it. It then uses that marker to pick
 * either the given folder or the folder that ArchiveFiles.ContentRoot returns as the pack's root.
 */
using Pelritor.Core;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Archives;

/// <summary>
/// Recognition of game packages. A .mcpack, .mcaddon, .mcworld, .mctemplate and
/// .mrpack is a zip with the same shape, so one engine serves them all; only
/// the marker file differs.
/// </summary>
internal static class GamePacks
{
    /// <summary>File that identifies a pack of the given format.</summary>
    public static string? Marker(string format) => format switch
    {
        "mcpack" => "manifest.json",
        "mcworld" or "mctemplate" => "level.dat",
        "mrpack" => "modrinth.index.json",
        _ => null,
    };

    /// <summary>Pack formats, so the service can ask without naming them.</summary>
    public static readonly IReadOnlySet<string> Formats =
        new HashSet<string>(["mcpack", "mcaddon", "mcworld", "mctemplate", "mrpack"], StringComparer.OrdinalIgnoreCase);

    /// <summary>Folder that actually holds the pack, allowing for a single wrapper folder.</summary>
    public static string Root(string folder, string format)
    {
        var marker = Marker(format);
        // Formats with no marker, such as mcaddon, are never checked, so the folder comes back
        // unchanged.
        if (marker is null) return folder;
        if (File.Exists(Path.Combine(folder, marker))) return folder;

        var inner = ArchiveFiles.ContentRoot(folder);
        // The inner folder is used only when it differs from the outer one and holds the marker;
        // otherwise the original folder is returned.
        return inner != folder && File.Exists(Path.Combine(inner, marker)) ? inner : folder;
    }
}
