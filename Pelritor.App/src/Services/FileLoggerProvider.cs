/*
 * Writes the program's log to one text file per day in the logs folder of the data directory
 * (pelritor-yyyyMMdd.log), keeping the last seven days. Lines from every thread are appended
 * under one lock; a file that cannot be written is skipped without failing the caller.
 */
using System.Globalization;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.Services;

public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// Files whose last write time is more than seven days before now are deleted once, while the
    /// provider is being built; nothing here removes old files later in the run.
    /// </summary>
    private const int KeepDays = 7;
    private readonly string _folder;
    private readonly Lock _lock = new();

    public FileLoggerProvider(string folder)
    {
        _folder = folder;
        // If the folder can't be created or a file can't be deleted, the provider is still usable,
        // and any write that then fails is dropped in Write.
        try
        {
            Directory.CreateDirectory(folder);
            foreach (var old in Directory.EnumerateFiles(folder, "pelritor-*.log")
                         .Where(f => File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-KeepDays)))
                File.Delete(old);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose() { }

    /// <summary>
    /// Builds one entry as local time to the millisecond, a three-letter level, and the text after
    /// the category's last dot, e.g. "Pelritor.App.Services.JobQueue" gives "JobQueue"; a category
    /// with no dot stays whole because LastIndexOf gives -1 and -1 + 1 is 0.
    /// </summary>
    private void Write(string category, LogLevel level, string message, Exception? exception)
    {
        var now = DateTime.Now;
        var line = new StringBuilder()
            .Append(now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
            .Append(' ').Append(Level(level)).Append(' ')
            .Append(category[(category.LastIndexOf('.') + 1)..]).Append(": ").Append(message);
        if (exception is not null)
            line.AppendLine().Append(exception);
        line.AppendLine();

        // The day in the file name comes from the same `now` as the timestamp, so an entry written
        // just before midnight goes to that day's file.
        var path = Path.Combine(_folder, "pelritor-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
        // The lock is held across the append so entries from concurrent threads are not
        // interleaved; an append that fails loses only that entry.
        using var _ = _lock.EnterScope();
        try { File.AppendAllText(path, line.ToString()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Critical, and any other value not listed, is written as "CRT".
    /// </summary>
    private static string Level(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning => "WRN",
        LogLevel.Error => "ERR",
        _ => "CRT",
    };

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not recorded.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// This logger has no minimum level of its own: every level but None is written.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            provider.Write(category, logLevel, formatter(state, exception), exception);
        }
    }
}
