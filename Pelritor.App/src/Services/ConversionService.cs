/*
 * Starts conversion jobs: one job per preset run over the files handed over, run by the JobQueue,
 * kept in the job journal while it runs and in the history once it ended.
 */
using Pelritor.Core.Conversion;
using Pelritor.Core.History;
using Pelritor.Core.Presets;
using Pelritor.Persistence;

namespace Pelritor.App.Services;

public sealed partial class ConversionService
{
    private SqliteJobJournal? _journal;

    private SqliteJobJournal Journal => _journal ??= new SqliteJobJournal(Path.Combine(store.Directory, "jobs.db"));

    /// <summary>Raised when a row of a running job changed.</summary>
    public event Action<ConversionJob, FileResult>? FileChanged;

    /// <summary>Raised once a job ended, after it was written to the history.</summary>
    public event Action<ConversionJob>? JobEnded;

    /// <summary>Runs <paramref name="preset"/> over <paramref name="paths"/> and returns the ended job;
    /// <paramref name="watchRuleId"/> names the watch rule it ran for in the history.</summary>
    public async Task<ConversionJob> RunAsync(Preset preset, IReadOnlyList<string> paths, CancellationToken cancellationToken = default, string? watchRuleId = null)
    {
        var settings = store.Settings;
        var job = new ConversionJob
        {
            Preset = settings.WithDefaultOutput(preset),
            PresetDisplayName = preset.Name,
            Sources = paths,
            Files = paths.Select(p => new FileResult { SourcePath = p, IsFolder = Directory.Exists(p) }).ToList(),
        };
        Journal.Upsert(job);
        await queue.RunAsync(job, settings.KeepFileDates, file => FileChanged?.Invoke(job, file), cancellationToken);
        Journal.Upsert(job);
        var entry = HistoryEntry.From(job);
        entry.WatchRuleId = watchRuleId;
        store.AddHistory(entry);
        JobEnded?.Invoke(job);
        return job;
    }
}
