/*
 * Sends the texts to the translation service as one string, each wrapped in a tag that carries its
 * original index, and parses the tagged answers back into an array aligned with the input. A set
 * of still-missing indices drives up to four rounds. Each round re-sends only those indices, so
 * the prompts shrink. Keyed builds the prompt, SlotTag finds the answered slots, and StripMarkers
 * cleans tags left inside an answer.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelritor.Engines.Translation;

/// <summary>
/// Keyed batch translation: the engine half of "zero loss within translation".
/// Each text travels inside its own <c>&lt;sN&gt;…&lt;/sN&gt;</c> marker, so a provider that
/// drops or batch-misaligns a segment can cost at most that one slot. Missing /
/// empty slots get re-asked in successively smaller repair rounds, which keeps
/// losses near zero on flaky batch endpoints while costing
/// nothing extra when every provider behaves.
/// </summary>
internal static partial class KeyedTranslation
{
    /// <summary>Maximum number of passes, the primary pass included.</summary>
    public const int MaxRecoveryRounds = 4;

    public static async Task<IReadOnlyList<string>> TranslateAsync(
        IReadOnlyList<string> texts,
        string toLang,
        string fromLang,
        ITranslationService service,
        string separator,
        CancellationToken cancellationToken)
    {
        string[] results = new string[texts.Count];
        HashSet<int> missing = Enumerable.Range(0, texts.Count).ToHashSet();
        for (int round = 0; round < MaxRecoveryRounds && missing.Count > 0; round++)
        {
            List<int> batch = missing.OrderBy(i => i).ToList();
            string response = await service.TranslateTextAsync(
                Keyed(batch, texts, separator), toLang, fromLang, cancellationToken);

            int recovered = 0;
            foreach (Match match in SlotTag().Matches(response))
            {
                // Unparsable, out-of-range and already-filled keys are skipped, so a duplicate
                // slot cannot overwrite an accepted answer. Numbers too large for int fail
                // TryParse and are skipped instead of throwing.
                if (!int.TryParse(match.Groups[1].Value, NumberStyles.None,
                        CultureInfo.InvariantCulture, out int index)
                    || index < 0 || index >= texts.Count || !missing.Remove(index))
                {
                    continue;
                }

                string incoming = StripMarkers(match.Groups[2].Value).Trim();
                // The index was removed before this check and is put back here, so a later
                // duplicate of the same slot in this response can still fill it.
                if (incoming.Length == 0)
                {
                    // Echoed as empty — ask again rather than write a hole.
                    missing.Add(index);
                    continue;
                }
                results[index] = incoming;
                recovered++;
            }

            // Not one slot came back in a repair round:
            // retrying an unchanged prompt cannot help. Stop the escalation.
            if (recovered == 0 && round > 0)
            {
                break;
            }
        }

        /* Slots still missing after the last round stay null — the authors see a
         * gap instead of a wrong or untranslated-by-accident value. */
        return results;
    }

    /// <summary>
    /// Keys are original indices, not batch positions: indices [1, 3] with separator "\n" give
    /// "&lt;s1&gt;a&lt;/s1&gt;\n&lt;s3&gt;b&lt;/s3&gt;".
    /// </summary>
    private static string Keyed(List<int> indices, IReadOnlyList<string> texts, string separator)
    {
        StringBuilder builder = new();
        for (int position = 0; position < indices.Count; position++)
        {
            if (position > 0)
            {
                builder.Append(separator);
            }
            builder.Append("<s").Append(indices[position]).Append('>')
                .Append(texts[indices[position]])
                .Append("</s").Append(indices[position]).Append('>');
        }
        return builder.ToString();
    }

    /// <summary>Remove a stray opening or closing slot marker the provider copied through.</summary>
    private static string StripMarkers(string text) => Regex.Replace(text, @"<\/?s\d+>", "");

    /// <summary>
    /// The backreference \1 makes the closing tag carry the same number, the lazy body stops at the
    /// first such tag, and Singleline lets answers span line breaks.
    /// </summary>
    [GeneratedRegex(@"<s(\d+)>(.*?)</s\1>", RegexOptions.Singleline)]
    private static partial Regex SlotTag();
}
