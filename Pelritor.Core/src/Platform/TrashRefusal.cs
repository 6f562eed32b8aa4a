namespace Pelritor.Core.Platform;

/// <summary>Why deleting a set of files went no further.</summary>
/// <param name="ReasonKey">The key of the reason the user is shown.</param>
/// <param name="Detail">What it's about, or <c>null</c>.</param>
public sealed record TrashRefusal(string ReasonKey, string? Detail = null);
