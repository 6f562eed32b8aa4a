/*
 * Turns the update comment embedded in a release body into a note holding an update level and
 * per-language summary rows, and gathers such notes across the versions an upgrade skips. Parse
 * scans the body once, and LanguageOf maps each comment key onto a registry language. Between
 * filters and orders the releases by version through UpdateService and parses each one. Highest
 * reduces the resulting range to its strictest level, and In picks the rows for the display
 * language. Nothing is stored between calls.
 */
namespace Pelritor.App.Services;

/// <summary>
/// One release's user-visible change note: its version, its update level and
/// the summary rows per interface language.
///
/// Version is the tag WITHOUT its leading v; Level drives the required/
/// optional/recommended header; Summary is the language→rows map (the keys of
/// LocalizationService.Languages). A language without rows falls back to
/// English; a note with neither yields no rows.
/// </summary>
public sealed record ReleaseNote(string Version, UpdateLevel Level, IReadOnlyDictionary<string, IReadOnlyList<string>> Summary)
{
    /// <summary>The summary rows in <paramref name="language"/> — the English rows
    /// when that language has none, empty when neither is present.</summary>
    public IReadOnlyList<string> In(string language) =>
        Summary.TryGetValue(language, out var rows) ? rows
        : Summary.TryGetValue("en", out var en) ? en
        : Array.Empty<string>();
}

/// <summary>
/// Reads the <c>&lt;!-- update ... --&gt;</c> comment of a release's body into a
/// <see cref="ReleaseNote"/>. Each line of the comment is "key: value", where the
/// key is "level" or a language code.
/// NEVER throws: a missing body / missing comment / unknown level yields the
/// default note (recommended, no summary).
/// </summary>
public static class ReleaseNotes
{
    /// <summary>
    /// Matched ordinally, so the marker's case must match exactly; its length is skipped when the
    /// comment content is sliced out.
    /// </summary>
    private const string Start = "<!-- update";

    /// <summary>The release's note, parsed from its body (default note
    /// when the body carries no comment).</summary>
    public static ReleaseNote Parse(string version, string? body)
    {
        var level = UpdateLevel.Recommended;
        // Keys come from LanguageOf, so "EN" and "en" lines both collect under the registry key
        // "en".
        var summary = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        // A null body yields -1, so it is treated the same as a body without the comment.
        var start = body?.IndexOf(Start, StringComparison.Ordinal) ?? -1;
        // The terminator is searched from the marker onward, so a "-->" earlier in the body cannot
        // end the comment.
        var end = start < 0 ? -1 : body!.IndexOf("-->", start, StringComparison.Ordinal);
        // Holds only when both marker and terminator were found, because a missing marker forces
        // end to -1 as well.
        if (end > start)
        {
            // For "<!-- update\nlevel: required\nen: Faster\n-->" this yields "\nlevel:
            // required\nen: Faster\n"; the Trim calls below strip any '\r' left over from CRLF
            // line endings.
            var content = body![(start + Start.Length)..end];
            foreach (var raw in content.Split('\n'))
            {
                var colon = raw.IndexOf(':');
                // Skips lines with no colon or an empty key; only the first colon splits, so "en:
                // Fix: crash" gives the key "en" and the value "Fix: crash".
                if (colon <= 0)
                    continue;
                // the key is "level" or a language code ("zh" — flattened from
                // zh-CN — or a registry key such as "en"); everything else ignored
                var key = raw[..colon].Trim().ToLowerInvariant();
                var value = raw[(colon + 1)..].Trim();
                // Empty values are ignored, so "en:" adds no row and "level:" leaves the level
                // unchanged.
                if (value.Length == 0)
                    continue;
                // The last level line wins, and an unrecognised value sets the level back to
                // Recommended even after an earlier "required".
                if (key == "level")
                    level = value.ToLowerInvariant() switch
                    {
                        "required" => UpdateLevel.Required,
                        "optional" => UpdateLevel.Optional,
                        _ => UpdateLevel.Recommended,
                    };
                else if (LanguageOf(key) is { } language)
                {
                    // each line of a language adds one summary row
                    if (!summary.TryGetValue(language, out var rows))
                        summary[language] = rows = [];
                    // Rows keep the order of their lines in the comment.
                    rows.Add(value);
                }
            }
        }

        return new ReleaseNote(version, level,
            summary.ToDictionary(p => p.Key, p => (IReadOnlyList<string>)p.Value));
    }

    /// <summary>The comment's language key → the registry's key for that
    /// language ("zh" → "zh-CN", otherwise the <see cref="LocalizationService.Languages"/>
    /// key matching case-insensitively, or null).</summary>
    private static string? LanguageOf(string key) =>
        key == "zh" ? "zh-CN"   // flattened zh-CN
        : LocalizationService.Languages.FirstOrDefault(
            l => l.Code.Equals(key, StringComparison.OrdinalIgnoreCase)).Code;

    /// <summary>
    /// All known releases, folded into the history the upgrade skips: those newer
    /// than <paramref name="current"/> and not newer than <paramref name="latest"/>
    /// (the release being upgraded TO), newest first, each carrying its own
    /// <see cref="ReleaseNote"/>.
    /// </summary>
    public static IReadOnlyList<ReleaseNote> Between(IEnumerable<(string Version, string? Body)> releases, string current, string latest)
    {
        // The parsed target is the inclusive upper bound (<=), so the release being upgraded to
        // contributes its own note.
        UpdateService.TryParse(latest, out var newest);
        // Releases whose version does not parse drop out in the filter; tags parsing to the same
        // version collapse into one group whose first body is used, and the note's version is
        // rebuilt from the parsed value with three components.
        return releases
            .Where(r => UpdateService.IsNewer(r.Version, current)
                && UpdateService.TryParse(r.Version, out var v) && v <= newest)
            .Select(r => (V: UpdateService.TryParse(r.Version, out var v) ? v : new Version(), r.Version, r.Body))
            .GroupBy(r => r.V)                          // one note per parsed version
            .OrderByDescending(g => g.Key)
            .Select(g => Parse(g.Key.ToString(3), g.First().Body))
            .ToList();
    }

    /// <summary>The level of a range of notes — the strictest of them.</summary>
    public static UpdateLevel Highest(IReadOnlyList<ReleaseNote> notes) =>
        notes.Count == 0 ? UpdateLevel.Recommended : notes.Max(n => n.Level);
}
