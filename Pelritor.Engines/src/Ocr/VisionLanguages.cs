namespace Pelritor.Engines.Ocr;

/// <summary>
/// The Vision locales behind each OCR language code.
/// </summary>
internal static class VisionLanguages
{
    /// <summary>Each code's Vision locales, in the order they are tried.</summary>
    private static readonly Dictionary<string, string[]> ByCode = new()
    {
        ["eng"] = ["en-US"], ["deu"] = ["de-DE"], ["fra"] = ["fr-FR"], ["spa"] = ["es-ES"],
        ["por"] = ["pt-BR"], ["ita"] = ["it-IT"], ["nld"] = ["nl-NL"], ["pol"] = ["pl-PL"],
        ["ces"] = ["cs-CZ"], ["ron"] = ["ro-RO"], ["swe"] = ["sv-SE"], ["dan"] = ["da-DK"],
        ["nor"] = ["nb-NO", "no-NO"], ["tur"] = ["tr-TR"], ["ind"] = ["id-ID"], ["msa"] = ["ms-MY"],
        ["rus"] = ["ru-RU"], ["ukr"] = ["uk-UA"], ["ara"] = ["ar-SA"], ["tha"] = ["th-TH"],
        ["vie"] = ["vi-VT", "vi-VN"], ["kor"] = ["ko-KR"], ["jpn"] = ["ja-JP"],
        ["chi_sim"] = ["zh-Hans"], ["chi_tra"] = ["zh-Hant"],
    };

    /// <param name="code">An OCR language code.</param>
    /// <param name="supported">The languages Vision reads on this machine.</param>
    /// <returns>The Vision languages, or null when the code is one Vision cannot read.</returns>
    public static IReadOnlyList<string>? For(string code, IReadOnlyCollection<string> supported) =>
        For([code], supported);

    /// <summary>
    /// The Vision languages for several codes, or null when one of them is one Vision cannot read.
    /// Each code contributes the first of its locales the system carries, in the system's spelling.
    /// </summary>
    public static IReadOnlyList<string>? For(IReadOnlyList<string> codes, IReadOnlyCollection<string> supported)
    {
        var languages = new List<string>();
        foreach (var code in codes)
        {
            if (!ByCode.TryGetValue(code, out var locales))
                return null;

            var locale = locales
                .Select(c => supported.FirstOrDefault(s => string.Equals(s, c, StringComparison.OrdinalIgnoreCase)))
                .FirstOrDefault(s => s is not null);
            if (locale is null)
                return null;
            languages.Add(locale);
        }

        // English, when the system reads it, goes last unless it already comes first.
        var english = supported.FirstOrDefault(s => string.Equals(s, "en-US", StringComparison.OrdinalIgnoreCase));
        if (english is not null && languages.FirstOrDefault() != english)
        {
            languages.Remove(english);
            languages.Add(english);
        }
        return languages;
    }

    /// <remarks>
    /// CJK languages first, the rest in their given order.
    /// </remarks>
    public static IReadOnlyList<string> InVisionOrder(IEnumerable<string> languages) =>
        [.. languages.OrderBy(l => IsCjk(l) ? 0 : 1)];

    private static bool IsCjk(string language) =>
        language.StartsWith("zh-", StringComparison.OrdinalIgnoreCase) ||
        language.StartsWith("ja-", StringComparison.OrdinalIgnoreCase) ||
        language.StartsWith("ko-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A fixed list of locales Vision reads.
    /// </summary>
    internal static readonly IReadOnlyList<string> Fallback =
        ["en-US", "fr-FR", "it-IT", "de-DE", "es-ES", "pt-BR", "zh-Hans", "zh-Hant", "ko-KR", "ja-JP", "ru-RU", "uk-UA"];
}
