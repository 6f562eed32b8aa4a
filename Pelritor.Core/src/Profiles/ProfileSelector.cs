/*
 * Chooses the toolbar profile that a set of dropped files belongs to, and lists the formats those
 * files have. Select reduces the paths to their distinct extensions and tries profiles that are
 * not fallbacks, then fallbacks that list extensions, before falling back to CatchAll. With no
 * profiles at all, the result is null.
 */
using Pelritor.Core.Formats;

namespace Pelritor.Core.Profiles;

/// <summary>
/// The profile a selection of files counts as: the first profile that is not a fallback and knows every extension of the
/// selection, else the first fallback with extensions that knows them all, else the catch-all profile. An empty selection
/// goes straight to the catch-all profile.
/// </summary>
public static class ProfileSelector
{
    public static ToolbarProfile? Select(IReadOnlyList<ToolbarProfile> profiles, IEnumerable<string> filePaths)
    {
        // "PNG" and "png" count as one extension here, so each profile's Matches is asked about
        // each extension only once.
        var extensions = filePaths.Select(FormatRegistry.ExtensionOf).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (extensions.Count > 0)
        {
            var wanted = profiles.FirstOrDefault(p => !p.IsFallback && extensions.All(p.Matches))
                ?? profiles.FirstOrDefault(p => p.IsFallback && p.Extensions.Count > 0 && extensions.All(p.Matches));
            if (wanted is not null)
            {
                return wanted;
            }
        }
        return CatchAll(profiles);
    }

    /// <summary>The profile that takes anything: the first fallback with no extensions, else the first fallback,
    /// else the first profile.</summary>
    public static ToolbarProfile? CatchAll(IReadOnlyList<ToolbarProfile> profiles)
    {
        // Each step takes the first match in list order, so the order ProfileOrder keeps decides
        // between several catch-all fallbacks.
        return profiles.FirstOrDefault(p => p.IsFallback && p.Extensions.Count == 0)
            ?? profiles.FirstOrDefault(p => p.IsFallback)
            ?? profiles.FirstOrDefault();
    }

    /// <summary>The registry formats the files have, in the order they first appear — several only when the selection mixes them.</summary>
    public static IReadOnlyList<FileFormat> DetectFormats(IEnumerable<string> filePaths) =>
        filePaths.Select(FormatRegistry.Detect).OfType<FileFormat>().Distinct().ToList();
}
