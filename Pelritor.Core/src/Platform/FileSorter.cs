/*
 * Sorts a file manager's listing by name or by modified or created date, in either direction.
 * Every order ends on a comparison of the full path, so entries that tie on name or date still
 * come out in a fixed order. The key helpers are local functions that call the caller's stamp
 * delegate for each entry. When folders are kept together, the name key becomes the whole path,
 * and FolderOrderComparer compares it one part at a time. The result is copied into a list before
 * it is returned.
 */
namespace Pelritor.Core.Platform;

using System.Collections;

/// <summary>Orders listed files and folders by <see cref="FileSortOrder"/>, comparing names in natural order.</summary>
public static class FileSorter
{
    /// <summary>Orders the given entries.</summary>
    /// <remarks>Without folders kept together, entries compare by their file name. With them kept together, the whole path is compared part by part, so the entries inside a folder come before the files beside it (<see cref="FolderOrderComparer"/>).
    /// The date orders put entries without that date last, and break ties by name and then by full path.</remarks>
    /// <param name="items">The entries, in any order.</param>
    /// <param name="stamp">Each entry's <see cref="FileStamp"/>.</param>
    /// <param name="order">How they should be ordered.</param>
    /// <param name="foldersTogether">Whether to compare whole paths, keeping each folder's contents together ahead of its files.</param>
    public static IReadOnlyList<T> Sort<T>(IEnumerable<T> items, Func<T, FileStamp> stamp, FileSortOrder order, bool foldersTogether = false)
    {
        // The two orders differ only here: with foldersTogether set, Name returns the whole path
        // and this comparer splits it into parts.
        IComparer<string> byName = foldersTogether ? FolderOrderComparer.Instance : NaturalComparer.Instance;
        string Path(T item) => stamp(item).FilePath;
        // The local function Path hides System.IO.Path inside this method, so the library call has
        // to be fully qualified.
        string Name(T item) => foldersTogether ? Path(item) : System.IO.Path.GetFileName(Path(item));

        IOrderedEnumerable<T> SortedByDate(Func<T, DateTime?> date, bool newestFirst)
        {
            // OrderBy on a bool puts false first, so entries that have the date come before those
            // that lack it. That holds for both directions, because only the second key gets
            // reversed.
            var byDate = items.OrderBy(item => date(item) is null);
            return (newestFirst ? byDate.ThenByDescending(date) : byDate.ThenBy(date)).ThenBy(Name, byName).ThenBy(Path, NaturalComparer.Instance);
        }

        // The default arm covers name ascending and any value not listed above.
        IOrderedEnumerable<T> sorted = order switch
        {
            FileSortOrder.NameDescending => items.OrderByDescending(Name, byName).ThenByDescending(Path, NaturalComparer.Instance),
            FileSortOrder.ModifiedAscending => SortedByDate(item => stamp(item).Modified, false),
            FileSortOrder.ModifiedDescending => SortedByDate(item => stamp(item).Modified, true),
            FileSortOrder.CreatedAscending => SortedByDate(item => stamp(item).Created, false),
            FileSortOrder.CreatedDescending => SortedByDate(item => stamp(item).Created, true),
            _ => items.OrderBy(Name, byName).ThenBy(Path, NaturalComparer.Instance)
        };

        // The sorted sequence is copied once. The caller gets a fixed list instead of a deferred
        // query that would sort again, and call stamp again, each time it is enumerated.
        return [.. sorted];
    }

    /// <summary>Compares paths part by part, putting what lies deeper inside a folder before the files beside that folder.</summary>
    /// <remarks>
    /// At each part, a path that goes on into a further folder comes before one that ends there; otherwise the parts compare in natural order (<see cref="NaturalComparer"/>).
    /// Where one path is a prefix of the other, the shorter comes first.
    /// </remarks>
    private sealed class FolderOrderComparer : IComparer<string>
    {
        public static readonly FolderOrderComparer Instance = new();

        private static readonly char[] Separators = [System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar];

        public int Compare(string? x, string? y)
        {
            // When either path is null, ordinal comparison decides, and a null path sorts before
            // any string.
            if (x is null || y is null)
                return string.CompareOrdinal(x, y);

            string[] xParts = x.Split(Separators);
            string[] yParts = y.Split(Separators);
            for (int index = 0; index < Math.Min(xParts.Length, yParts.Length); index++)
            {
                // For "a/b/c.txt" against "a/z.txt": at part 0 both paths go on and "a" equals
                // "a". At part 1, x still has more parts but y ends, so x sorts first. The
                // contents of folder b therefore come before the file z.txt.
                bool xHasMore = index < xParts.Length - 1;
                bool yHasMore = index < yParts.Length - 1;
                if (xHasMore != yHasMore)
                    return xHasMore ? -1 : 1;

                int part = NaturalComparer.Instance.Compare(xParts[index], yParts[index]);
                if (part is not 0)
                    return part;
            }

            return xParts.Length.CompareTo(yParts.Length);
        }
    }
}
