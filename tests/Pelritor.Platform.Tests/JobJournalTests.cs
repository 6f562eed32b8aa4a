/*
 * Tests the SQLite job journal on a database file in a temporary folder. The tests cover storing a
 * job with its preset and file results, replacing it on upsert, marking unfinished jobs
 * interrupted when the journal is reopened, linking recovery jobs, limiting the recent list, and
 * refusing a newer schema.
 */
using Microsoft.Data.Sqlite;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Persistence;

namespace Pelritor.Platform.Tests;

/// <summary>The SQLite job journal on a temporary database.</summary>
public sealed class JobJournalTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pelritor-journal-").FullName;
    private string Database => Path.Combine(_folder, "jobs.db");

    /// <summary>
    /// Done files get full progress and an output beside the source with a .pdf extension, and
    /// failed files get an error key, so tests can check what the journal derives from file states.
    /// </summary>
    private static ConversionJob Job(JobState state, params (string Source, FileState State)[] files)
    {
        var job = new ConversionJob
        {
            Preset = new Preset { Name = "To PDF", TargetFormat = "pdf" },
            PresetDisplayName = "To PDF",
            State = state,
            Sources = files.Select(f => f.Source).ToArray(),
        };
        foreach (var (source, fileState) in files)
        {
            var file = new FileResult { SourcePath = source, State = fileState, Progress = fileState == FileState.Done ? 1 : 0 };
            if (fileState == FileState.Done) file.Outputs.Add(Path.ChangeExtension(source, ".pdf"));
            if (fileState == FileState.Failed) file.ErrorKey = "error.unreadable";
            job.Files.Add(file);
        }
        return job;
    }

    [Fact]
    public void AJobIsStoredAndReadBackWithItsPresetAndFiles()
    {
        var journal = new SqliteJobJournal(Database);
        var job = Job(JobState.CompletedWithErrors, ("/in/a.png", FileState.Done), ("/in/b.png", FileState.Failed));

        journal.Upsert(job);

        var stored = Assert.Single(journal.ReadRecent());
        Assert.Equal(job.Id, stored.Id);
        // A job completed with errors is stored as "failed"; only the done file's output is kept,
        // the failed file stays pending, and the summary joins its path and error key.
        Assert.Equal("failed", stored.State);
        Assert.Equal("pdf", stored.Preset.TargetFormat);
        Assert.Equal(["/in/a.png", "/in/b.png"], stored.SourceFiles);
        Assert.Equal(["/in/a.pdf"], stored.Outputs);
        Assert.Equal(["/in/b.png"], stored.PendingSources);
        Assert.Equal("/in/b.png: error.unreadable", stored.ErrorSummary);
    }

    [Fact]
    public void AnUpsertReplacesTheStateOfTheSameJob()
    {
        var journal = new SqliteJobJournal(Database);
        var job = Job(JobState.Running, ("/in/a.png", FileState.Running));
        journal.Upsert(job);

        job.State = JobState.Completed;
        job.Files[0].State = FileState.Done;
        job.Files[0].Outputs.Add("/in/a.pdf");
        // The same Id is upserted twice, so one record is expected, carrying the later state and
        // output.
        journal.Upsert(job);

        var stored = Assert.Single(journal.ReadRecent());
        Assert.Equal("completed", stored.State);
        Assert.Equal(["/in/a.pdf"], stored.Outputs);
    }

    [Fact]
    public void UnfinishedJobsAreMarkedInterruptedAtTheNextStart()
    {
        new SqliteJobJournal(Database).Upsert(Job(JobState.Running, ("/in/a.png", FileState.Running)));
        new SqliteJobJournal(Database).Upsert(Job(JobState.Completed, ("/in/b.png", FileState.Done)));

        // A new journal on the same file acts as the next start; only the running job should
        // become interrupted, and Order makes the check independent of read order.
        var reopened = new SqliteJobJournal(Database);
        reopened.MarkInterrupted();

        Assert.Equal(["completed", "interrupted"], reopened.ReadRecent().Select(j => j.State).Order());
    }

    [Fact]
    public void RecoveryIsRecordedOnceAndOnlyBetweenKnownJobs()
    {
        var journal = new SqliteJobJournal(Database);
        var original = Job(JobState.Running, ("/in/a.png", FileState.Running));
        var replacement = Job(JobState.Queued, ("/in/a.png", FileState.Pending));
        journal.Upsert(original);
        journal.MarkInterrupted();

        // Recovery is refused while the replacement job is not yet stored, accepted once after it
        // is, and refused on a repeat, so the link is written once.
        Assert.False(journal.TryMarkRecoveryStarted(original.Id, replacement.Id));
        journal.Upsert(replacement);
        Assert.True(journal.TryMarkRecoveryStarted(original.Id, replacement.Id));
        Assert.False(journal.TryMarkRecoveryStarted(original.Id, replacement.Id));

        Assert.Equal(replacement.Id, journal.ReadRecent().Single(j => j.Id == original.Id).RecoveryJobId);
    }

    [Fact]
    public void ReadRecentKeepsUnfinishedJobsBeyondTheLimitOfFinishedOnes()
    {
        var journal = new SqliteJobJournal(Database);
        var unfinished = Job(JobState.Queued, ("/in/a.png", FileState.Pending));
        journal.Upsert(unfinished);
        for (var i = 0; i < 3; i++) journal.Upsert(Job(JobState.Completed, ($"/in/{i}.png", FileState.Done)));

        var recent = journal.ReadRecent(limit: 2);

        // With a limit of 2, the three finished jobs are cut to two while the queued job is kept
        // anyway, giving 3.
        Assert.Equal(3, recent.Count);
        Assert.Contains(recent, j => j.Id == unfinished.Id);
    }

    [Fact]
    public void ADatabaseOfANewerSchemaIsRefused()
    {
        // Pooling=False makes disposing the connection really close the file, so the journal then
        // opens a database whose user_version is already 2.
        using (var connection = new SqliteConnection($"Data Source={Database};Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA user_version = 2;";
            command.ExecuteNonQuery();
        }

        Assert.Throws<InvalidDataException>(() => new SqliteJobJournal(Database));
    }

    public void Dispose() => Directory.Delete(_folder, true);
}
