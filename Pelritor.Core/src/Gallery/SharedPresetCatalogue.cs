using System.Text.RegularExpressions;
using Pelritor.Core.Presets;

namespace Pelritor.Core.Gallery;

/// <summary>
/// The kinds of behaviour a preset can have that affect the files it is used on,
/// the colour-coded legend in the preset browser, and the reason a shared preset
/// needs confirming before it is installed.
/// </summary>
public static class SharedPresetWarnings
{
    /// <summary>
    /// Changes the files it is used on irreversibly.
    /// </summary>
    public const string High = "high";

    /// <summary>
    /// Changes the files it is used on.
    /// </summary>
    public const string Medium = "medium";

    /// <summary>
    /// Worth knowing, but changes no file.
    /// </summary>
    public const string Info = "info";

    /// <summary>
    /// Every warning a preset can carry, which are the codes
    /// <see cref="SharedPresetCatalogue"/> computes, and <b>the order the preset
    /// browser shows them in</b>, which runs from <see cref="High"/> down to
    /// <see cref="Info"/>.
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string Severity, string Description)> All =
    [
        ("replaces_original", High, "Replaces the original files: the result takes their place and the originals go to the Recycle Bin / Trash."),
        ("trashes_original", High, "Moves the original files to the Recycle Bin / Trash once their result in another format is complete."),
        ("moves_original", High, "Moves the original files into a folder instead of copying them."),
        ("overwrites_existing", Medium, "Overwrites a file that already has the result's name instead of adding a number."),
        ("copies_to_folder", Medium, "Copies files into a folder; you choose the folder after installing."),
        ("edits_metadata", Medium, "Writes metadata fields into the files it converts."),
        ("fixed_edits", Medium, "Draws the same marks, hidden areas, background or clip into every file it converts."),
        ("strips_metadata", Info, "Removes metadata (such as camera details, dates or location) from the files it converts."),
        ("uses_translate_model", Info, "Translates with a particular AI model, which you may need to download in Ollama.")
    ];

    /// <summary>
    /// The severity of a warning code.
    /// </summary>
    /// <param name="code">One of <see cref="All"/>' codes.</param>
    /// <returns><see cref="High"/>, <see cref="Medium"/> or <see cref="Info"/>.</returns>
    public static string SeverityOf(string code) =>
        All.FirstOrDefault(w => w.Code == code).Severity;

    /// <summary>
    /// The behaviours a preset has that affect the files it is used on, in the
    /// order <see cref="All"/> holds them, each with the ids of the member presets
    /// that have it.
    /// </summary>
    public static IReadOnlyList<PresetCheckWarning> Of(IEnumerable<Preset> presets)
    {
        var found = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        foreach (Preset preset in presets)
        {
            foreach (string code in Codes(preset))
            {
                if (!found.TryGetValue(code, out List<string>? owners))
                {
                    found[code] = owners = [];
                }

                owners.Add(preset.Id);
            }
        }

        return [.. All.Where(w => found.ContainsKey(w.Code))
            .Select(w => new PresetCheckWarning(w.Code, w.Severity, w.Description, found[w.Code]))];
    }

    /// <summary>
    /// The codes one preset has, so each behaviour is named once however many of a
    /// pack's presets have it.
    /// </summary>
    public static IEnumerable<string> Codes(Preset preset)
    {
        if (preset.IsGroup)
        {
            yield break;
        }

        OutputRule output = preset.Output;
        if (output.ReplaceOriginal)
        {
            yield return "replaces_original";
        }

        if (output.TrashOriginalAfterConvert)
        {
            yield return "trashes_original";
        }

        if (preset.IsCopyToFolder && output.MoveInsteadOfCopy)
        {
            yield return "moves_original";
        }

        if (output.Conflict == ConflictPolicy.Overwrite)
        {
            yield return "overwrites_existing";
        }

        if (preset.IsCopyToFolder)
        {
            yield return "copies_to_folder";
        }

        if (preset.Metadata is { Set.Count: > 0 })
        {
            yield return "edits_metadata";
        }

        if ((preset.Image.HasAnnotations || preset.Image.HidesAreas || preset.Image.AddsBackdrop)
            || (preset.Media.Clip is { Parts.Count: > 0 }))
        {
            yield return "fixed_edits";
        }

        bool stripsMetadata = !preset.Image.KeepMetadata || preset.Pdf.RemoveMetadata || preset.Media.RemoveMetadata
            || preset.Metadata is { Remove.Count: > 0 } or { RemoveLocation: true } or { RemoveAll: true };
        if (stripsMetadata)
        {
            yield return "strips_metadata";
        }

        if (preset.Translate.Enabled && !string.IsNullOrWhiteSpace(preset.Translate.Model))
        {
            yield return "uses_translate_model";
        }
    }
}

