namespace Pelritor.Core.Platform;

/// <summary>
/// What an attempt to open the modern Explorer context menu for some paths came to —
/// whether it opened at all, whether it was closed without doing anything, and if it
/// couldn't be opened, why.
/// </summary>
/// <remarks>
/// Lets the caller tell <i>couldn't</i> from the user closing the menu.
/// </remarks>
/// <param name="Succeeded">Whether the menu was opened at all.</param>
/// <param name="Cancelled">Whether the user closed it without picking anything.</param>
/// <param name="Error">
/// What went wrong, where it was a failure rather than a cancellation.
/// </param>
public sealed record ModernContextMenuResult(bool Succeeded, bool Cancelled = false, string? Error = null);
