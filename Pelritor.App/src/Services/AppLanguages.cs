namespace Pelritor.App.Services;

/// <summary>
/// Les variantes de culture qu'un utilisateur peut choisir dans les préférences.
/// </summary>
internal static class AppLanguages
{
    /// <summary>
    /// La variante du portugais que désigne <paramref name="name"/>, ou <c>null</c> s'il
    /// ne désigne pas du portugais. Le portugais du Brésil n'est retenu que lorsque le
    /// pays nommé est « BR » ; toute autre forme, y compris « pt » seul, donne « pt-PT ».
    /// Un script éventuel (« pt-Latn-BR ») est sauté avant de lire le pays.
    /// </summary>
    public static string PortugueseVariant(string name)
    {
        var culture = name.Trim().Replace('_', '-');
        if (culture.Equals("ptpt", StringComparison.OrdinalIgnoreCase))
            return "pt-PT";
        if (culture.Equals("ptbr", StringComparison.OrdinalIgnoreCase))
            return "pt-BR";
        var parts = culture.Split('-');
        if (!parts[0].Equals("pt", StringComparison.OrdinalIgnoreCase))
            return null;
        // Le second segment peut être un script (« pt-Latn »), jamais un pays.
        int region = parts.Length > 1 && parts[1].Length == 4 && parts[1].All(char.IsAsciiLetter) ? 2 : 1;
        bool brazil = parts.ElementAtOrDefault(region)?.Equals("BR", StringComparison.OrdinalIgnoreCase) == true;
        return brazil ? "pt-BR" : "pt-PT";
    }

    /// <summary>
    /// Si <paramref name="culture"/> désigne du chinois traditionnel : un segment Hant,
    /// TW, HK, MO ou CHT le marque, sauf si la culture nomme explicitement Hans. Tout
    /// autre chinois est tenu pour simplifié.
    /// </summary>
    public static bool IsTraditionalChinese(string culture)
    {
        var parts = culture.Trim().Replace('_', '-').Split('-');
        if (!parts[0].Equals("zh", StringComparison.OrdinalIgnoreCase))
            return false;
        var parameters = parts.Skip(1).ToArray();
        if (parameters.Contains("Hans", StringComparer.OrdinalIgnoreCase))
            return false;
        return parameters.Intersect(["Hant", "TW", "HK", "MO", "CHT"], StringComparer.OrdinalIgnoreCase).Any();
    }

    /// <summary>
    /// Les langues proposées, dans l'ordre du sélecteur : la culture, et son nom dans
    /// cette langue-là.
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Name)> All =
    [
        ("en", "English"),
        ("de", "Deutsch"),
        ("tr", "Türkçe"),
        ("es", "Español"),
        ("ja", "日本語"),
        ("ko", "한국어"),
        ("zh-CN", "简体中文"),
        ("zh-TW", "繁體中文"),
        ("pl", "Polski"),
        ("hi", "हिन्दी"),
        ("ru", "Русский"),
        ("ar", "العربية"),
        ("fa", "فارسی"),
        ("pt-PT", "Português (Portugal)"),
        ("pt-BR", "Português (Brasil)"),
        ("fr", "Français"),
        ("ne", "नेपाली"),
        ("th", "ไทย"),
        ("it", "Italiano"),
        ("id", "Bahasa Indonesia"),
        ("vi", "Tiếng Việt"),
        ("bn-BD", "বাংলা (বাংলাদেশ)"),
        ("mn", "Монгол"),
    ];
}
