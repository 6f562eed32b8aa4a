/*
 * Keeps an observable view of a source collection that holds only the items whose texts contain
 * the query. It recomputes the view whenever the source changes or the query changes. Refresh
 * edits the view in place with removes, moves and inserts, so bound lists keep their existing
 * items instead of being rebuilt.
 */
using System.Collections.ObjectModel;

namespace Pelritor.App.ViewModels;

/// <summary>
/// 검색어로 거른 원본의 뷰: 원본의 항목이 바뀌면 즉시 다시 계산한다.
/// </summary>
public sealed class FilteredList<T> : ObservableCollection<T>
    where T : class
{
    private readonly ObservableCollection<T> _source;
    private readonly Func<T, IEnumerable<string>> _texts;
    private string _query = "";

    public FilteredList(ObservableCollection<T> source, Func<T, IEnumerable<string>> texts)
    {
        _source = source;
        _texts = texts;
        // Any kind of source change, whether add, remove, move or reset, triggers a full Refresh.
        source.CollectionChanged += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>검색어: 항목 텍스트마다 부분 문자열(대소문자 무시). 비우면 전체가 보인다.</summary>
    public string Query
    {
        get => _query;
        set
        {
            // The query is trimmed and null becomes empty, so an empty or blank query shows every
            // item; an unchanged query skips the refresh.
            var q = value?.Trim() ?? "";
            if (q == _query)
                return;
            _query = q;
            Refresh();
        }
    }

    public bool Matches(T item)
    {
        if (_query.Length == 0)
            return true;
        foreach (var text in _texts(item))
        {
            // Null texts are skipped, and the match ignores case under the current culture.
            if (text?.Contains(_query, StringComparison.CurrentCultureIgnoreCase) == true)
                return true;
        }
        return false;
    }

    /// <summary>
    /// 순서는 원본이 정한다. 남는 항목은 제자리에서 옮기고, 빠진 것만 빼고 새 것만 넣는다.
    /// </summary>
    public void Refresh()
    {
        var wanted = _source.Where(Matches).ToList();
        // Removing from the end keeps the earlier indexes valid. The next loop then fills each
        // position in source order: with view [A, B] and wanted [B, A], B moves from 1 to 0 and A
        // is already in place.
        for (var i = Count - 1; i >= 0; i--)
        {
            if (!wanted.Contains(this[i]))
                RemoveAt(i);
        }
        for (var target = 0; target < wanted.Count; target++)
        {
            if (target < Count && ReferenceEquals(this[target], wanted[target]))
                continue;
            var from = IndexOf(wanted[target]);
            if (from >= 0)
                Move(from, target);
            else
                Insert(target, wanted[target]);
        }
    }
}
