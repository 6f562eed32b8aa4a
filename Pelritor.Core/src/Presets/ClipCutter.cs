using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelritor.Core.Presets;

/// <summary>Edits over a clip's length, kept in pieces: kept pieces play, blank pieces
/// hold an empty space until closed up, removed pieces are left out.</summary>
public sealed class ClipCutter
{
    const int UndoDepth = 100;
    const double MinLength = 0.1;
    public const double MinSilence = 0.4;
    public const double SilencePadding = 0.12;

    List<ClipPiece> _pieces;
    double _fadeIn, _fadeOut;
    ClipMusic _music;
    string _joining;
    readonly Stack<State> _undo = new(), _redo = new();
    int _batching;

    public ClipCutter(double duration, ClipRange range)
    {
        Duration = Math.Max(0.1, duration);
        var clamped = ClipRange.Clamp(range.Start, range.End, Duration);
        _pieces = [new(clamped.Start, clamped.End, ClipPieceState.Kept)];
    }

    public event Action Changed;

    public double Duration { get; }
    public IReadOnlyList<ClipPiece> Pieces => _pieces;
    /// <summary>The start of the first piece.</summary>
    public double Start => _pieces[0].Start;
    /// <summary>The end of the last piece.</summary>
    public double End => _pieces[^1].End;
    public double FadeIn { get => _fadeIn; set => Change(() => _fadeIn = ClipEdit.Fade(value), _fadeIn != ClipEdit.Fade(value)); }
    public double FadeOut { get => _fadeOut; set => Change(() => _fadeOut = ClipEdit.Fade(value), _fadeOut != ClipEdit.Fade(value)); }
    public ClipMusic Music => _music?.Clone();
    /// <summary>The summed length of the pieces.</summary>
    public double Length => _pieces.Sum(p => p.Length);
    public bool HasGaps => _pieces.Any(p => p.State == ClipPieceState.Blank);
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>The piece holding the moment, or -1 outside the clip.</summary>
    public int IndexAt(double seconds)
    {
        if (seconds < Start || seconds > End) return -1;
        for (var i = 0; i < _pieces.Count; i++)
            if (seconds < _pieces[i].End || i == _pieces.Count - 1) return i;
        return -1;
    }

    /// <summary>Moves the start edge of the clip.</summary>
    public void MoveStart(double seconds)
    {
        if (!double.IsFinite(seconds)) return;
        var start = Math.Clamp(seconds, 0, Duration - MinLength);
        if (start == Start) return;
        Change(() =>
        {
            // Passing the end carries the whole clip along.
            if (start > End - MinLength)
            {
                Shift(start - Start);
                Bound(Start, Math.Min(End, Duration));
            }
            else Bound(start, End);
        });
    }

    /// <summary>Moves the end edge of the last piece.</summary>
    public void MoveEnd(double seconds)
    {
        if (!double.IsFinite(seconds)) return;
        var end = Math.Clamp(seconds, MinLength, Duration);
        if (end == End) return;
        Change(() =>
        {
            if (end < Start + MinLength)
            {
                Shift(end - End);
                Bound(Math.Max(0, Start), End);
            }
            else Bound(Start, end);
        });
    }

    /// <summary>Moves the whole clip in time, its length (blank pieces and all) kept.</summary>
    public void Move(double seconds)
    {
        if (!double.IsFinite(seconds)) return;
        var start = Math.Clamp(seconds, 0, Math.Max(0, Duration - (End - Start)));
        if (start != Start) Change(() => Shift(start - Start));
    }

