namespace Pelritor.Engines.Hwp.Hwpx;

/// <summary>
/// Microsoft's symbol fonts, whose glyphs sit at single-byte positions or in the
/// Unicode Private Use Area at U+F000 plus that position — U+F021 drawn in
/// Wingdings is ✏.
///
/// Each face is mapped to the Unicode characters it draws, so the text keeps its
/// meaning without the face. The same positions mean different things in
/// different faces, so every face has its own table, and a gap in a table reads
/// as unmapped, which keeps the text spelled literally.
/// </summary>
internal static class SymbolFonts
{
    private static Dictionary<int, string> Table(params (int Base, string Glyphs)[] rows)
    {
        var map = new Dictionary<int, string>();
        foreach (var (b, glyphs) in rows)
        {
            for (var i = 0; i < glyphs.Length; i++)
            {
                if (glyphs[i] == ' ')
                {
                    continue;
                }

                map[b + i] = glyphs[i].ToString();
            }
        }

        return map;
    }

    private static Dictionary<int, string>? Of(string? font) =>
        font is not null && Tables.TryGetValue(font.Replace(" ", "", StringComparison.Ordinal), out var map)
            ? map
            : null;

    /// <summary>Whether <paramref name="font"/> is a symbol face with a table here.</summary>
    public static bool IsSymbolFont(string? font) => Of(font) is not null;

    /// <summary>
    /// What a code drawn in the given face <em>means</em>. Codes in
    /// U+F000–U+F0FF are folded to their single-byte position first, so both
    /// spellings map the same way.
    /// </summary>
    public static string? Map(string? font, int code)
    {
        if (Of(font) is not { } map)
        {
            return null;
        }

        if (code is >= 0xF000 and <= 0xF0FF)
        {
            code -= 0xF000;
        }

        return map.GetValueOrDefault(code);
    }

    /// <summary>
    /// Every character of <paramref name="text"/> as drawn in the given face, or
    /// <see langword="null"/> when any of them is unknown — which is what keeps
    /// an unfamiliar run spelled literally instead of arriving half translated.
    /// </summary>
    /// <remarks>
    /// <see langword="null"/> also when the text is empty or the face is not a
    /// symbol face.
    /// </remarks>
    public static string? Map(string? font, string text)
    {
        if (text.Length == 0 || Of(font) is null)
        {
            return null;
        }

        var sb = new System.Text.StringBuilder();
        foreach (var ch in text)
        {
            if (Map(font, ch) is not { } g)
            {
                return null;
            }

            sb.Append(g);
        }

        return sb.ToString();
    }

    /// <summary>
    /// The same format with its symbol faces removed — for text that has
    /// already been translated out of them.
    /// </summary>
    public static HCharFormat WithoutSymbolFont(HCharFormat format)
    {
        var noEast = IsSymbolFont(format.EastAsianFont) ? null : format.EastAsianFont;
        return format with
        {
            Font = IsSymbolFont(format.Font) ? noEast : format.Font,
            EastAsianFont = noEast,
        };
    }

    /// <summary>
    /// The text of a run whose code units are to be read as their <em>symbol
    /// face</em> rather than as the font they name: <c>U+F021</c> drawn in
    /// Wingdings comes out as <c>✏</c>. Non-symbol text comes back unchanged,
    /// so this is safe to apply to everything.
    /// </summary>
    public static IEnumerable<HText> Runs(string text, HCharFormat format)
    {
        if (!IsSymbolFont(format.Font))
        {
            yield return new HText(text, format);
            yield break;
        }

        var plain = WithoutSymbolFont(format);
        var run = new System.Text.StringBuilder();
        var symbol = false;

        foreach (var ch in text)
        {
            var mapped = Map(format.Font, ch);
            if (run.Length > 0 && symbol != (mapped is not null))
            {
                yield return new HText(run.ToString(), symbol ? plain : format);
                run.Clear();
            }

            symbol = mapped is not null;
            run.Append(mapped ?? ch.ToString());
        }

        if (run.Length > 0)
        {
            yield return new HText(run.ToString(), symbol ? plain : format);
        }
    }

