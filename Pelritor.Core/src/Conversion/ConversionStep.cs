using Pelritor.Core.Presets;

namespace Pelritor.Core.Conversion;

/// <summary>
/// One leg of a (possibly multi-step) conversion request: where the source is, what to convert it to, and what settings to convert it with.
/// </summary>
/// <param name="InputPath">Source file path.</param>
/// <param name="From">Source extension.</param>
/// <param name="To">Target extension.</param>
/// <param name="Preset">Conversion settings.</param>
/// <param name="Output">Decides where the produced file goes.</param>
/// <param name="WorkDirectory">Scratch directory for intermediate files.</param>
/// <param name="FrameSequence">Produce a sequence of frame images instead of a single output.</param>
/// <param name="Notice">Optional callback for non-fatal remarks about the job.</param>
/// <param name="MotionPhoto">This leg produces a Motion Photo.</param>
/// <param name="LivePhoto">This leg produces a Live Photo.</param>
/// <param name="MissingFonts">Optional callback invoked with configured fonts that were not found. <c>null</c> skips the check.</param>
/// <param name="OriginalSourcePath">Path of the user's selected source when <paramref name="InputPath"/> differs from it. <c>null</c> uses <paramref name="InputPath"/>.</param>
/// <param name="Caption">Caption / subtitle handling is enabled for this leg.</param>
/// <param name="Translate">Subtitle translation is enabled for this leg.</param>
public sealed record ConversionStep(
    string InputPath,
    string From,
    string To,
    Preset Preset,
    IOutputAllocator Output,
    string WorkDirectory,
    bool FrameSequence = false,
    Action<string>? Notice = null,
    bool MotionPhoto = false,
    bool LivePhoto = false,
    Action<IReadOnlyList<string>>? MissingFonts = null,
    string? OriginalSourcePath = null,
    bool Caption = false,
    bool Translate = false);
