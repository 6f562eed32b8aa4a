/*
 * Parses JSON pointer snapshots from the GNOME extension and turns consecutive button masks into
 * press, release and move calls on GestureDetector. Parse checks the size and a numeric Version
 * first, then deserializes the record and range-checks its fields. GnomePointerInput keeps the
 * last applied button mask and compares each new snapshot against it bit by bit. After
 * construction or Reset, snapshots are ignored until one arrives with no buttons down.
 */
using System;
using System.Linq;
using System.Text.Json;
using Pelritor.Core.Settings;

namespace Pelritor.App.Services.Triggers;

/// <summary>What a line from the GNOME extension turned out to be.</summary>
internal enum GnomePointerParse { Valid, Invalid, OtherVersion }

internal sealed record GnomePointerState(int Version, int X, int Y, int Modifiers, int Buttons, string Process, bool Desktop, bool Blocked)
{
    public const int ProtocolVersion = 1;

    public static bool TryParse(string json, out GnomePointerState state)
        => Parse(json, out state) == GnomePointerParse.Valid;

    /// <summary>
    /// Version is read before full deserialization so a mismatch reports OtherVersion rather than
    /// failing on differing fields; for example {"Version":2} gives OtherVersion, while
    /// {"Version":"1"} gives Invalid.
    /// </summary>
    public static GnomePointerParse Parse(string json, out GnomePointerState state)
    {
        state = null!;
        // One stalled pointer-poll must not make the UI parse an unbounded buffer.
        if (json.Length > 2048)
        {
            return GnomePointerParse.Invalid;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("Version", out var version)
                || version.ValueKind != JsonValueKind.Number
                || !version.TryGetInt32(out var value))
            {
                return GnomePointerParse.Invalid;
            }
            if (value != ProtocolVersion)
            {
                return GnomePointerParse.OtherVersion;
            }

            var parsed = JsonSerializer.Deserialize<GnomePointerState>(document.RootElement);
            // Buttons is limited to five bits (0..31), matching the five bits Apply walks. X and Y
            // are widened to long so that Math.Abs on int.MinValue cannot throw. A null Process
            // passes.
            if (parsed is not null
                && parsed.Modifiers is >= 0 and <= 15
                && parsed.Buttons is >= 0 and <= 31
                && Math.Abs((long)parsed.X) <= 1_000_000
                && Math.Abs((long)parsed.Y) <= 1_000_000
                && (parsed.Process?.Length ?? 0) <= 256)
            {
                state = parsed;
                return GnomePointerParse.Valid;
            }
        }
        catch (JsonException)
        {
        }
        return GnomePointerParse.Invalid;
    }
}

/// <summary>Feeds portal-polled button edges into GestureDetector even though GNOME emits no outside click event.</summary>
internal sealed class GnomePointerInput
{
    private readonly GestureDetector detector;
    private int _buttons;
    private bool _ready;

    public GnomePointerInput(GestureDetector detector) => this.detector = detector;

    public void Reset(int x, int y)
    {
        // A release with no specific button is sent so the detector can drop any gesture in
        // progress; clearing _ready makes Apply wait for an all-up snapshot.
        detector.MouseUp(TriggerMouseButton.None, x, y);
        _buttons = 0;
        _ready = false;
    }

    public void Apply(GnomePointerState state)
    {
        if (state.Blocked)
        {
            Reset(state.X, state.Y);
            return;
        }

        // A button that was already down when the next window opened may have no press edge here.
        if (!_ready) { _ready = state.Buttons == 0; return; }

        var mods = (ModifierKeys)state.Modifiers;
        // Bit n maps to TriggerMouseButton n+1, and each bit's release is checked before its
        // press. For example, with the previous mask 0b01 and the new mask 0b10, bit 0 sends
        // MouseUp for button 1 and bit 1 sends MouseDown for button 2.
        for (var bit = 0; bit < 5; bit++)
        {
            var mask = 1 << bit;
            if ((_buttons & mask) != 0 && (state.Buttons & mask) == 0)
                detector.MouseUp((TriggerMouseButton)(bit + 1), state.X, state.Y);
            if ((_buttons & mask) == 0 && (state.Buttons & mask) != 0)
                detector.MouseDown((TriggerMouseButton)(bit + 1), state.X, state.Y, mods);
        }
        _buttons = state.Buttons;
        // The lowest set bit is reported as the held button. With no bits set, FirstOrDefault
        // yields -1, which maps to None.
        var held = Enumerable.Range(0, 5).FirstOrDefault(bit => (_buttons & (1 << bit)) != 0, -1);
        detector.MouseMove(state.X, state.Y, mods, held < 0 ? TriggerMouseButton.None : (TriggerMouseButton)(held + 1));
    }
}
