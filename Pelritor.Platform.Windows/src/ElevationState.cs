namespace Pelritor.Platform.Windows;

/// <summary>A process's mandatory integrity level.</summary>
public enum IntegrityLevel
{
    Unknown,
    Untrusted,
    Low,
    Medium,
    High,
    System,
}

/// <summary>This process's integrity level, the shell's, and whether this process is elevated.</summary>
/// <param name="Level">This process's integrity level.</param>
/// <param name="ShellLevel">Explorer's integrity level.</param>
/// <param name="Elevated">Whether this process runs with an elevated token.</param>
public sealed record ElevationState(IntegrityLevel Level, IntegrityLevel ShellLevel, bool Elevated)
{
    /// <summary>Nothing could be read: not Windows, or no token to ask.</summary>
    public static ElevationState Unknown { get; } = new(IntegrityLevel.Unknown, IntegrityLevel.Unknown, false);

    /// <summary>Whether Explorer runs at a lower level than this process, so Windows keeps it from
    /// dropping files on Pelritor's windows.</summary>
    public bool ShellCannotReachPelritor =>
        Level != IntegrityLevel.Unknown && ShellLevel != IntegrityLevel.Unknown && ShellLevel < Level;
}
