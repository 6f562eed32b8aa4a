/*
 * Keeps every mark as a mutable Annotation in a list capped at MaxMarks. Each editing call runs
 * Record before it mutates, and Record either pushes a cloned snapshot onto the undo stack or,
 * while a Begin/End gesture is open, only notes that something changed. End pushes the snapshot
 * taken at Begin once, and Cancel restores it. Undo and Redo swap the current state with the top
 * of the other stack, and both are refused while a gesture is open. Changed fires after each
 * visible mutation.
 */
namespace Pelritor.App.Controls;

using Pelritor.Core.Presets;

// Annotations in progress at the crop overlay: a fixed-capacity mark list plus the
// two edit histories. A drag groups every change of the stroke under one Begin/End,
// and a canceled gesture rewinds that group to the marks present when it began.
public sealed class AnnotationSet
{
    public const int MaxMarks = 500;

    /// <summary>
    /// When the 101st snapshot is pushed, the oldest is dropped, so at most 100 edits can be
    /// undone.
    /// </summary>
    private const int MaxUndo = 100;

    /// <summary>
    /// Holds cloned marks and the selection index as they were, so the selection comes back with
    /// the marks.
    /// </summary>
    private sealed record Snapshot(Annotation[] Marks, int Selected);

    private readonly List<Annotation> _marks = [];
    private readonly List<Snapshot> _undo = [];
    private readonly List<Snapshot> _redo = [];
    /// <summary>
    /// Non-null exactly while a gesture is open; it holds the state to return to on Cancel, or to
    /// push on End.
    /// </summary>
    private Snapshot? _gesture;
    private bool _gestureChanged;

    public IReadOnlyList<Annotation> Marks => _marks;
    public int Selected { get; private set; } = -1;
    public Annotation? SelectedMark => Selected < 0 ? null : _marks[Selected];
    public int Count => _marks.Count;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    // One more than the highest number label currently present.
    public int NextNumber => _marks
        .Where(m => m.Kind == AnnotationKind.Number)
        .Select(m => m.Number)
        .DefaultIfEmpty(0)
        .Max() + 1;

    // Every mutation raises this; the overlay binds its invalidation to it.
    public event Action? Changed;

    // A contiguous edit — one brush stroke can be dozens of presses — collapses to a
    // single undo step.
    public void Begin()
    {
        // A second Begin inside an open gesture keeps the snapshot from the first one.
        _gestureChanged &= _gesture is not null;
        _gesture ??= Take();
    }

    public void End()
    {
        if (_gesture is not { } before)
            return;
        _gesture = null;
        // A gesture that edited nothing, such as a click on empty space, pushes no step and leaves
        // the redo stack intact.
        if (_gestureChanged)
            Push(before);
        Changed?.Invoke();
    }

    // A press that turned out to be a pan or a zoom has no edit to undo, and with a
    // bounded history the next real step would come out a step short.
    public void Cancel()
    {
        if (_gesture is not { } before)
            return;
        _gesture = null;
        // The undo and redo stacks are left untouched, since nothing was pushed for this gesture.
        Restore(before);
        Changed?.Invoke();
    }

    // Refused at capacity, so a held draw cannot grow without bound; returns whether
    // the mark was kept. The state before the addition is recorded first.
    public bool Add(Annotation mark)
    {
        if (_marks.Count >= MaxMarks)
            return false;
        Record();
        _marks.Add(mark);
        // The new mark becomes the selection.
        Selected = _marks.Count - 1;
        Changed?.Invoke();
        return true;
    }

    // Mutates the mark in place, with the original state recorded first.
    public void Change(int index, Action<Annotation> change)
    {
        if (index < 0 || index >= _marks.Count)
            return;
        Record();
        change(_marks[index]);
        Changed?.Invoke();
    }

    public void Select(int index)
    {
        // Any out-of-range index, including a too-large one, becomes -1, meaning no selection.
        index = index >= 0 && index < _marks.Count ? index : -1;
        if (index == Selected)
            return;
        Selected = index;
        Changed?.Invoke();
    }

