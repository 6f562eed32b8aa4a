namespace Pelritor.Core.Platform;

/// <summary>The orders a file listing can be sorted in (<see cref="FileSorter"/>); the values follow the order picker's entries.</summary>
public enum FileSortOrder
{
    NameAscending,
    NameDescending,
    ModifiedAscending,
    ModifiedDescending,
    CreatedAscending,
    CreatedDescending,
}
