using Pelritor.Core.Settings;

namespace Pelritor.App.Services.Triggers;

/// <summary>Turns raw pointer and key input into trigger gestures: a mouse trigger fires once its
/// button has been held for the trigger's hold time without the pointer moving past its threshold,
/// so a short click or a drag stays what it was; a key chord fires when its key goes down with
/// exactly its modifiers. Input may arrive on any thread; <paramref name="fired"/> gets the gesture
/// and the pointer's screen position.</summary>
internal sealed class GestureDetector(Action<TriggerGesture, int, int> fired, TimeProvider? time = null)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly Lock _lock = new();
    private IReadOnlyList<TriggerGesture> _gestures = [];
    private Pending? _pending;
    private int _x, _y;

    private sealed record Pending(TriggerGesture Gesture, TriggerMouseButton Button, int X, int Y)
    {
        public ITimer? Timer { get; set; }
    }

    /// <summary>The gestures to look for; only enabled ones count.</summary>
    public void SetGestures(IEnumerable<TriggerGesture> gestures)
    {
        lock (_lock)
        {
            _gestures = gestures.Where(g => g.IsEnabled).ToList();
            Cancel();
        }
    }

    public void MouseDown(TriggerMouseButton button, int x, int y, ModifierKeys modifiers)
    {
        lock (_lock)
        {
            Cancel();
            (_x, _y) = (x, y);
            var gesture = _gestures.FirstOrDefault(g => g.Kind == TriggerKind.MouseButton && g.Button == button && g.Modifiers == modifiers);
            if (gesture is null)
                return;
            var pending = new Pending(gesture, button, x, y);
            _pending = pending;
            pending.Timer = _time.CreateTimer(_ => Held(pending), null, TimeSpan.FromMilliseconds(Math.Max(0, gesture.HoldMs)), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>A button came up; <see cref="TriggerMouseButton.None"/> stands for all of them.</summary>
    public void MouseUp(TriggerMouseButton button, int x, int y)
    {
        lock (_lock)
        {
            (_x, _y) = (x, y);
            if (_pending is { } pending && (button == TriggerMouseButton.None || button == pending.Button))
                Cancel();
        }
    }

    public void MouseMove(int x, int y, ModifierKeys modifiers, TriggerMouseButton held)
    {
        lock (_lock)
        {
            (_x, _y) = (x, y);
            if (_pending is not { } pending)
                return;
            var moved = Math.Max(Math.Abs(x - pending.X), Math.Abs(y - pending.Y));
            if (moved > pending.Gesture.Threshold || modifiers != pending.Gesture.Modifiers || held != pending.Button)
                Cancel();
        }
    }

    /// <summary>A key went down, by its stored name (see KeyNames).</summary>
    public void KeyDown(string key, ModifierKeys modifiers)
    {
        TriggerGesture? gesture;
        int x, y;
        lock (_lock)
        {
            gesture = _gestures.FirstOrDefault(g => g.Kind == TriggerKind.KeyChord && g.Modifiers == modifiers
                && string.Equals(g.Key, key, StringComparison.OrdinalIgnoreCase));
            (x, y) = (_x, _y);
        }
        if (gesture is not null)
            fired(gesture, x, y);
    }

    private void Held(Pending pending)
    {
        lock (_lock)
        {
            if (_pending != pending)
                return;
            Cancel();
        }
        fired(pending.Gesture, pending.X, pending.Y);
    }

    private void Cancel()
    {
        _pending?.Timer?.Dispose();
        _pending = null;
    }
}
