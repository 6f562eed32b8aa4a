namespace Pelritor.Core.Conversion;

using System.Buffers;
using System.Globalization;

/// <summary>
/// What a page range expression comes to for the file it is put to: the expression as it is read,
/// and how many pages that is, so the interface can say what will be taken without cutting anything yet.
/// </summary>
/// <param name="Problem">What is wrong with it, if anything.</param>
/// <param name="Text">The expression with dashes, commas and digits folded to ASCII and the ends trimmed.</param>
/// <param name="Pages">The number of pages it names, when the page count was given; <c>null</c> otherwise.</param>
public readonly record struct PageRangeCheck(PageRangeProblem Problem, string Text, int? Pages)
{
    /// <summary>If the expression is one the job can use.</summary>
    public bool IsValid => Problem is PageRangeProblem.None;
}

/// <summary>
/// Which pages of a source a job takes from it.
/// </summary>
public static class PageRange
{
    /// <summary>
    /// Reads a page range expression, applied to a file with <paramref name="pageCount"/> pages.
    /// </summary>
    /// <param name="expression">Comma separated ranges of 1 based pages.</param>
    /// <param name="pageCount">How many pages the source has.</param>
    /// <returns>Zero based indices, in document order; empty when pageless.</returns>
    public static IReadOnlyList<int> Parse(string expression, int pageCount)
    {
        if (pageCount <= 0)
        {
            return [];
        }
        if (string.IsNullOrWhiteSpace(expression))
        {
            return Enumerable.Range(0, pageCount).ToList();
        }
        var indices = new SortedSet<int>();
        foreach (var part in expression.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var dash = part.IndexOf('-');
            int first, last;
            if (dash < 0)
            {
                if (!int.TryParse(part, out first))
                {
                    continue;
                }
                last = first;
            }
            else
            {
                var left = part[..dash].Trim();
                var right = part[(dash + 1)..].Trim();
                first = left.Length is 0 ? 1 : int.TryParse(left, out var value) ? value : -1;
                last = right.Length is 0 ? pageCount : int.TryParse(right, out value) ? value : -1;
                if (first < 0 || last < 0)
                {
                    continue;
                }
            }
            if (first > last)
            {
                (first, last) = (last, first);
            }
            for (var page = Math.Max(1, first); page <= Math.Min(pageCount, last); page++)
            {
                indices.Add(page - 1);
            }
        }
        return indices.Count is 0 ? Enumerable.Range(0, pageCount).ToList() : [.. indices];
    }

    /// <summary>
    /// What an expression means before it is used, and how many pages it names — the question the
    /// interface asks as the user types.
    /// </summary>
    /// <param name="expression">What went in.</param>
    /// <param name="pageCount">How many pages the file has; <c>null</c> when that is not known yet.</param>
    /// <remarks>
    /// Dashes and commas from other scripts are folded to ASCII before the expression is read, and a digit from
    /// another script is taken for its numeric value, so <c>١–3</c> is <c>1-3</c>.
    /// </remarks>
    public static PageRangeCheck Check(string expression, int? pageCount)
    {
        var text = Normalize(expression ?? "").Trim();
        if (text.Length is 0)
        {
            return new(PageRangeProblem.None, "", pageCount);
        }
        var pastTheEnd = 0;  // the highest page any range names
        foreach (var raw in text.Split(','))
        {
            var part = raw.Trim();
            if (part.Length is 0)
            {
                // An empty part is skipped, as Parse skips it.
                continue;
            }
            var dash = part.IndexOf('-');
            var left = dash < 0 ? part : part[..dash].Trim();
            var right = dash < 0 ? part : part[(dash+1)..].Trim();
            if (dash >= 0 && left.Length is 0 && right.Length is 0)
            {
                // A bare dash names no page.
                return new(PageRangeProblem.Invalid, text, null);
            }
            if (!TryParsePageNumber(left, out var from) || !TryParsePageNumber(right, out var to))
            {
                // A side that is neither a page of 1 or more nor an open end.
                return new(PageRangeProblem.Invalid, text, null);
            }
            pastTheEnd = Math.Max(pastTheEnd, Math.Max(from, to));
        }
        if (pastTheEnd is 0 && !text.Contains('-'))
        {
            // Nothing but commas: no page is named.
            return new(PageRangeProblem.Invalid, text, null);
        }
        if (pageCount is { } total && pastTheEnd > total)
        {
            // A page past the end of the file.
            return new(PageRangeProblem.PastTheEnd, text, null);
        }
        return new(PageRangeProblem.None, text, pageCount is { } someTotal ? Parse(text, someTotal).Count : null);
    }

    private static string Normalize(string expression) => string.Create(expression.Length, expression, (chars, source) =>
    {
        for (var i = 0; i < source.Length; i++)
        {
            var character = source[i];
            chars[i] = character switch
            {
                '–' or '—' or '−' or '－' => '-',
                '،' or '、' or '，' => ',',
                _ when !char.IsAsciiDigit(character) && char.IsDigit(character) => (char)('0'+char.GetNumericValue(character)),
                _ => character
            };
        }
    });

    /// <summary>Whether <paramref name="side"/> is one side of a range that Parse can read: a page at least 1, or nothing for an open end.</summary>
    internal static bool TryParsePageNumber(string side, out int page)
    {
        page = 0;
        return side.Length is 0
            || Enumerable.All(side, char.IsAsciiDigit)
            && int.TryParse(side, CultureInfo.InvariantCulture, out page)
            && page >= 1;
    }
}

/// <summary>What is wrong with a page range expression.</summary>
public enum PageRangeProblem { None, Invalid, PastTheEnd }