/// <summary>
/// The checks on a shared preset before sharing it, and on a marketplace
/// listing's own text, which are the same safety questions asked of two kinds
/// of file: is this something the author can defend, and what could it do to
/// somebody's files?
///
/// Nothing here reads or writes a file of the user's; these classify
/// description text a marketplace entry carries and never run shell commands
/// or execute a preset. A listing's text with a hidden link or a path of one of
/// the author's folders is held back, so the rules are conservative on purpose:
/// they guard a marketplace of strangers' text, not a format Pelritor must carry.
/// </summary>
internal static partial class SharedText
{
    /// <summary>
    /// The links a listing's text may carry: Pelritor's own site and the author's
    /// repositories, and nothing else.
    ///
    /// Matching is a case-insensitive prefix match on the text from where a link
    /// starts, so `https://pelritor.sh/account` and `https://github.com/SolvaTor/...`
    /// are allowed while `https://pelritor.sh.evil.com/` is not accepted as a bare
    /// `pelritor.sh` host string.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedUrls =
    [
        "https://pelritor.sh/",
        "https://github.com/SolvaTor/"
    ];

    /// <summary>
    /// The first character in <paramref name="text"/> a listing's text must not
    /// have, named for the reason and what to say instead, or null.
    /// </summary>
    public static (string Key, string Reason)? Common(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsControl(c))
            {
                return ("text.character", "has a control character");
            }

