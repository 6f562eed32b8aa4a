/*
 * Keeps up to 100 rectangles clamped to the 0..1 range, each paired with a HideStyle, along with a
 * selected index and undo/redo history made of whole snapshots. Each mutating call goes through
 * Record, which saves a snapshot before the change unless a gesture opened by Begin is active. In
 * that case End pushes a single snapshot for the whole gesture, and only if the areas or styles
 * differ. Every visible change raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Pelritor.Core.Presets;

namespace Pelritor.App.Controls;
public sealed class HideAreaSet
{
    public const int MaxAreas = 100;
    private const int MaxUndo = 100;
    private readonly List<Rect> _areas = new();
    private readonly List<HideStyle> _styles = new();
    private readonly List<Snapshot> _undo = new();
    private readonly List<Snapshot> _redo = new();
    /// <summary>
    /// Holds the state from before Begin. While it is non-null, Record pushes nothing, so a drag
    /// made of many Set calls undoes as one step.
    /// </summary>
    private Snapshot? _gesture;
    public IReadOnlyList<Rect> Areas => _areas;
    public IReadOnlyList<HideStyle> Styles => _styles;
    public HideStyle DefaultStyle { get; set; }
    public int Selected { get; private set; } = -1;
    public Rect? SelectedArea => Selected < 0 ? null : _areas[Selected];
    public int Count => _areas.Count;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public event Action? Changed;
    public void Begin()
    {
        _gesture ??= Take();
    }
    public void End()
    {
        if (_gesture is not { } before)
            return;
        _gesture = null;
        // A gesture that changed only the selection leaves no undo entry, but Changed still fires.
        if (!before.Areas.SequenceEqual(_areas)
         || !before.Styles.SequenceEqual(_styles))
            Push(before);
        Changed?.Invoke();
    }
    public bool Add(Rect area, HideStyle? style = null)
    {
        if (_areas.Count >= MaxAreas)
            return false;
        Record();
        _areas.Add(Fit(area));
        _styles.Add(style ?? DefaultStyle);
        Selected = _areas.Count - 1;
        Changed?.Invoke();
        return true;
    }
    public void Set(int index, Rect area)
    {
        if (index < 0 || index >= _areas.Count)
            return;
        var fitted = Fit(area);
        if (_areas[index] == fitted)
            return;
        Record();
        _areas[index] = fitted;
        Changed?.Invoke();
    }
    public void SetStyle(int index, HideStyle style)
    {
        if (index < 0 || index >= _styles.Count || _styles[index] == style)
            return;
        Record();
        _styles[index] = style;
        Changed?.Invoke();
    }
    public void Select(int index)
    {
        // Any out-of-range index, including any negative one, clears the selection.
        index = index >= 0 && index < _areas.Count ? index : -1;
        if (index == Selected)
            return;
        Selected = index;
        Changed?.Invoke();
    }
    public void SelectNext(int step)
    {
        if (_areas.Count == 0)
            return;
        // With nothing selected, a step of zero or more picks the first area and a negative step
        // picks the last. Otherwise the index wraps. The double modulo is needed because C# %
        // keeps the dividend's sign: with Count 3, Selected 0 and step -1, (-1 % 3 + 3) % 3 = 2.
        Select(Selected < 0
            ? step >= 0 ? 0 : _areas.Count - 1
            : ((Selected + step) % _areas.Count + _areas.Count) % _areas.Count);
    }
    public bool RemoveSelected()
    {
        if (Selected < 0)
            return false;
        Record();
        _areas.RemoveAt(Selected);
        _styles.RemoveAt(Selected);
        // Selection moves to the previous area, or stays at 0 when the first area is removed.
        Selected = _areas.Count == 0 ? -1 : Math.Max(0, Selected - 1);
        Changed?.Invoke();
        return true;
    }
    public void Clear()
    {
        if (_areas.Count == 0)
            return;
        Record();
        _areas.Clear();
        _styles.Clear();
        Selected = -1;
        Changed?.Invoke();
    }
    public void Nudge(int dx, int dy, int width, int height)
    {
        if (Selected < 0)
            return;
        Set(Selected, CropMath.Nudge(_areas[Selected], dx, dy, width, height));
    }
    public void Reset(IEnumerable<(Rect Area, HideStyle Style)> areas)
    {
        // Discards any open gesture and all history, so a reset cannot be undone.
        _gesture = null;
        _areas.Clear();
        _styles.Clear();
        foreach (var (area, style) in areas.Take(MaxAreas))
        {
            _areas.Add(Fit(area));
            _styles.Add(style);
        }
        _undo.Clear();
        _redo.Clear();
        Selected = -1;
        Changed?.Invoke();
    }
    public void Undo() => Step(_undo, _redo);
    public void Redo() => Step(_redo, _undo);
    public int HitTest(Avalonia.Point point)
    {
        // The selected area wins over overlapping ones. After it, the highest index wins.
        if (Selected >= 0 && _areas[Selected].Contains(point))
            return Selected;
        for (var index = _areas.Count - 1; index >= 0; index--)
            if (_areas[index].Contains(point))
                return index;
        return -1;
    }
    private void Step(List<Snapshot> from, List<Snapshot> to)
    {
        // Refused mid-gesture, because End would compare against state captured before the undo.
        if (from.Count == 0 || _gesture != null)
            return;
        var next = from[^1];
        from.RemoveAt(from.Count - 1);
        to.Add(Take());
        _areas.Clear();
        _areas.AddRange(next.Areas);
        _styles.Clear();
        _styles.AddRange(next.Styles);
        // Keeps the restored index inside the restored list, which gives -1 when the list is
        // empty.
        Selected = Math.Min(next.Selected, _areas.Count - 1);
        Changed?.Invoke();
    }
    private void Record()
    {
        if (_gesture == null)
            Push(Take());
    }
    private void Push(Snapshot snapshot)
    {
        _undo.Add(snapshot);
        // Beyond 100 entries the oldest snapshot is dropped.
        if (_undo.Count > MaxUndo)
            _undo.RemoveAt(0);
        // Any new edit invalidates the redo chain.
        _redo.Clear();
    }
    private Snapshot Take() => new(_areas.ToArray(), _styles.ToArray(), Selected);
    private static Rect Fit(Rect area)
    {
        // Reorders swapped edges, then clamps them. For example, Left 0.8 and Right 1.3 become
        // left 0.8 and right 1. An area lying wholly outside the range collapses to zero size.
        var left = Math.Clamp(Math.Min(area.Left, area.Right), 0, 1);
        var top = Math.Clamp(Math.Min(area.Top, area.Bottom), 0, 1);
        var right = Math.Clamp(Math.Max(area.Left, area.Right), left, 1);
        var bottom = Math.Clamp(Math.Max(area.Top, area.Bottom), top, 1);
        return new(left, top, right - left, bottom - top);
    }
    private readonly record struct Snapshot(Rect[] Areas, HideStyle[] Styles, int Selected);
}
