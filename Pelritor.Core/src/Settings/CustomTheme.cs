/*
 * Loads an optional theme.json of light and dark colour overrides and reduces it to recognised
 * colour names with valid hex values. Load checks that the file exists and its size, deserializes
 * it through the source-generated JSON context, and passes each palette through Clean. It returns
 * null whenever nothing usable remains, so callers keep the built-in colours. Every rejection is
 * logged as a warning rather than thrown.
 */
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Pelritor.Core.Settings;

/// <summary>A user's own colours, layered over the built-in light or dark palette.</summary>
/// <remarks>
/// <para>The file holds two objects keyed "light" and "dark", each a colour name to "#RRGGBB"
/// or "#AARRGGBB". Only the colours you name are overridden; a custom palette never has to
/// carry all nine. Colours it doesn't know (a name typo, eg "surfce") and values that aren't
/// hex are skipped rather than failing the load.</para>
/// </remarks>
public sealed partial class CustomTheme
{
    /// <summary>The theme file's name.</summary>
    public const string FileName = "theme.json";

    /// <summary>The largest file Pelritor will read.</summary>
    public const long MaxBytes = 64 * 1024;

    /// <summary>The colour names a palette can set.</summary>
    public static readonly IReadOnlyList<string> Keys = ["page", "surface", "surfaceAlt", "border", "text", "textSecondary", "danger", "success", "warning"];

    /// <summary>
    /// The pattern is anchored and needs exactly six or eight hex digits after '#': "#1E1E1E" and
    /// "#801E1E1E" pass, while "#FFF" and "1E1E1E" are rejected.
    /// </summary>
    [GeneratedRegex("^#([0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$")]
    private static partial Regex HexColor();

    public Dictionary<string, string> Light { get; set; } = new();
    public Dictionary<string, string> Dark { get; set; } = new();

    /// <summary>True when neither palette would change anything.</summary>
    public bool IsEmpty => Light.Count == 0 && Dark.Count == 0;

    /// <summary>Reads theme.json from a directory; null if there isn't one, it's too big, or it can't be read.</summary>
    /// <remarks>A bad theme file falls back to the built-in colours.</remarks>
    public static CustomTheme? Load(string directory, ILogger? log = null)
    {
        log ??= NullLogger.Instance;
        var path = Path.Combine(directory, FileName);
        var file = new FileInfo(path);
        if (!file.Exists) return null;
        // A missing file returns null without a warning, but an oversized one is reported; the
        // size is checked before the file is opened, so a large file is never read.
        if (file.Length > MaxBytes) { log.LogWarning("Custom theme {Path} is larger than {Max} bytes; using the built-in colours", path, MaxBytes); return null; }
        CustomTheme? theme;
        // Only JSON, I/O and access errors become a warning and a null result; any other exception
        // still reaches the caller.
        try
        {
            using var stream = File.OpenRead(path);
            theme = JsonSerializer.Deserialize(stream, PelritorJsonContext.Default.CustomTheme);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { log.LogWarning(ex, "Custom theme {Path} could not be read; using the built-in colours", path); return null; }
        // Clean also accepts a null palette, as when the JSON sets one to null, so after this step
        // both palettes are non-null.
        if (theme is not null) { theme.Light = Clean(theme.Light, "light", path, log); theme.Dark = Clean(theme.Dark, "dark", path, log); }
        if (theme is null || theme.IsEmpty) { log.LogWarning("Custom theme {Path} sets no colours Pelritor can use (expected \"light\"/\"dark\" objects of #RRGGBB values)", path); return null; }
        return theme;
    }

    /// <summary>Keeps only this app's colour names, with canonical case, and only values it can parse; everything else is dropped with a warning.</summary>
    private static Dictionary<string, string> Clean(Dictionary<string, string>? colors, string variant, string path, ILogger log)
    {
        var clean = new Dictionary<string, string>();
        foreach (var (name, value) in colors ?? new())
        {
            // Names match case-insensitively but are stored under the spelling in Keys, so
            // "TextSecondary" becomes "textSecondary"; if two spellings of one name appear, the
            // later value wins.
            var key = Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            if (key is null) { log.LogWarning("Custom theme {Path}: unknown colour {Variant}.{Name} ignored", path, variant, name); continue; }
            if (value is null || !HexColor().IsMatch(value)) { log.LogWarning("Custom theme {Path}: {Variant}.{Name} is not #RRGGBB or #AARRGGBB, ignored", path, variant, name); continue; }
            clean[key] = value;
        }
        return clean;
    }
}
