using System.Collections;

namespace Pelritor.Engines;

/// <summary>A list seen read-only: the owner can't be changed through it.</summary>
internal sealed class ReadOnlyListView<T>(IList<T> items) : IReadOnlyList<T>
{
    public T this[int index] => items[index];

    public int Count => items.Count;

    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
