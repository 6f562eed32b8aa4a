/*
 * Holds one preset's tracing settings: a mode, a palette size that defaults to 16 and a detail
 * percentage that defaults to 50. All of them are plain mutable properties that are read and
 * written directly. Clone gives each preset its own copy, so changing one preset does not affect
 * another.
 */
using System.Text.Json.Serialization;

namespace Pelritor.Core.Presets;

/// <summary>
/// Options applied when <see cref="ConversionMode.Trace"/> is selected
/// from the output-format picker. Today that's just potrace's backend
/// flavor (combination of two legacy CLI flags — see <see cref="TracingMode"/>),
/// but the record is unwrapped on purpose: future vector backends (color
/// tracers, edge-only Sobel, multi-pass smoothing, etc.) plug in here
/// without touching every call site.
///
/// CLR semantics: never null at runtime. The slot in
/// <see cref="ConversionArgs.Tracing"/> arrives as a default-constructed
/// instance when the caller doesn't override — so per-site fallback
/// checks are unnecessary, only the redundant-status gate, which reads
/// the (possibly default) record and decides whether to slot a TRACE
/// chip into the status row.
/// </summary>
public sealed class TracingOptions
{
    /// <summary>
    /// These are the inclusive bounds for Colors, exposed as public constants. The Colors setter
    /// stores any int, so a value such as 100 stays 100 here.
    /// </summary>
    public const int MinColors = 2;
    public const int MaxColors = 64;

    /// <summary>
    /// Mode has no initializer, so a new instance starts at the TracingMode member whose value is
    /// zero.
    /// </summary>
    public TracingMode Mode { get; set; }

    /// <summary>
    /// Target palette size for the outline tracer. Used by Color and
    /// Grayscale modes; the GUI shows this as the user's mental
    /// "number of colors" rather than asking them to think in
    /// posterize levels-per-channel. Mapped to potrace's
    /// <c>posterizeLevels</c> inside posterizeOptions().
    ///
    /// Range tuned to the practical 2..64 outline window: <= 64 reads
    /// as a releasable color-core outline image, above that you're back
    /// in photo posterization. Default of 16 picks a balanced palette
    /// (close to the DJI Comic filter look on a typical outdoor photo).
    ///
    /// Only meaningful in Color / Grayscale modes; ignored by
    /// TwoColor / Sobel which are binary by definition.
    /// </summary>
    public int Colors { get; set; } = 16;

    /// <summary>
    /// Percentage of extra generated geometry beyond the minimal shape that
    /// preserves color blocks. 0% keeps only broad color-core geometry,
    /// while 100% asks for finer contour detail.
    /// </summary>
    public int Detail { get; set; } = 50;

    /// <summary>
    /// MemberwiseClone returns object, hence the cast. Mode, Colors and Detail are all value types,
    /// so the copy shares no state with the source.
    /// </summary>
    public TracingOptions Clone() => (TracingOptions)MemberwiseClone();
}
