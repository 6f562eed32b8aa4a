/*
 * The program's strings, read from the JSON tables embedded in the assembly
 * (Pelritor.App.Resources.Strings.<code>.json), with English as the fallback and the key itself
 * as the last resort. The current table is published into Application.Resources, so views read
 * every string as {DynamicResource key}; Pelritor.Setup.SetupTexts does the same for the setup.
 */
using System.Globalization;
using System.Text.Json;
using Avalonia.Controls;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;

namespace Pelritor.App.Services;

public sealed class LocalizationService : ILocalizer
{
    private const string ResourcePrefix = "Pelritor.App.Resources.Strings.";

    /// <summary>Only languages with an embedded table are offered.</summary>
    public static IReadOnlyList<(string Code, string Label)> Languages { get; } =
        AppLanguages.All.Where(l => typeof(LocalizationService).Assembly
            .GetManifestResourceInfo(ResourcePrefix + l.Id + ".json") != null).ToList();

    private static readonly Lazy<Dictionary<string, string>> English = new(() => Load("en"));

    private readonly UserDataStore _store;
    private Dictionary<string, string> _current;

    public LocalizationService(UserDataStore store)
    {
        _store = store;
        _current = English.Value;
        Language = Resolve(store.Settings.Language);
        _current = Language == "en" ? English.Value : Load(Language);
    }

    public string Language { get; private set; }

    public event EventHandler? LanguageChanged;

    public string this[string key] => Lookup(_current, key);

    public string Format(string key, params object?[] args)
    {
        // A translation whose placeholders don't fit the arguments shows unformatted.
        try { return string.Format(CultureInfo.CurrentCulture, this[key], args); }
        catch (FormatException) { return this[key]; }
    }

    /// <summary>Switches the interface language, stores it and tells every listener.</summary>
    public void SetLanguage(string? language)
    {
        _store.Settings.Language = language ?? "";
        _store.SaveSettings();
        Language = Resolve(language);
        _current = Language == "en" ? English.Value : Load(Language);
        ApplyCulture(Language);
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The strings as resources, under the same key in every language; every English key is
    /// published too, so a key the current language lacks still has a value.
    /// </summary>
    public void Publish(IResourceDictionary resources)
    {
        ApplyCulture(Language);
        var entries = English.Value.Keys.Concat(_current.Keys).Distinct()
            .Select(key => new KeyValuePair<object, object?>(key, this[key]));
        if (resources is ResourceDictionary dictionary)
            dictionary.SetItems(entries);
        else
            foreach (var (key, value) in entries)
                resources[key] = value;
    }

    /// <summary>A string before the services exist: the system's language, then English.</summary>
    public static string EarlyText(string key)
    {
        var language = Resolve(null);
        return Lookup(language == "en" ? English.Value : Load(language), key);
    }

    /// <summary>
    /// Keeps a name written left to right (a format, a file type) in its own order inside
    /// right-to-left text.
    /// </summary>
    public static string LeftToRight(string text) =>
        string.IsNullOrEmpty(text) ? text : "\u2066" + text + "\u2069";

    /// <summary>A setting's value as a language with a table: blank or "auto" follows the system.</summary>
    public static string Resolve(string? setting)
    {
        if (!string.IsNullOrWhiteSpace(setting) && !setting.Equals("auto", StringComparison.OrdinalIgnoreCase)
            && Match(setting) is { } chosen)
            return chosen;
        return Match(CultureInfo.CurrentUICulture.Name) ?? "en";
    }

    private static string? Match(string name)
    {
        var tag = name.Trim().Replace('_', '-');
        if (tag.Length == 0) return null;
        foreach (var (code, _) in Languages)
            if (tag.Equals(code, StringComparison.OrdinalIgnoreCase)) return code;
        if (AppLanguages.PortugueseVariant(tag) is { } portuguese && Languages.Any(l => l.Code == portuguese))
            return portuguese;
        if (AppLanguages.IsTraditionalChinese(tag) && Languages.Any(l => l.Code == "zh-TW")) return "zh-TW";
        var baseCode = tag.Split('-')[0];
        foreach (var (code, _) in Languages)
            if (code.Split('-')[0].Equals(baseCode, StringComparison.OrdinalIgnoreCase)) return code;
        return null;
    }

    private static string Lookup(Dictionary<string, string> table, string key) =>
        table.TryGetValue(key, out var value) ? value
        : English.Value.TryGetValue(key, out var fallback) ? fallback : key;

    private static void ApplyCulture(string language)
    {
        try { CultureInfo.CurrentUICulture = CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo(language); }
        catch (CultureNotFoundException) { }
    }

    /// <summary>Reads an embedded table; a missing one yields an empty set.</summary>
    internal static Dictionary<string, string> Load(string code)
    {
        using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream(ResourcePrefix + code + ".json");
        if (stream is null) return new();
        using var document = JsonDocument.Parse(stream, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
        return ProductName.Apply(code, document.RootElement.EnumerateObject()
            .Where(p => p.Value.ValueKind == JsonValueKind.String)
            .ToDictionary(p => p.Name, p => p.Value.GetString() ?? ""));
    }
}
