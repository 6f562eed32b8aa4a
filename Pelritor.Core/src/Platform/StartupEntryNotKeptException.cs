namespace Pelritor.Core.Platform;

/// <summary>
/// A startup entry was not kept.
/// </summary>
/// <remarks>
/// A <see cref="System.IO.IOException"/>, so every caller already catching one handles it the same way.
/// </remarks>
/// <param name="message">What happened, for the log.</param>
public sealed class StartupEntryNotKeptException(string message) : System.IO.IOException(message);
