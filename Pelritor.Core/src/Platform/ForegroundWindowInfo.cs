namespace Pelritor.Core.Platform;

/// <summary>
/// The foreground window's process and whether it's a file manager.
/// </summary>
/// <param name="ProcessName">The foreground window's process name, or <c>null</c> when there's nothing there or the process can't be read.</param>
/// <param name="IsFileManager">Whether the foreground window is a file manager.</param>
public sealed record ForegroundWindowInfo(string? ProcessName, bool IsFileManager);
