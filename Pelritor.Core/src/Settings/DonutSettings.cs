/*
 * Keeps the donut menu's size, opacity, captions and flip input, plus static rules that snap ring
 * multipliers onto a step grid and vet flip keys. The flip-key vetting rejects reserved navigation
 * keys and keys already bound as key chords. EffectiveFlipKey joins these rules: callers pass the
 * current trigger gestures and get back the key to listen for, or null so only the wheel flips.
 */
namespace Pelritor.Core.Settings;

using System;
using System.Collections.Generic;
using System.Linq;

/// Donut-menu geometry + trigger selection.
public sealed class DonutSettings
{
    /// Lowest opacity a donut may have, so the menu never vanishes completely.
    public const double MinOpacity = 0.1;
    /// <summary>
    /// These bounds allow 16 ring sizes (0.75 to 1.5 in 0.05 steps) and 21 spreads (1.0 to 3.0 in
    /// 0.1 steps).
    /// </summary>
    public const double MinGroupRingSize = 0.75;
    public const double MaxGroupRingSize = 1.5;
    public const double GroupRingSizeStep = 0.05;
    public const double MinGroupRingSpread = 1.0;
    public const double MaxGroupRingSpread = 3.0;
    public const double GroupRingSpreadStep = 0.1;

    public double OuterRadius { get; set; } = 150;
    public double HoleRatio { get; set; } = 0.42;
    public double Opacity { get; set; } = 0.96;
    public bool ShowCaptions { get; set; } = true;
    /// Group ring size multiplier (1.0 default), snapped by [ClampGroupRingSize].
    public double GroupRingSize { get; set; } = 1.0;
    /// Group ring spread multiplier (1.0 default), snapped by [ClampGroupRingSpread].
    public double GroupRingSpread { get; set; } = 1.0;
    /// Key used to flip the menu.
    /// Null or empty = flip with [DonutSettings.FlipWithWheel] only.
    public string FlipKey { get; set; } = "Tab";
    public bool FlipWithWheel { get; set; } = true;

    /// Keys that can't be used as a flip shortcut. Case-insensitive match.
    public static readonly IReadOnlySet<string> ReservedFlipKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Escape", "Enter", "Space", "Left", "Right", "Up", "Down", "Backspace"
    };

    public static double ClampGroupRingSize(double size) => OnStep(size, MinGroupRingSize, MaxGroupRingSize, GroupRingSizeStep);
    public static double ClampGroupRingSpread(double spread) => OnStep(spread, MinGroupRingSpread, MaxGroupRingSpread, GroupRingSpreadStep);

    /// Snaps [value] to the nearest [step] multiple within [min]..[max], rounded to two decimals.
    /// A non-finite value resets to the default `1.0`.
    private static double OnStep(double value, double min, double max, double step)
    {
        if (!double.IsFinite(value))
        {
            // NaN or an infinity returns 1.0, which lies inside both ranges.
            return 1.0;
        }

        // Clamping happens before snapping, and the outer rounding removes float drift: 1.23 with
        // step 0.05 gives 24.6, rounds to 25, and 25 × 0.05 gives 1.25.
        return Math.Round(Math.Round(Math.Clamp(value, min, max) / step) * step, 2);
    }

    /// Whether [key] is a valid, collision-free flip shortcut: non-empty, not in [ReservedFlipKeys],
    /// and not already bound as a key chord in [gestures].
    public static bool IsFlipKeyAllowed(string key, IEnumerable<TriggerGesture> gestures) =>
        !string.IsNullOrWhiteSpace(key) &&
        !ReservedFlipKeys.Contains(key) &&
        !gestures.Any(g => g.Kind == TriggerKind.KeyChord &&
                           string.Equals(g.Key, key, StringComparison.OrdinalIgnoreCase));

    /// The flip shortcut actually usable right now: the trimmed [FlipKey] if it passes [IsFlipKeyAllowed];
    /// otherwise [DefaultFlipKey] if that passes; otherwise null (wheel-only).
    public string EffectiveFlipKey(IEnumerable<TriggerGesture> gestures)
    {
        // A blank FlipKey returns null at once, without falling back to DefaultFlipKey.
        if (string.IsNullOrWhiteSpace(FlipKey))
        {
            return null;
        }

        // The sequence is listed once because both IsFlipKeyAllowed calls below may enumerate it.
        var list = gestures as IReadOnlyCollection<TriggerGesture> ?? gestures.ToList();
        // Trimming lets " F2 " match "F2". A reserved key such as "Space", or a key already used
        // by a key chord, falls through to the Tab fallback.
        if (IsFlipKeyAllowed(FlipKey.Trim(), list))
        {
            return FlipKey.Trim();
        }

        // Tab fails here too when a key chord already binds it, which leaves wheel-only flipping.
        return IsFlipKeyAllowed(DefaultFlipKey, list) ? DefaultFlipKey : null;
    }
    public const string DefaultFlipKey = "Tab";

    public DonutSettings Clone() => (DonutSettings)MemberwiseClone();
}