    /// <summary>Sets the clip's length from its start, moved back when it would run past the end.</summary>
    public void SetLength(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds <= 0) return;
        var length = Math.Clamp(seconds, MinLength, Duration);
        var start = Math.Min(Start, Duration - length);
        Change(() => Bound(start, start + length), start != Start || start + length != End);
    }

    /// <summary>Cuts the piece holding the moment at that moment.</summary>
    public bool Split(double seconds)
    {
        var index = IndexAt(seconds);
        if (index < 0) return false;
        var piece = _pieces[index];
        if (seconds - piece.Start < MinLength || piece.End - seconds < MinLength) return false;
        Change(() =>
        {
            _pieces[index] = piece with { End = seconds };
            _pieces.Insert(index + 1, piece with { Start = seconds });
        });
        return true;
    }

    /// <summary>Marks a piece removed (with its length closed up) or blank (left empty).
    /// The last kept piece stays.</summary>
    public bool Remove(int index, bool closeUp)
    {
        if (index < 0 || index >= _pieces.Count) return false;
        var state = closeUp ? ClipPieceState.Removed : ClipPieceState.Blank;
        var piece = _pieces[index];
        if (piece.State == state || (piece.IsKept && _pieces.Count(p => p.IsKept) == 1)) return false;
        Change(() => _pieces[index] = piece with { State = state });
        return true;
    }

    /// <summary>Brings a cut piece back.</summary>
    public bool Restore(int index)
    {
        if (index < 0 || index >= _pieces.Count || _pieces[index].IsKept) return false;
        Change(() => _pieces[index] = _pieces[index] with { State = ClipPieceState.Kept });
        return true;
    }

    /// <summary>Closes one empty space up.</summary>
    public bool CloseGap(int index)
    {
        if (index < 0 || index >= _pieces.Count || _pieces[index].State != ClipPieceState.Blank) return false;
        Change(() => _pieces[index] = _pieces[index] with { State = ClipPieceState.Removed });
        return true;
    }

    /// <summary>Closes every empty space up: they leave the render,
    /// the kept pieces end up together.</summary>
    public int CloseGaps()
    {
        var blank = _pieces.Count(p => p.State == ClipPieceState.Blank);
        if (blank > 0)
            Change(() => _pieces = _pieces
                .Select(p => p.State == ClipPieceState.Blank ? p with { State = ClipPieceState.Removed } : p)
                .ToList());
        return blank;
    }

    /// <summary>Moves the end (or start) edge of a piece; cut neighbours the edge passes
    /// over are dropped. Returns where the edge ended up.</summary>
    public double TrimEdge(int index, bool end, double seconds)
    {
        if (index < 0 || index >= _pieces.Count || !double.IsFinite(seconds)) return double.NaN;
        var join = $"trim {index} {end}";
        if (end)
        {
            if (index == _pieces.Count - 1)
            {
                var to = Math.Clamp(seconds, _pieces[index].Start + MinLength, Duration);
                if (to != End) Change(() => Bound(Start, to), join: join);
                return End;
            }
            Change(() => MoveCut(index, seconds, true), join: join);
            return _pieces[Math.Min(index, _pieces.Count - 1)].End;
        }
        if (index == 0)
        {
            var from = Math.Clamp(seconds, 0, _pieces[0].End - MinLength);
            if (from != Start) Change(() => Bound(from, End), join: join);
            return Start;
        }
        var count = _pieces.Count;
        Change(() => MoveCut(index - 1, seconds, false), join: join);
        return _pieces[Math.Min(index + _pieces.Count - count, _pieces.Count - 1)].Start;
    }

    /// <summary>The volume of a piece, still when the index is off.</summary>
    public void SetVolume(int index, double volume)
    {
        if (index < 0 || index >= _pieces.Count || !double.IsFinite(volume)) return;
        var value = Math.Clamp(Math.Round(volume, 2), 0, ClipPart.MaxVolume);
        if (_pieces[index].Volume != value)
            Change(() => _pieces[index] = _pieces[index] with { Volume = value }, join: $"volume {index}");
    }

    /// <summary>Keeps the sound out of a piece.</summary>
    public void SetMuted(int index, bool muted)
    {
        if (index >= 0 && index < _pieces.Count && _pieces[index].Muted != muted)
            Change(() => _pieces[index] = _pieces[index] with { Muted = muted });
    }

    /// <summary>The speed of a piece, still when the index is off.</summary>
    public void SetSpeed(int index, double speed)
    {
        if (index < 0 || index >= _pieces.Count || !double.IsFinite(speed) || speed <= 0) return;
        var value = Math.Clamp(speed, ClipPart.MinSpeed, ClipPart.MaxSpeed);
        if (_pieces[index].Speed != value) Change(() => _pieces[index] = _pieces[index] with { Speed = value });
    }

    /// <summary>The sound laid under the clip, off with null.</summary>
    public void SetMusic(ClipMusic music) => Change(() => _music = music?.Clone());

    /// <summary>Moves the sound along the clip, in seconds.</summary>
    public void MoveMusic(double offset)
    {
        if (_music == null || !double.IsFinite(offset)) return;
        var value = Math.Clamp(offset, 0, Math.Max(0, Length - MinLength));
        if (value != _music.Offset) Change(() => _music = WithMusic(m => m.Offset = value), join: "music offset");
    }

    /// <summary>The volume the sound is rendered over the clip with, 1 being itself.</summary>
    public void SetMusicVolume(double volume)
    {
        if (_music == null || !double.IsFinite(volume)) return;
        var value = Math.Clamp(Math.Round(volume, 2), 0, ClipPart.MaxVolume);
        if (value != _music.Volume) Change(() => _music = WithMusic(m => m.Volume = value), join: "music volume");
    }

    ClipMusic WithMusic(Action<ClipMusic> change)
    {
        var music = _music.Clone();
        change(music);
        return music;
    }

    /// <summary>Cuts the silences out (with a small padding each side, so no audible
    /// pieces are nicked). The last kept piece stays. Returns the silences cut.</summary>
    public int RemoveSilences(IEnumerable<ClipRange> silences)
    {
        var cuts = new List<(double Start, double End)>();
        foreach (var silence in silences.OrderBy(s => s.Start))
        {
            var start = silence.Start <= Start + 1e-06 ? Start : silence.Start + SilencePadding;
            var end = silence.End >= End - 1e-06 ? End : silence.End - SilencePadding;
            start = Math.Max(start, Start);
            end = Math.Min(end, End);
            if (end - start >= Math.Max(MinSilence - 2 * SilencePadding, MinLength))
                cuts.Add((start, end));
        }
        if (cuts.Count == 0) return 0;

        // One step, one undo: everything lands together.
        var snapshot = Snapshot();
        var pieces = _pieces;
        var count = 0;
        foreach (var (start, end) in cuts)
        {
            pieces = Cut(pieces, start);
            pieces = Cut(pieces, end);
            var cut = pieces.Select(p =>
                p.IsKept && p.Start >= start - 1e-06 && p.End <= end + 1e-06
                    ? p with { State = ClipPieceState.Removed }
                    : p).ToList();
            if (cut.Any(p => p.IsKept)) { count++; pieces = cut; }
        }
        if (count == 0) return 0;

        Remember(snapshot);
        _joining = null;
        _pieces = pieces;
        Changed?.Invoke();
        return count;
    }

    /// <summary>Groups several edits into one undo step.</summary>
    public void Batch(Action changes, string join = null)
    {
        var snapshot = Snapshot();
        _batching++;
        try { changes(); } finally { _batching--; }
        if (_batching > 0 || Same(snapshot)) return;
        if (join != null && join == _joining && _undo.Count > 0) _redo.Clear();
        else Remember(snapshot);
        _joining = join;
        Changed?.Invoke();
    }

    bool Same(State state) =>
        state.Pieces.SequenceEqual(_pieces) && state.FadeIn == _fadeIn && state.FadeOut == _fadeOut
        && (state.Music == null ? _music == null
            : _music != null && state.Music.Path == _music.Path && state.Music.Offset == _music.Offset
                             && state.Music.Volume == _music.Volume && state.Music.From == _music.From);

    public bool Undo() => Step(_undo, _redo);
    public bool Redo() => Step(_redo, _undo);

    /// <summary>The cut as a clip edit: the kept pieces as parts, the blank pieces as
    /// blank parts, the removed pieces left out.</summary>
    public ClipEdit ToEdit()
    {
        var edit = new ClipEdit { FadeIn = FadeIn, FadeOut = FadeOut, Music = _music?.Clone() };
        foreach (var piece in _pieces.Where(p => p.State != ClipPieceState.Removed))
        {
            var blank = piece.State == ClipPieceState.Blank;
            if (edit.Parts.Count > 0)
            {
                var last = edit.Parts[^1];
                if (!blank && !last.Blank && Math.Abs(last.End - piece.Start) < 1e-9
                    && last.Volume == piece.Volume && last.Speed == piece.Speed && last.Muted == piece.Muted)
                {
                    last.End = piece.End;
                    continue;
                }
            }
            edit.Parts.Add(new()
            {
                Start = piece.Start, End = piece.End, Blank = blank,
                Volume = piece.Volume, Speed = piece.Speed, Muted = piece.Muted,
            });
        }
        if (!edit.Parts.Any(p => !p.Blank))
            throw new InvalidOperationException("Every piece of the clip is cut out.");
        return edit;
    }

    State Snapshot() => new(_pieces.ToList(), _fadeIn, _fadeOut, _music?.Clone());

    void Remember(State state)
    {
        _undo.Push(state);
        _redo.Clear();
        if (_undo.Count > UndoDepth)
        {
            var kept = _undo.Take(UndoDepth).Reverse().ToList();
            _undo.Clear();
            foreach (var item in kept) _undo.Push(item);
        }
    }

    /// <summary>Edits through the undo history, consecutive edits with the same join falling
    /// into one step (a drag of an edge); does nothing when nothing changes.</summary>
    void Change(Action change, bool changes = true, string join = null)
    {
        if (!changes) return;
        if (_batching > 0) { change(); return; }
        var snapshot = Snapshot();
        change();
        if (join != null && join == _joining && _undo.Count > 0) _redo.Clear();
        else Remember(snapshot);
        _joining = join;
        Changed?.Invoke();
    }

    bool Step(Stack<State> from, Stack<State> to)
    {
        if (from.Count == 0) return false;
        to.Push(Snapshot());
        (_pieces, _fadeIn, _fadeOut, _music) = from.Pop();
        _joining = null;
        Changed?.Invoke();
        return true;
    }

    void Shift(double delta) => _pieces = _pieces.Select(p => p with { Start = p.Start + delta, End = p.End + delta }).ToList();

    /// <summary>Moves the edge between pieces <paramref name="left"/> and left+1.
    /// Cut pieces the edge passes over are dropped; pulling a kept piece back from a kept
    /// neighbour leaves a removed piece between them.</summary>
    void MoveCut(int left, double seconds, bool growing)
    {
        if (growing)
        {
            var a = _pieces[left];
            var cut = Math.Max(seconds, a.Start + MinLength);
            while (left + 1 < _pieces.Count && !_pieces[left + 1].IsKept && cut >= _pieces[left + 1].End - MinLength)
                _pieces.RemoveAt(left + 1);
            var b = left + 1 < _pieces.Count ? _pieces[left + 1] : null;
            if (b == null) { Bound(Start, Math.Clamp(cut, a.Start + MinLength, Duration)); return; }
            cut = Math.Min(cut, b.End - MinLength);
            if (cut < a.End && a.IsKept && !b.IsKept)
            {
                _pieces[left] = a with { End = cut };
                _pieces[left + 1] = b with { Start = cut };
            }
            else if (cut < a.End && a.IsKept)
            {
                _pieces[left] = a with { End = cut };
                _pieces.Insert(left + 1, new(cut, b.Start, ClipPieceState.Removed, a.Volume, a.Speed, a.Muted));
                if (_pieces[left + 1].End - _pieces[left + 1].Start < 1e-9) _pieces.RemoveAt(left + 1);
            }
            else { _pieces[left] = a with { End = cut }; _pieces[left + 1] = b with { Start = cut }; }
        }
        else
        {
            var b = left + 1;
            var cut = Math.Min(seconds, _pieces[b].End - MinLength);
            while (b - 1 >= 0 && !_pieces[b - 1].IsKept && cut <= _pieces[b - 1].Start + MinLength)
                _pieces.RemoveAt(--b);
            var a = b - 1 >= 0 ? _pieces[b - 1] : null;
            if (a == null) { Bound(Math.Clamp(cut, 0, _pieces[b].End - MinLength), End); return; }
            cut = Math.Max(cut, a.Start + MinLength);
            if (cut > _pieces[b].Start && _pieces[b].IsKept && a.IsKept)
            {
                _pieces[b] = _pieces[b] with { Start = cut };
                _pieces.Insert(b, new(a.End, cut, ClipPieceState.Removed, _pieces[b].Volume, _pieces[b].Speed, _pieces[b].Muted));
            }
            else { _pieces[b] = _pieces[b] with { Start = cut }; _pieces[b - 1] = a with { End = cut }; }
        }
    }

    /// <summary>Sets the outer boundaries: pieces outside them are dropped, end pieces
    /// shorter than the minimum give way to their neighbour, and one piece is always kept.</summary>
    void Bound(double start, double end)
    {
        var pieces = _pieces
            .Select(p => p with { Start = Math.Max(p.Start, start), End = Math.Min(p.End, end) })
            .Where(p => p.End - p.Start > 1e-9)
            .ToList();
        if (pieces.Count == 0)
            pieces =
            [
                _pieces[start >= End ? ^1 : 0] with { Start = start, End = end }
            ];
        pieces[0] = pieces[0] with { Start = start };
        pieces[^1] = pieces[^1] with { End = end };
        while (pieces.Count > 1 && pieces[0].End - pieces[0].Start < MinLength)
        {
            pieces.RemoveAt(0);
            pieces[0] = pieces[0] with { Start = start };
        }
        while (pieces.Count > 1 && pieces[^1].End - pieces[^1].Start < MinLength)
        {
            pieces.RemoveAt(pieces.Count - 1);
            pieces[^1] = pieces[^1] with { End = end };
        }
        if (!pieces.Any(p => p.IsKept)) pieces[0] = pieces[0] with { State = ClipPieceState.Kept };
        _pieces = pieces;
    }

    static List<ClipPiece> Cut(List<ClipPiece> pieces, double seconds)
    {
        var index = pieces.FindIndex(p => seconds > p.Start + 1e-6 && seconds < p.End - 1e-6);
        if (index < 0) return pieces;
        var piece = pieces[index];
        var result = new List<ClipPiece>(pieces) { [index] = piece with { End = seconds } };
        result.Insert(index + 1, piece with { Start = seconds });
        return result;
    }

    sealed record State(List<ClipPiece> Pieces, double FadeIn, double FadeOut, ClipMusic Music);
}
