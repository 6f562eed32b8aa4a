namespace Pelritor.Engines.Infrastructure;

/// <summary>How an outside program ended and what it printed.</summary>
/// <param name="TimedOut">It ran past its time, or went quiet past its stall limit, and was stopped.</param>
/// <param name="StoppedForMemory">It used more memory than its limit and was stopped.</param>
public sealed record ProcessResult(
    int ExitCode,
    string StandardOutput,
    string StandardError,
    bool TimedOut = false,
    bool StoppedForMemory = false);
