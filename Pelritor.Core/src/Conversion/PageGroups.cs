namespace Pelritor.Core.Conversion;

using Pelritor.Core.Presets;

/// <summary>
/// Cuts one PDF into the files a job should produce.
/// </summary>
public static class PageGroups
{
    public const int MaxSize = 9999;

    /// <summary>Cuts <paramref name="pages"/> into the groups that go to separate files.</summary>
    /// <param name="pages">The pages to cut up, in page order.</param>
    /// <param name="options">The split in force.</param>
    /// <remarks>
    /// Splitting into a number of parts cuts the run into that many files of near equal length, the first ones a
    /// page longer where it does not divide evenly; there are never more parts than pages, so
    /// <c>SplitParts</c> over short runs does not produce blank files. Splitting by a run length cuts the pages into
    /// runs of that length, the last one shorter where what is left does not fill it.
    /// </remarks>
    public static IReadOnlyList<IReadOnlyList<int>> Of(IReadOnlyList<int> pages, PdfOptions options)
    {
        if (pages.Count is 0)
        {
            return [];
        }
        if (options.SplitParts > 1)
        {
            var parts = Math.Min(options.SplitParts, pages.Count);
            var groups = new List<IReadOnlyList<int>>(parts);
            var start = 0;
            for (var part = 0; part < parts; part++)
            {
                var length = pages.Count / parts + (part < pages.Count % parts ? 1 : 0);
                groups.Add([.. pages.Skip(start).Take(length)]);
                start += length;
            }
            return groups;
        }
        var every = Math.Max(1, options.SplitEvery);
        return [.. pages.Chunk(every)];
    }

    /// <summary>The name of a group of pages, 1 based: <c>_p3</c> for one page, <c>_p3-5</c> for two or more.</summary>
    public static string Suffix(IReadOnlyList<int> group) =>
        group.Count is 1 ? $"_p{group[0] + 1}" : $"_p{group[0] + 1}-{group[^1] + 1}";
}
