using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Pelritor.App.Services;
using Pelritor.Setup.Platform;

namespace Pelritor.Setup;

/// <summary>
/// The installer's translations, read from the JSON files embedded in the assembly, with
/// English as the fallback.
/// </summary>
public sealed class SetupTexts
{
    /// <summary>
    /// Only languages with an embedded translation file are offered.
    /// </summary>
    public static IReadOnlyList<(string Code, string Label)> Languages { get; } =
        AppLanguages.All.Where(l => typeof(SetupTexts).Assembly
            .GetManifestResourceInfo("i18n." + l.Id + ".json") != null).ToList();

    public string Language { get; private set; } = "en";
    public event System.EventHandler? LanguageChanged;

    private Dictionary<string, string> _current;
    private readonly Dictionary<string, string> _english = Load("en");

    public SetupTexts(string language)
    {
        // English stands in until SetLanguage finishes, so the indexer never reads a null
        // dictionary.
        _current = _english;
        SetLanguage(language);
    }

    /// <summary>One string, with the English text as the last resort and the key itself if
    /// even that is missing — a visible gap a translator can find, never a blank.</summary>
    public string this[string key] =>
        _current.TryGetValue(key, out var value) ? value
        : _english.TryGetValue(key, out var fallback) ? fallback : key;

    /// <summary>Formats a localised string that carries placeholders.</summary>
    public string Format(string key, params object[] args)
    {
        // A translation whose placeholders don't fit the arguments throws here, so the unformatted
        // text is shown instead of failing.
        try { return string.Format(CultureInfo.InvariantCulture, this[key], args); }
        catch (System.FormatException) { return this[key]; }
    }

    /// <summary>Switches the interface, remembers the code and tells every listener.</summary>
    public void SetLanguage(string language)
    {
        Language = Resolve(language, static () => NativeMethods.UiLanguage());
        _current = Language == "en" ? _english : Load(Language);
        LanguageChanged?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>
    /// The strings as XAML resources, under the same key in every language. Every English
    /// key is published too, so a key the current language lacks still has a value.
    /// </summary>
    public void Publish(IResourceDictionary resources)
    {
        // English keys come first and Distinct drops the repeats, so each key is published once
        // with the value the indexer gives it.
        var entries = _english.Keys.Concat(_current.Keys).Distinct()
            .Select(key => new KeyValuePair<object, object?>(key, this[key]));
        // A concrete ResourceDictionary takes every entry in one SetItems call; any other
        // dictionary is filled one key at a time.
        if (resources is ResourceDictionary dictionary)
            dictionary.SetItems(entries);
        else
            foreach (var (key, value) in entries)
                resources[key] = value;
    }

    /// <summary>
    /// A setting's value as a language the installer ships. Blank or "auto" follows the
    /// system, and English is used when nothing matches.
    /// </summary>
    public static string Resolve(string? setting, System.Func<string> uiLanguage)
    {
        if (!string.IsNullOrWhiteSpace(setting) && !setting.Equals("auto",
                System.StringComparison.OrdinalIgnoreCase))
            if (Match(setting) is { } preferred)
                return preferred;
        return Match(uiLanguage()) ?? "en";
    }

    private static string? Match(string name)
    {
        var tag = name.Trim().Replace('_', '-');
        // Underscore forms are rewritten to hyphens first, so a system tag like "zh_CN" and the
        // bare "zhcn" both reach "zh-CN" before any comparison.
        if (tag.Equals("zhcn", System.StringComparison.OrdinalIgnoreCase)) tag = "zh-CN";

        // An exact match of the tag comes first, then the fitting Portuguese variant.
        foreach (var (code, _) in Languages)
            if (tag.Equals(code, System.StringComparison.OrdinalIgnoreCase)) return code;
        // This runs before the base-language match, so a Portuguese tag gets its variant rather
        // than whichever "pt" code happens to be listed first.
        if (AppLanguages.PortugueseVariant(tag) is { } portuguese) return portuguese;

        // Traditional Chinese tags ask for Traditional; any other Chinese tag falls through
        // to the match on the base language below.
        if (AppLanguages.IsTraditionalChinese(tag)) return "zh-TW";

        // Only the part before the first hyphen counts here; "de-AT" matches the first shipped
        // code whose base is "de", in the order of Languages.
        var baseCode = tag.Split('-')[0];
        foreach (var (code, _) in Languages)
            if (code.Split('-')[0].Equals(baseCode, System.StringComparison.OrdinalIgnoreCase)) return code;
        return null;
    }

    /// <summary>Reads an embedded translation file; a missing one yields an empty set.</summary>
    internal static Dictionary<string, string> Load(string code)
    {
        using var stream = typeof(SetupTexts).Assembly
            .GetManifestResourceStream("i18n." + code + ".json");
        if (stream is null) return new();
        using var document = JsonDocument.Parse(stream);
        // Only string values are kept; numbers, arrays and nested objects in the file are skipped.
        return document.RootElement.EnumerateObject()
            .Where(p => p.Value.ValueKind == JsonValueKind.String)
            .ToDictionary(p => p.Name, p => p.Value.GetString() ?? "");
    }
}