            if (c is '\u200B' or '\u200C' or '\u200D' or '\u200E' or '\u200F' or '\u2060' or '\uFEFF'
                || (c is >= '\u202A' and <= '\u202E') || (c is >= '\u2066' and <= '\u2069'))
            {
                return ("text.character", "has an invisible or direction-changing character");
            }

            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                i++;
                continue;
            }

            if (char.IsSurrogate(c))
            {
                return ("text.character", "is not valid text");
            }
        }

        foreach (Match match in Link().Matches(text))
        {
            string rest = text[match.Index..];
            if (!AllowedUrls.Any(allowed => rest.StartsWith(allowed, StringComparison.OrdinalIgnoreCase)))
            {
                return ("text.url", "has a link (only links to pelritor.sh are allowed)");
            }
        }

        if (PersonalPath().IsMatch(text))
        {
            return ("text.personal_path", "has a path of a computer's folders (C:\\Users\\…, /home/…)");
        }

        return null;
    }

    /// <summary>
    /// Anything that could be a link to somewhere other than the listing, in
    /// any of the forms a page in HTML will turn into one.
    /// </summary>
    [GeneratedRegex(
        @"(?i)(\b[a-z][a-z0-9+.\-]*://|\bwww\.|\bmailto:|\bfile:|\b[a-z0-9._%+\-]+@[a-z0-9.\-]+\.[a-z]{2,}\b)",
        RegexOptions.CultureInvariant)]
    private static partial Regex Link();

    /// <summary>
    /// A path of one of the author's own or somebody else's files: `C:\...`, a
    /// UNC `\\host\share`, or a `/Users/...`, `/home/...`, `/private/...` and so
    /// on the step places its prefix after. A conservative list, because what it
    /// buys is the listing not pointing at somebody else's disk.
    /// </summary>
    [GeneratedRegex(@"(?i)(\b[a-z]:[\\/]|\\\\[^\\\s]|(^|[\s""'(=])/(home|users|root|mnt|media|volumes|private|var|tmp|etc)\b|(^|[\s""'(=])~[\\/]|%[a-z_]+%|\$home\b|\$\{?env|\\users\\)", RegexOptions.CultureInvariant)]
    private static partial Regex PersonalPath();

    /// <summary>The letters, digits, '-', '_' and '.' a listing name's id is under, or a lone '*'.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._\-]*$|^\*$", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();

    /// <summary>The id if it is one, otherwise the problem with it.</summary>
    public static string? Id(string text) => IdPattern().IsMatch(text) ? null : "may only have letters, digits, '-', '_' and '.'";

    /// <summary>A preset name String key Pelritor itself defines.</summary>
    [GeneratedRegex(@"^(preset|profile|group|tool)\.[a-z0-9_.]+$", RegexOptions.CultureInvariant)]
    private static partial Regex NameKeyPattern();

    /// <summary>The problem with a name key that is not one of the App's.</summary>
    public static string? NameKey(string text) =>
        NameKeyPattern().IsMatch(text) ? null : "is not a name key of Pelritor's";

    /// <summary>An extension with no dot, as an input rule lists one: 'jpeg'.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_\-~]*$", RegexOptions.CultureInvariant)]
    private static partial Regex ExtensionPattern();

    /// <summary>The problem with an extension in the listing's one.</summary>
    public static string? Extension(string text) =>
        ExtensionPattern().IsMatch(text) ? null : "is not a file extension";

    /// <summary>A `#RGB` or `#RRGGBB` colour Pelritor's settings and overlays use, case-insensitive.</summary>
    [GeneratedRegex(@"^#([0-9A-Fa-f]{3}|[0-9A-Fa-f]{6})$", RegexOptions.CultureInvariant)]
    private static partial Regex HexPattern();

    /// <summary>The problem with a text's background colour that is not a colour.</summary>
    public static string? HexColour(string text) =>
        HexPattern().IsMatch(text) ? null : "is not a colour like #RRGGBB";

    /// <summary>The problem with the background colour a preset can give a newly-joined PDF's pages, or null if it is a colour or "transparent".</summary>
    public static string? JoinBackground(string text) =>
        text == "transparent" ? null : HexColour(text);

    /// <summary>The problem with a preset's page range if it is not one Pelritor can make use of.</summary>
    public static string? PageRange(string text) =>
        Conversion.PageRange.Check(text, null).IsValid ? null : "is not a page range like 1-3,5";

    /// <summary>One or more language codes joined by '+': lower-case 'eng', or 'chi_sim' for Tesseract's variants.</summary>
    [GeneratedRegex(@"^[a-z]{3}(_[a-z]{3,4})?(\+[a-z]{3}(_[a-z]{3,4})?){0,5}$", RegexOptions.CultureInvariant)]
    private static partial Regex OcrPattern();

    /// <summary>The problem with a preset's OCR languages that are not ones Tesseract can load.</summary>
    public static string? OcrLanguages(string text) =>
        OcrPattern().IsMatch(text) ? null : "is not a list of OCR languages like eng or chi_sim+eng";

    /// <summary>The problem with a preset's spoken language that is not one Whisper knows.</summary>
    public static string? SpokenLanguage(string text) =>
        text == "auto" || WhisperLanguages.Find(text) is not null
            ? null
            : "is not a spoken language Pelritor knows";

    /// <summary>An ISO language code as the Application writes one: lower-case, optionally 'pt-BR' or 'en_NZ'-shaped.</summary>
    [GeneratedRegex(@"^(auto|[a-z]{2,3}([_\-][A-Za-z]{2,4})?)$", RegexOptions.CultureInvariant)]
    private static partial Regex LanguagePattern();

    /// <summary>The problem with a preset's language that is not a language code.</summary>
    public static string? LanguageCode(string text) =>
        LanguagePattern().IsMatch(text) ? null : "is not a language code like en or pt-BR";

    /// <summary>A model id as the Application knows one: a product name plus its variants, letters, digits and '._-'.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._\-]{0,79}$", RegexOptions.CultureInvariant)]
    private static partial Regex ModelPattern();

    /// <summary>The problem with a preset's model ids that are not model ids the Application runs.</summary>
    public static string? ModelId(string text) =>
        ModelPattern().IsMatch(text) ? null : "is not a model id";

    /// <summary>A model as Ollama names one at https://ollama.com/search: a name with variants and channels, '-', '_', '.', '/' and ':'.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._:/\-]{0,99}$", RegexOptions.CultureInvariant)]
    private static partial Regex OllamaPattern();

    /// <summary>The problem with a model name that Ollama would not run a model under.</summary>
    public static string? OllamaModel(string text) =>
        OllamaPattern().IsMatch(text) && !text.Contains("//", StringComparison.Ordinal)
            ? null
            : "is not a model name like llama3.1:8b";

    /// <summary>The problem with a metadata field that is not a path in Pelritor's grammar.</summary>
    public static string? MetadataField(string text) =>
        MetadataEdits.IsFieldKey(text) ? null : "is not a metadata field like XMP-dc:Title";

    /// <summary>Whether a metadata field a preset would set or clear is a personal-data one.</summary>
    public static bool IsPersonalField(string field) => PersonalField().IsMatch(field);

    /// <summary>
    /// A word anywhere in a field name that names a person, a place or how to
    /// reach one, whatever it is mixed with: EXIF's camera 'Artist' names the
    /// photographer, XMP's 'xmpRights:WebStatement' names the rights holder,
    /// and IPTC's 'Location' is the place something was photographed.
    /// </summary>
    [GeneratedRegex(
        @"(?i)(author|artist|creator|copyright|rights|by-?line|owner|credit|contact|e-?mail|phone|address|gps|latitude|longitude|altitude|location|city|country|province)",
        RegexOptions.CultureInvariant)]
    private static partial Regex PersonalField();

    /// <summary>The problem with a preset's video frame if it is neither a crop nor 'auto'.</summary>
    public static string? CropFrame(string text) =>
        text.Length == 0 || VideoCrop.Crops(text) ? null : "is not a frame like 16:9 or auto";

    /// <summary>Characters no file's name may have on Windows, which is the strictest system Pelritor runs on.</summary>
    private static readonly char[] Unsafe = ['\\', '/', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>A '{placeholder}' and what is inside its braces, which two rules tell apart.</summary>
    [GeneratedRegex(@"\{([^{}]*)\}", RegexOptions.CultureInvariant)]
    private static partial Regex Braces();

    /// <summary>The problem with a preset's output name pattern if it is not one a file system will take.</summary>
    public static string? FileNamePattern(string text)
    {
        foreach (Match brace in Braces().Matches(text))
        {
            if (!SharedPresetRules.Placeholders.Contains(brace.Groups[1].Value.ToLowerInvariant()))
            {
                return $"has an unknown placeholder {brace.Value} (use {string.Join(", ", SharedPresetRules.Placeholders.Select(p => "{" + p + "}"))})";
            }
        }

        string stripped = Braces().Replace(text, "");
        if (stripped.Contains('{') || stripped.Contains('}'))
        {
            return "has an unclosed placeholder";
        }

        if (text.Contains(".."))
        {
            return "may not have '..'";
        }

        return text.IndexOfAny(Unsafe) >= 0 ? "may not have \\ / : * ? \" < > |" : null;
    }

    /// <summary>The problem with a rule's replace text if it has file-name separators in it.</summary>
    public static string? RenameReplace(string text) =>
        text.IndexOfAny(Unsafe) >= 0 ? "may not have \\ / : * ? \" < > |" : null;
}
