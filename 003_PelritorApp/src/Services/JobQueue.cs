/*
 * Runs conversion jobs, at most MaxConcurrency at a time, and tells when one finished.
 */
namespace Pelritor.App.Services;

public sealed class JobQueue
{
    private int _running;

    public JobQueue(ConverterCatalog catalog, int maxConcurrency)
    {
        Catalog = catalog;
        MaxConcurrency = maxConcurrency;
    }

    public ConverterCatalog Catalog { get; }

    public int MaxConcurrency { get; }

    /// <summary>Whether a job is running.</summary>
    public bool IsBusy => Volatile.Read(ref _running) > 0;

    /// <summary>Raised after each job, finished or not.</summary>
    public event EventHandler? JobFinished;
}

/// <summary>Runs one conversion job.</summary>
public static class ConversionJobExecutor
{
    /// <summary>How many jobs run side by side.</summary>
    public static int MaxConcurrency { get; } = Math.Clamp(Environment.ProcessorCount / 2, 1, 4);
}