    public void SelectNext(int step)
    {
        if (_marks.Count == 0)
            return;
        // With nothing selected, a forward step picks the first mark and a backward step the last.
        // Otherwise the index wraps: with 3 marks, Selected 0 and step -1, ((0-1)%3+3)%3 = 2.
        Select(Selected < 0
            ? step >= 0 ? 0 : _marks.Count - 1
            : ((Selected + step) % _marks.Count + _marks.Count) % _marks.Count);
    }

    // The caller passes the pixel delta and the displayed size, so the move is the
    // same on screen whatever the zoom. Clamped so no point of the mark leaves the
    // photo.
    public void Nudge(int dx, int dy, int width, int height)
    {
        if (SelectedMark is not { } mark || width <= 0 || height <= 0)
            return;
        // The bounds keep the mark's lowest X at or above 0 and its highest X at or below 1. For
        // example, dx 10 over width 200 asks for 0.05, but a mark whose rightmost point is at 0.98
        // moves only 0.02.
        var moveX = Math.Clamp((double)dx / width, -mark.Points.Min(p => p.X), 1 - mark.Points.Max(p => p.X));
        var moveY = Math.Clamp((double)dy / height, -mark.Points.Min(p => p.Y), 1 - mark.Points.Max(p => p.Y));
        // A mark already against the edge in the pushed direction records no empty undo step.
        if (moveX == 0 && moveY == 0)
            return;
        Change(Selected, moved =>
        {
            for (var i = 0; i < moved.Points.Count; i++)
                moved.Points[i] = new AnnotationPoint { X = moved.Points[i].X + moveX, Y = moved.Points[i].Y + moveY };
        });
    }

    public bool RemoveSelected()
    {
        if (Selected < 0)
            return false;
        Record();
        _marks.RemoveAt(Selected);
        // The selection is cleared rather than moved to a neighbour.
        Selected = -1;
        Changed?.Invoke();
        return true;
    }

    // The trail restarts on a new photo, or the first undo would bring back the last
    // one's marks over an unrelated crop.
    public void Reset()
    {
        // Dropping the open gesture means a following End or Cancel returns at once.
        _gesture = null;
        _marks.Clear();
        _undo.Clear();
        _redo.Clear();
        Selected = -1;
        Changed?.Invoke();
    }

    public void Undo() => Step(_undo, _redo);
    public void Redo() => Step(_redo, _undo);

    private void Step(List<Snapshot> from, List<Snapshot> to)
    {
        // Refused mid-gesture, because End would otherwise push the Begin snapshot over the undone
        // state.
        if (from.Count == 0 || _gesture is not null)
            return;
        var snapshot = from[^1];
        from.RemoveAt(from.Count - 1);
        // The current state goes onto the opposite stack so the step can be reversed. This
        // bypasses Push, so the redo stack is not cleared here.
        to.Add(Take());
        Restore(snapshot);
        Changed?.Invoke();
    }

    // Inside a gesture the state to return to was taken at Begin, so only the fact
    // that something changed is noted; "one step" means one gesture.
    private void Record()
    {
        if (_gesture is null)
            Push(Take());
        else
            _gestureChanged = true;
    }

    private void Push(Snapshot snapshot)
    {
        _undo.Add(snapshot);
        if (_undo.Count > MaxUndo)
            _undo.RemoveAt(0);
        _redo.Clear(); // a new edit leaves the timeline it branched from
    }

    /// <summary>
    /// Each mark is cloned, so in-place edits through Change cannot alter a stored snapshot.
    /// </summary>
    private Snapshot Take() => new([.. _marks.Select(m => m.Clone())], Selected);

    // Clones out as well as in: the snapshot stays on a stack it may leave several
    // times over, and edits made after one restore must not leak into the next.
    private void Restore(Snapshot snapshot)
    {
        _marks.Clear();
        _marks.AddRange(snapshot.Marks.Select(m => m.Clone()));
        // If no marks remain, this yields -1, meaning no selection.
        Selected = Math.Min(snapshot.Selected, _marks.Count - 1);
    }
}
