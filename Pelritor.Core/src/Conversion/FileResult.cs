
namespace Pelritor.Core.Conversion;

/// <summary>
/// The per-item outcome of a conversion run, consumed by <see cref="JobState"/>.
/// </summary>
public sealed class FileResult
{
    /// <summary>The path this row owns — a single file, or a folder when <see cref="IsFolder"/> is set.</summary>
    public required string SourcePath { get; set; }

    /// <summary>
    /// A folder queued for conversion rather than a single file.
    /// </summary>
    public bool IsFolder { get; init; }

    /// <summary>Worker-side lifecycle of this row.</summary>
    public FileState State { get; set; } = FileState.Pending;

    /// <summary>Fraction <c>[0,1]</c> driving the per-file bar while <see cref="State"/> is <see cref="FileState.Running"/>.</summary>
    public double Progress { get; set; }

    /// <summary>Outcome stable key ("Success" / "Stopped" / "OcrNoText" / "TranslateUnreachable" or a converter tag) — a VALUE, never a db id, so it survives localization changes.</summary>
    public string? ErrorKey { get; set; }

    /// <summary>The route that produced this row's failure, if any.</summary>
    public RouteRequest? FailedRoute { get; set; }

    /// <summary>True once this row's output was written.</summary>
    public bool Saved { get; set; }

    /// <summary>
    /// The live byte progress of a still-processing row, else <c>null</c>. Held as the numeric
    /// pair rather than a pre-formatted string so each view formats it with its own culture.
    /// </summary>
    public TransferProgress? Transfer { get; set; }

    /// <summary>Raw detail text shown under a failure or notice chip — a converter stderr tail, FFmpeg's line, a connection reason — or <c>null</c> when the outcome was a clean success.</summary>
    public string? ErrorDetail { get; set; }

    /// <summary>Per-file notice key or <c>null</c> — non-fatal conditions that don't change <see cref="State"/>: metadata couldn't be carried over, the format has no metadata reader, a size cap clamped output, an OCR language pack wasn't found locally.</summary>
    public string? NoticeKey { get; set; }

    /// <summary>Parallel to <see cref="NoticeKey"/> — a short reason suffix appended to the notice strip ("… — metadata not copied" style).</summary>
    public string? NoticeReasonKey { get; set; }

    /// <summary>Raw detail text for <see cref="NoticeKey"/> (a converter's stderr tail, a clamp summary, …), shown under it in the expanded strip.</summary>
    public string? NoticeDetail { get; set; }

    /// <summary>Source was below the minimum size — the row is flagged by direct property access instead of by a failure event.</summary>
    public bool UnderMinimumSize { get; set; }

    /// <summary>Anchor-chip visibility — true exactly when a notice or a minimum-size flag is set for this row.</summary>
    public bool HasNotice => NoticeKey is not null || UnderMinimumSize;

    /// <summary>The original was moved to the Trash after a successful save.</summary>
    public bool OriginalInTrash { get; set; }

    /// <summary>
    /// Every main output THIS row wrote. Read straight off the row. A list, never a path:
    /// a folder row genuinely has many outputs under its one source.
    /// </summary>
    public List<string> Outputs { get; } = new();

    /// <summary>Titles that fell back to a substitute face for THIS file ("Title → Replacement"), one pair per distinct missing title.</summary>
    public IReadOnlyList<string> MissingFonts { get; set; } = Array.Empty<string>();

    /// <summary>True when this row's source sits in a compressed archive entry (see <see cref="ArchiveEntryStore"/>).</summary>
    public bool NeedsFetch { get; init; }
}
