using System.Text.RegularExpressions;

namespace Pelritor.App.Services;

/// <summary>
/// Presents the product under its distribution name, without changing the code.
///
/// Only three resources keep the old name: the license text, the origin title
/// and the origin description. They speak about the source project and must not
/// be renamed.
///
/// In every other text the standalone project name becomes the name of this
/// build. Paths, file names and dotted identifiers are left alone.
///
/// In Turkish the suffix after the name follows the sound of the new name, so
/// the suffixes written for the old name are adjusted afterwards.
/// </summary>
internal static partial class ProductName
{
    private static readonly HashSet<string> OriginalProject = new(StringComparer.Ordinal)
    {
        "about.license",
        "about.origin_title",
        "about.origin_text",
    };

    private static readonly (string Old, string New)[] ConvertSuffixes =
    {
        ("'nin", "'in"),
        ("'yi", "'i"),
        ("'ye", "'e"),
        ("'den", "'ten"),
        ("'de", "'te"),
        ("'yle", "'le"),
    };

    private static readonly (string Old, string New)[] TurnoSuffixes =
    {
        ("'nin", "'nun"),
        ("'yi", "'yu"),
        ("'ye", "'ya"),
        ("'den", "'dan"),
        ("'de", "'da"),
        ("'yle", "'yla"),
    };

    /// <summary>
    /// Standalone project name, not part of a longer word, a path or a dotted name.
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}_/\\.@-])Pelritor(?![\p{L}\p{N}_/\\]|\.[\p{L}\p{N}])")]
    private static partial Regex Word();

    /// <summary>
    /// Copies the strings and replaces the project name in the translated texts.
    /// Everything else is copied unchanged.
    ///
    /// The name given in the strings wins; <paramref name="fallbackName"/> is only
    /// used where the strings carry none.
    /// </summary>
    public static Dictionary<string, string> Apply(
        string language,
        IReadOnlyDictionary<string, string> strings,
        string? fallbackName = null)
    {
        var name = strings.TryGetValue("app.name", out var chosen) && chosen.Length > 0 ? chosen : fallbackName ?? "Turno";
        var result = new Dictionary<string, string>(strings.Count, StringComparer.Ordinal);

        foreach (var (key, value) in strings)
        {
            result[key] = OriginalProject.Contains(key) || !value.Contains("Pelritor", StringComparison.Ordinal)
                ? value
                : Replace(language, value, name);
        }

        return result;
    }

    /// <summary>
    /// Replaces the standalone project name. Where the name is followed by a
    /// hyphen, the spaces in the new name become hyphens as well.
    /// </summary>
    internal static string Replace(string language, string text, string name)
    {
        var compound = name.Replace(' ', '-');
        var replaced = Word().Replace(text, match =>
        {
            var after = match.Index + match.Length;
            return after < text.Length && text[after] == '-' ? compound : name;
        });

        return language == "tr" ? FixTurkish(replaced, name) : replaced;
    }

    /// <summary>
    /// Adjusts the suffixes after the name to the sound of its ending.
    /// </summary>
    private static string FixTurkish(string text, string name)
    {
        var suffixes = name.Equals("Turno", StringComparison.Ordinal)
            ? TurnoSuffixes
            : name.EndsWith("Convert", StringComparison.Ordinal)
                ? ConvertSuffixes
                : null;

        if (suffixes is null)
        {
            return text;
        }

        foreach (var (old, replacement) in suffixes)
        {
            text = text.Replace(name + old, name + replacement, StringComparison.Ordinal);
        }

        return text;
    }
}
