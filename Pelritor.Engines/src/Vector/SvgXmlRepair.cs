/*
 * Rewrites ampersands in UTF-8 SVG bytes so that the markup parses as XML. FixAmpersands decodes
 * the bytes strictly and collects the entity names declared in the DOCTYPE. It then walks
 * the comment, CDATA and DOCTYPE constructs from left to right, copying each one verbatim and
 * passing the gaps between them to Repair. Repair appends every gap to one shared StringBuilder,
 * so the gaps must be handed over in document order, and it reports whether it changed anything.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelritor.Engines.Vector;

/// <summary>
/// Repairs ampersands in SVG markup that do not start a well-formed XML reference:
/// bare ampersands and references to entity names that are neither XML builtins
/// nor declared in the document's internal subset.
/// </summary>
internal static partial class SvgXmlRepair
{
    //The five XML builtin entities. Other names are only accepted when the
    //document declares them.
    private static readonly HashSet<string> XmlEntities =
        new(StringComparer.Ordinal) { "amp", "lt", "gt", "quot", "apos" };

    //Constructs that legitimately contain ampersands as data, or whose contents
    //must not be interpreted as markup: comments, CDATA sections, the DOCTYPE
    //header and its internal subset. Never repaired.
    [GeneratedRegex("<!--.*?-->|<!\\[CDATA\\[.*?\\]\\]>|" +
        "<!DOCTYPE[^\\[>]*(?:\\[.*?\\])?\\s*>", RegexOptions.Singleline)]
    private static partial Regex Untouched();

    //Entities declared in the DOCTYPE internal subset are legitimate and may be
    //referenced in content.
    [GeneratedRegex(@"<!ENTITY\s+([A-Za-z_][A-Za-z0-9._-]*)")]
    private static partial Regex DeclaredEntity();

    /// <summary>
    /// Every ampersand matches: either a complete numeric or named reference including its
    /// semicolon, or the lone ampersand when no such reference follows, so &amp;#12 without a
    /// semicolon matches only its ampersand.
    /// </summary>
    [GeneratedRegex("&(?:(?<number>#[0-9]+;|#[xX][0-9A-Fa-f]+;)|(?<name>[A-Za-z_][A-Za-z0-9._-]*);)?")]
    private static partial Regex Ampersand();

    /// <summary>
    /// The source with every ampersand that cannot start a well-formed XML reference
    /// repaired, or null when there is nothing to repair or the bytes are not valid
    /// UTF-8. Numeric references, builtin entities and declared entities pass through
    /// untouched. Unknown names that HTML decoding resolves are written as numeric
    /// character references; all other ampersands are escaped.
    /// </summary>
    public static byte[]? FixAmpersands(byte[] svg)
    {
        // Without an ampersand byte nothing can need repair, so decoding is skipped.
        if (svg.AsSpan().IndexOf((byte)'&') < 0)
        {
            return null;
        }

        string text;
        try
        {
            // Throwing on invalid bytes stops malformed input from being silently replaced with
            // U+FFFD and then re-encoded as altered content.
            text = new UTF8Encoding(false, true).GetString(svg);
        }
        catch (DecoderFallbackException)
        {
            return null; //not UTF-8: the bytes are not repairable text
        }

        var declared = Untouched().Matches(text)
            .Where(m => m.Value.StartsWith("<!DOCTYPE", StringComparison.Ordinal))
            .SelectMany(m => DeclaredEntity().Matches(m.Value)).Select(m => m.Groups[1].Value)
            .ToHashSet(StringComparer.Ordinal);
        var result = new StringBuilder(text.Length + 64);
        bool repaired = false;
        int position = 0;
        foreach (Match markup in Untouched().Matches(text))
        {
            // The non-short-circuit |= keeps Repair running for every gap after the first repair;
            // with || the later gaps would never be appended.
            repaired |= Repair(text.AsSpan(position, markup.Index - position), declared, result);
            result.Append(markup.Value);
            position = markup.Index + markup.Length;
        }

        //Text after the last preserved construct.
        repaired |= Repair(text.AsSpan(position), declared, result);
        return repaired ? Encoding.UTF8.GetBytes(result.ToString()) : null;
    }

    private static bool Repair(ReadOnlySpan<char> part, HashSet<string> declared,
        StringBuilder result)
    {
        bool repaired = false;
        // Match groups need a string, so the span is copied once.
        string value = part.ToString();
        int position = 0;
        foreach (Match candidate in Ampersand().Matches(value))
        {
            result.Append(value, position, candidate.Index - position);
            position = candidate.Index + candidate.Length;

            var name = candidate.Groups["name"];
            if (candidate.Groups["number"].Success
                || (name.Success && (XmlEntities.Contains(name.Value) || declared.Contains(name.Value))))
            {
                result.Append(candidate.Value); //well-formed reference: leave it alone
                continue;
            }

            repaired = true;
            if (name.Success)
            {
                //Known HTML named references keep their meaning as numeric character
                //references. Only the single reference is decoded, not the document.
                string decoded = WebUtility.HtmlDecode(candidate.Value);
                // HtmlDecode returns an unknown name unchanged, so a difference means a known HTML
                // name: &hellip; becomes &#8230;.
                if (decoded is not null && decoded != candidate.Value)
                {
                    // Runes yield one reference per scalar value, so a character outside the basic
                    // plane is not split into two surrogate references, which XML forbids.
                    foreach (var rune in decoded.EnumerateRunes())
                    {
                        result.Append("&#").Append(rune.Value).Append(';');
                    }

                    continue;
                }
            }

            // Only the leading ampersand is escaped: &foo; becomes &amp;foo; and a bare & becomes
            // &amp;.
            result.Append("&amp;").Append(candidate.Value, 1, candidate.Value.Length - 1);
        }

        //Verbatim tail; reached immediately when there were no candidates.
        result.Append(value, position, value.Length - position);
        return repaired;
    }
}
