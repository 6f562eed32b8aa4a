using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
namespace Pelritor.Persistence;

/// <summary>Persistence contract for auditing job journals.</summary>
public interface IJobJournal
{
    /// <summary>Creates or replaces a job's durable snapshot.</summary>
    void Upsert(ConversionJob job);

    /// <summary>Reads unfinished jobs and at most ``limit`` of the newest terminal jobs.</summary>
    IReadOnlyList<StoredJob> ReadRecent(int limit = 200);

    /// <summary>Marks previously unfinished jobs as interrupted.</summary>
    void MarkInterrupted();

    /// <summary>Records that recovery began for one original journal item.</summary>
    bool TryMarkRecoveryStarted(string originalJobId, string replacementJobId);
}

/// <summary>Immutable journal projection with a copied preset.</summary>
public sealed class StoredJob
{
    /// <summary>Stable job identifier.</summary>
    public string Id { get; }
    /// <summary>UTC creation time.</summary>
    public DateTime CreatedAt { get; }
    /// <summary>Latest UTC update time.</summary>
    public DateTime UpdatedAt { get; }
    /// <summary>Immutable preset display name.</summary>
    public string PresetName { get; }
    private readonly Preset _preset;
    /// <summary>Copy of the preset snapshot for the item.</summary>
    public Preset Preset { get { return _preset.Clone(); } }
    /// <summary>Persisted state name.</summary>
    public string State { get; }
    /// <summary>All known source paths.</summary>
    public IReadOnlyList<string> SourceFiles { get; }
    /// <summary>Source paths of files that are pending, running, failed or cancelled.</summary>
    public IReadOnlyList<string> PendingSources { get; }
    /// <summary>Copied file-result projection.</summary>
    public IReadOnlyList<StoredFileResult> Files { get; }
    /// <summary>All persisted output paths from every file.</summary>
    public IReadOnlyList<string> Outputs { get; }
    /// <summary>Diagnostic error summary, when present.</summary>
    public string? ErrorSummary { get; }
    /// <summary>Replacement job identifier, when a recovery was queued.</summary>
    public string? RecoveryJobId { get; }

    internal StoredJob(string id, DateTime createdAt, DateTime updatedAt, string presetName, Preset preset,
        string state, IReadOnlyList<string> sourceFiles, IReadOnlyList<StoredFileResult> files, string? errorSummary,
        string? recoveryJobId)
    {
        Id = id; CreatedAt = createdAt; UpdatedAt = updatedAt; PresetName = presetName; _preset = preset.Clone();
        State = state;
        SourceFiles = Array.AsReadOnly(sourceFiles.ToArray());
        Files = Array.AsReadOnly(files.ToArray());
        PendingSources = Array.AsReadOnly(files.Where(f => f.State is "pending" or "running" or "failed" or "cancelled").Select(f => f.SourcePath).ToArray());
        Outputs = Array.AsReadOnly(files.SelectMany(f => f.Outputs).ToArray());
        ErrorSummary = errorSummary; RecoveryJobId = recoveryJobId;
    }
}

/// <summary>Immutable persisted file result.</summary>
public sealed record StoredFileResult
{
    /// <summary>Source path.</summary>
    public required string SourcePath { get; init; }
    /// <summary>Persisted file-state name.</summary>
    public required string State { get; init; }
    /// <summary>Progress fraction from 0 through 1.</summary>
    public double Progress { get; init; }
    /// <summary>Copied output paths.</summary>
    public IReadOnlyList<string> Outputs { get; init; } = Array.Empty<string>();
    /// <summary>Localization/category key for an error, when failed.</summary>
    public string? ErrorKey { get; init; }
    /// <summary>Safe user-facing diagnostic detail, when available.</summary>
    public string? ErrorDetail { get; init; }
    /// <summary>Localization/category key for an optional notice.</summary>
    public string? NoticeKey { get; init; }
}
