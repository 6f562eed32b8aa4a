/*
 * Keeps a SQLite journal of conversion jobs so that unfinished work can be found and recovered
 * after a restart. The constructor builds a connection string and runs Initialize, which creates
 * or checks the schema. Each public method then takes the lock, throws if disposed, opens its own
 * connection and runs one statement. Upsert stores a job snapshot, MarkInterrupted turns leftover
 * queued or running rows into interrupted ones, TryMarkRecoveryStarted links an original job to
 * its replacement, and ReadRecent reads rows back as StoredJob values. Presets, sources and file
 * results are stored as JSON text through JournalJsonContext.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Encodings.Web;
using Microsoft.Data.Sqlite;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
namespace Pelritor.Persistence;

/// <summary>Bounded SQLite auditing journal.</summary>
public sealed class SqliteJobJournal : IJobJournal, IDisposable
{
    private const int SchemaVersion = 1;
    /// <summary>
    /// Serializes every public call and Dispose, so the _disposed check and the database work never
    /// overlap with another call on this instance.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly string _connectionString;
    private bool _disposed;

    /// <summary>Initializes the database and its schema, rejecting newer schema versions.</summary>
    public SqliteJobJournal(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        var fullPath = Path.GetFullPath(databasePath);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // With pooling off, disposing each per-call connection closes its file handle.
        // DefaultTimeout is the command timeout in seconds.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = fullPath, Mode = SqliteOpenMode.ReadWriteCreate, DefaultTimeout = 5, Pooling = false }.ToString();
        Initialize();
    }

    /// <summary>Stores the latest immutable job snapshot.</summary>
    public void Upsert(ConversionJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        using var scope = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Mapping the state before opening a connection means an unknown state throws before
        // anything is written.
        var state = JobStateName(job.State);
        var files = job.Files.Select(CaptureFile).ToArray();
        // Only files captured as "failed" contribute. For example, a failed "a.mkv" with no detail
        // and no key yields "a.mkv: Conversion failed". A failed job with no failed files gets a
        // null summary.
        var errors = files.Where(f => f.State == "failed").Select(f => $"{f.SourcePath}: {f.ErrorDetail ?? f.ErrorKey ?? "Conversion failed"}").ToArray();
        var error = errors.Length == 0 ? null : string.Join(Environment.NewLine, errors);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // On conflict, only updated_at, state, files_json and error_summary change. created_at,
        // the preset name, the preset JSON and the source list keep the values from the first
        // insert.
        command.CommandText = """
INSERT INTO jobs (id, created_at, updated_at, preset_name, preset_json, source_files_json,
                  state, files_json, error_summary)
VALUES ($id, $created, $updated, $name, $preset, $sources, $state, $files, $error)
ON CONFLICT(id) DO UPDATE SET
    updated_at = excluded.updated_at, state = excluded.state,
    files_json = excluded.files_json, error_summary = excluded.error_summary;
""";
        command.Parameters.AddWithValue("$id", job.Id);
        command.Parameters.AddWithValue("$created", job.CreatedAt.ToString("O", CultureInfo.InvariantCulture));
        // updated_at comes from the clock at write time rather than from the job. ReadRecent
        // orders rows by this text value.
        command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$name", job.PresetDisplayName);
        command.Parameters.AddWithValue("$preset", JsonSerializer.Serialize(job.Preset.Clone(), JournalJsonContext.Default.Preset));
        command.Parameters.AddWithValue("$sources", JsonSerializer.Serialize(job.Sources.ToArray(), JournalJsonContext.Default.StringArray));
        command.Parameters.AddWithValue("$state", state);
        command.Parameters.AddWithValue("$files", JsonSerializer.Serialize(files, JournalJsonContext.Default.StoredFileResultArray));
        // A null summary is stored as SQL NULL, which ReadRecent maps back to null through
        // IsDBNull.
        command.Parameters.AddWithValue("$error", error is null ? DBNull.Value : error);
        command.ExecuteNonQuery();
    }

    /// <summary>Reads recent entries in newest-update order.</summary>
    public IReadOnlyList<StoredJob> ReadRecent(int limit = 200)
    {
        // A limit of 0 is allowed: the subquery then selects nothing, and only unfinished,
        // unlinked jobs are returned.
        ArgumentOutOfRangeException.ThrowIfNegative(limit);
        using var scope = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The first branch returns every queued, running or interrupted job that has no recovery
        // link, with no bound. The second branch returns the newest $limit rows that are terminal
        // or already linked. For example, with limit 2, one unlinked interrupted job and three
        // completed jobs, three rows come back. The LEFT JOIN supplies replacement_job_id, or NULL
        // when there is no link.
        command.CommandText = """
SELECT j.id, j.created_at, j.updated_at, j.preset_name, j.preset_json, j.source_files_json, j.state,
       j.files_json, j.error_summary, recovery.replacement_job_id
FROM jobs AS j LEFT JOIN recovery_links AS recovery ON recovery.original_job_id = j.id
WHERE (j.state IN ('queued', 'running', 'interrupted') AND recovery.original_job_id IS NULL)
   OR j.id IN (
       SELECT terminal.id FROM jobs AS terminal
       LEFT JOIN recovery_links AS link ON link.original_job_id = terminal.id
       WHERE terminal.state NOT IN ('queued', 'running', 'interrupted') OR link.original_job_id IS NOT NULL
       ORDER BY terminal.updated_at DESC, terminal.id DESC LIMIT $limit)
ORDER BY j.updated_at DESC, j.id DESC;
""";
        command.Parameters.AddWithValue("$limit", limit);
        using var reader = command.ExecuteReader();
        var jobs = new List<StoredJob>();
        while (reader.Read())
        {
            var preset = JsonSerializer.Deserialize(reader.GetString(4), JournalJsonContext.Default.Preset)
                ?? throw new InvalidDataException("The job journal contains a missing preset snapshot.");
            var sources = JsonSerializer.Deserialize(reader.GetString(5), JournalJsonContext.Default.StringArray)
                ?? throw new InvalidDataException("The job journal contains missing sources.");
            var files = JsonSerializer.Deserialize(reader.GetString(7), JournalJsonContext.Default.StoredFileResultArray)
                ?? throw new InvalidDataException("The job journal contains missing file results.");
            // Each Outputs list is rewrapped as a read-only copy, so the array produced by
            // deserialization is not handed out directly.
            files = files.Select(f => f with { Outputs = Array.AsReadOnly(f.Outputs.ToArray()) }).ToArray();
            // The ordinals 0 to 9 follow the column order of the SELECT above.
            jobs.Add(new StoredJob(
                reader.GetString(0), ParseDate(reader.GetString(1)), ParseDate(reader.GetString(2)),
                reader.GetString(3), preset, reader.GetString(6), sources, files,
                reader.IsDBNull(8) ? null : reader.GetString(8), reader.IsDBNull(9) ? null : reader.GetString(9)));
        }
        return jobs.AsReadOnly();
    }

    /// <summary>Marks pre-existing incomplete jobs interrupted at startup.</summary>
    public void MarkInterrupted()
    {
        using var scope = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Every queued or running row present at call time is changed, including rows written
        // earlier by this process. Call it before new jobs are upserted.
        command.CommandText = """
UPDATE jobs SET state = 'interrupted', updated_at = $updated
WHERE state IN ('queued', 'running');
""";
        command.Parameters.AddWithValue("$updated", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        command.ExecuteNonQuery();
    }

    /// <summary>Records that recovery began for one original journal item.</summary>
    public bool TryMarkRecoveryStarted(string originalJobId, string replacementJobId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(originalJobId);
        ArgumentException.ThrowIfNullOrWhiteSpace(replacementJobId);
        // A job cannot replace itself. The call returns false without touching the database, and
        // the table's CHECK forbids such a row as well.
        if (string.Equals(originalJobId, replacementJobId, StringComparison.Ordinal)) return false;
        using var scope = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The row is inserted only when both jobs exist. A second link for the same original is
        // ignored, so false means a job is missing or recovery was already recorded.
        command.CommandText = """
INSERT INTO recovery_links (original_job_id, replacement_job_id, created_at)
SELECT $original, $replacement, $created
WHERE EXISTS (SELECT 1 FROM jobs WHERE id = $original)
  AND EXISTS (SELECT 1 FROM jobs WHERE id = $replacement)
ON CONFLICT(original_job_id) DO NOTHING;
""";
        command.Parameters.AddWithValue("$original", originalJobId);
        command.Parameters.AddWithValue("$replacement", replacementJobId);
        command.Parameters.AddWithValue("$created", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
        var changed = command.ExecuteNonQuery() == 1;
        transaction.Commit();
        return changed;
    }

    private void Initialize()
    {
        using var connection = OpenConnection();
        using (var version = connection.CreateCommand())
        {
            version.CommandText = "PRAGMA user_version;";
            // The version is checked before switching the journal mode, so a newer database is
            // rejected without its mode being changed.
            var observed = Convert.ToInt32(version.ExecuteScalar(), CultureInfo.InvariantCulture);
            if (observed > SchemaVersion)
                throw new InvalidDataException($"Job journal schema {observed} requires a newer Hex File version.");
        }
        using (var wal = connection.CreateCommand())
        {
            wal.CommandText = "PRAGMA journal_mode = WAL;";
            if (!string.Equals(wal.ExecuteScalar()?.ToString(), "wal", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The job journal could not enable write-ahead logging.");
        }
        using var transaction = connection.BeginTransaction();
        using var commandVersion = connection.CreateCommand();
        commandVersion.Transaction = transaction;
        commandVersion.CommandText = "PRAGMA user_version;";
        // The version is read again inside the transaction, and table creation depends on this
        // value.
        var current = Convert.ToInt32(commandVersion.ExecuteScalar(), CultureInfo.InvariantCulture);
        if (current > SchemaVersion)
            throw new InvalidDataException($"Job journal schema {current} requires a newer Hex File version.");
        // Version 0 marks a fresh database. The jobs table, its index and user_version 1 are
        // created in the same transaction.
        if (current == 0)
        {
            using var create = connection.CreateCommand();
            create.Transaction = transaction;
            // The state CHECK accepts only the job names produced by JobStateName plus
            // 'interrupted'. Any other value fails the insert.
            create.CommandText = """
CREATE TABLE jobs (
    id TEXT PRIMARY KEY NOT NULL,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    preset_name TEXT NOT NULL,
    preset_json TEXT NOT NULL,
    source_files_json TEXT NOT NULL,
    state TEXT NOT NULL CHECK(state IN ('queued','running','completed','failed','cancelled','interrupted')),
    files_json TEXT NOT NULL,
    error_summary TEXT NULL
);
CREATE INDEX jobs_recent ON jobs(updated_at DESC, id DESC);
PRAGMA user_version = 1;
""";
            create.ExecuteNonQuery();
        }
        // Every expected column must exist with declared type TEXT. Extra columns are ignored, and
        // a missing or retyped column fails startup.
        using (var identity = connection.CreateCommand())
        {
            identity.Transaction = transaction;
            identity.CommandText = "PRAGMA table_info(jobs);";
            using var reader = identity.ExecuteReader();
            var columns = new Dictionary<string, string>(StringComparer.Ordinal);
            while (reader.Read()) columns[reader.GetString(1)] = reader.GetString(2);
            if (new[] { "id", "created_at", "updated_at", "preset_name", "preset_json", "source_files_json", "state", "files_json", "error_summary" }
                .Any(column => !columns.TryGetValue(column, out var type) || type != "TEXT"))
                throw new InvalidDataException("The job journal's schema 1 is incomplete or incompatible.");
        }
        using (var links = connection.CreateCommand())
        {
            links.Transaction = transaction;
            // Runs on every start, so a schema-1 database without this table gains it without a
            // version change. The REFERENCES clauses are enforced because OpenConnection turns
            // foreign_keys on.
            links.CommandText = "CREATE TABLE IF NOT EXISTS recovery_links (\n    original_job_id TEXT PRIMARY KEY NOT NULL REFERENCES jobs(id),\n    replacement_job_id TEXT NOT NULL REFERENCES jobs(id),\n    created_at TEXT NOT NULL,\n    CHECK (original_job_id <> replacement_job_id)\n);";
            links.ExecuteNonQuery();
        }
        transaction.Commit();
    }

    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        try
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA busy_timeout = 5000; PRAGMA synchronous = FULL; PRAGMA foreign_keys = ON;";
            command.ExecuteNonQuery();
            return connection;
        }
        catch { connection.Dispose(); throw; }
    }

    /// <summary>
    /// Outputs are copied by index into a new array. A non-finite progress becomes 0, and other
    /// values are clamped to 0 through 1, so 1.4 gives 1 and -0.2 gives 0.
    /// </summary>
    private static StoredFileResult CaptureFile(FileResult file)
    {
        var state = file.State;
        var paths = new string[file.Outputs.Count];
        for (var index = 0; index < paths.Length; index++) paths[index] = file.Outputs[index];
        return new StoredFileResult
        {
            SourcePath = file.SourcePath, State = FileStateName(state), Progress = double.IsFinite(file.Progress) ? Math.Clamp(file.Progress, 0, 1) : 0,
            Outputs = Array.AsReadOnly(paths), ErrorKey = file.ErrorKey, ErrorDetail = file.ErrorDetail, NoticeKey = file.NoticeKey,
        };
    }

    /// <summary>
    /// CompletedWithErrors and Failed both become "failed", so the stored state cannot tell them
    /// apart. Unknown values throw.
    /// </summary>
    private static string JobStateName(JobState state) => state switch
    {
        JobState.Queued => "queued", JobState.Running => "running", JobState.Completed => "completed",
        JobState.CompletedWithErrors or JobState.Failed => "failed", JobState.Cancelled => "cancelled",
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Unknown job state."),
    };

    /// <summary>
    /// These names feed StoredJob.PendingSources, which keeps the pending, running, failed and
    /// cancelled entries.
    /// </summary>
    private static string FileStateName(FileState state) => state switch
    {
        FileState.Pending => "pending", FileState.Running => "running", FileState.Done => "done",
        FileState.Skipped => "skipped", FileState.Failed => "failed", FileState.Cancelled => "cancelled",
        _ => throw new ArgumentOutOfRangeException(nameof(state), state, "Unknown file state."),
    };

    /// <summary>
    /// RoundtripKind keeps the kind encoded in the "O" text, so a trailing Z yields a Utc value.
    /// </summary>
    private static DateTime ParseDate(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);

    /// <summary>Closes future gated journal operations.</summary>
    public void Dispose()
    {
        // Taking the gate makes Dispose wait for any call in progress. Connections are per call,
        // so there is nothing to close, and repeated calls only set the flag again.
        using var scope = _gate.EnterScope();
        _disposed = true;
    }
}