    /// <summary>Keyed by face name without spaces, compared case-insensitively.</summary>
    private static readonly Dictionary<string, Dictionary<int, string>> Tables =
        new Dictionary<string, Dictionary<int, string>>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["Wingdings"] = Table(
                (0x21, "✏✂✁"),
                (0x28, "☎✆✉✉"),
                (0x36, "⌛⌨"),
                (0x3E, "✇✍ ✌"),
                (0x45, "☜☞☝☟ ☺ ☹ ☠⚐ ✈☼ ❄ ✞ ✠✡☪☯ ☸♈♉♊♋♌♍♎♏♐♑♒♓"),
                (0x6C, "●❍■□□❑❒⬧⧫◆❖⬥⌧ ⌘"),
                (0x7D, "❝❞"),
                (0x80, "⓪①②③④⑤⑥⑦⑧⑨⑩⓿❶❷❸❹❺❻❼❽❾❿"),
                (0x9E, "·•▪○○ ◉◎ ▪☐ ✦★✶✴✹✵ ⌖⟡⌑ ✪✰"),
                (0xD5, "⌫⌦ ➢"),
                (0xDC, "➲"),
                (0xDF, "←→↑↓↖↗↙↘⬅➡⬆⬇⬉⬈⬋⬊⇦⇨⇧⇩⬄⇳⬁⬀⬃⬂"),
                (0xFB, "✗✓☒☑")),
            ["Wingdings2"] = Table(
                (0x25, "✄✂☏"),
                (0x3E, "☜☞☚☛☜☞☚☛☝☟☝☟☝☟☝☟"),
                (0x4F, "✗✓☒☑☒☒⊗⊗⊘⊘&&&&‽‽‽‽"),
                (0x69, "⓪①②③④⑤⑥⑦⑧⑨⑩⓿❶❷❸❹❺❻❼❽❾❿"),
                (0x80, "☉○☽☾ ✝✝"),
                (0x95, "·•●●○○  ⊙◉▪▪■■☐□□□▣▣▣ ⬩⬩⬩◆◇◈◈◈ ⬪⬪⬪⧫◊ ◖◗◓◒"),
                (0xCD, "✕✕✕✖✖✖✖"),
                (0xE7, "✦✦★★✶✶"),
                (0xF2, "✧☆"),
                (0xF6, "✦ ※⁂")),
            ["Wingdings3"] = Table(
                (0x21, "←→↑↓↖↗↙↘⇤⇥⤒⤓⇱⇲⇞⇟↔↕⇠⇢⇡⇣↯↵↳↰↱"),
                (0x44, "⇆⇅  ⇇⇉⇈⇊"),
                (0x50, "↻↺⎋  ⌥␣  ⇪⇦⇨"),
                (0x66, "←→↑↓↖↗↙↘↔↕▲▼△▽◀▶◁▷◣◢◤◥◂▸▴"),
                (0x80, "▾▴▾◂▸⮜⮞⮝⮟"),
                (0x89, "←→↑↓←→↑↓←→↑↓⬅➡⬆⬇←→↑↓←→↑↓⬅➡⬆⬇←→←→⬅➡"),
                (0xB1, "⬅➡"),
                (0xC5, "⬅➡⬆⬇"),
                (0xD1, "←→↑↓↖↗↙↘←→↑↓↖↗↙↘⬅➡⬆⬇⬉⬈⬋⬊")),
            ["Webdings"] = Table(
                (0x33, "◀▶▲▼⏪⏩⏮⏭⏸■●"),
                (0x59, "♥"),
                (0x61, "✔ ☐   ■ ⓘ    ●"),
                (0x72, "✖"),
                (0xC9, "☎"),
                (0xEA, "△"),
                (0xF1, "✈")),
            ["Symbol"] = Table(
                (0x21, "!∀#∃%&∋()∗+,−./0123456789:;<=>?≅ΑΒΧΔΕΦΓΗΙϑΚΛΜΝΟΠΘΡΣΤΥςΩΞΨΖ[∴]⊥_" +
                    " αβχδεφγηιϕκλμνοπθρστυϖωξψζ{|}∼"),
                (0xA0, "€ϒ′≤⁄∞ƒ♣♦♥♠↔←↑→↓°±″≥×∝∂•÷≠≡≈…  ↵ℵℑℜ℘⊗⊕∅∩∪⊃⊇⊄⊂⊆∈∉∠∇®©™∏√⋅¬∧∨⇔⇐⇑⇒⇓◊⟨®©™∑"),
                (0xF1, "⟩∫")),
        };
}
