/*
 * Rebuilds readable failure rows from "name: diagnostic" lines. FromLegacy splits each line into a
 * file name and a diagnostic, then Reason turns the key, or the generic conversion failure, into
 * localized text with an optional detail in parentheses.
 */
using Pelritor.Core.Localization;

namespace Pelritor.App.ViewModels;

/// <summary>One failure in the crop-task completion list: a file name plus the reason,
/// so failures are scan-read instead of run together on one wrap paragraph.</summary>
public sealed record FailureItem(string Name, string Reason);

/// <summary>Renders failure lines into <see cref="FailureItem"/> rows. Failures arrive
/// as "name: diagnostic"; diagnostics starting with "error." are translated as keys,
/// anything else becomes the detail of the generic conversion failure.</summary>
internal static class FailureText
{
    /// <summary>The translated reason for a catalogued key (the generic conversion
    /// failure when none), with any detail appended in parentheses.</summary>
    public static string Reason(ILocalizer loc, string? key, string? detail)
        => loc[key ?? "error.conversion_failed"]
           + (string.IsNullOrWhiteSpace(detail) ? "" : " (" + detail + ")");

    /// <summary>Splits a "name: diagnostic" line back into the file name, the key and
    /// any detail after the key's first space. A line without a name keeps the whole
    /// line as the name with the generic reason.</summary>
    public static FailureItem FromLegacy(ILocalizer loc, string line)
    {
        // Only the first ": " splits the line: "a: b: c" yields name "a" and body "b: c".
        int split = line.IndexOf(": ", System.StringComparison.Ordinal);
        if (split < 0)
        {
            return new FailureItem(line, Reason(loc, null, null));
        }

        string name = line[..split];
        // A whitespace-only body trims to "", which is not a key, so Reason gets an empty detail
        // and returns the generic reason with no parentheses.
        string body = line[(split + 2)..].Trim();
        // Free text becomes the detail: "photo.png: disk full" gives the generic reason followed
        // by "(disk full)".
        if (!body.StartsWith("error.", System.StringComparison.Ordinal))
        {
            return new FailureItem(name, Reason(loc, null, body));
        }

        // For "photo.png: error.some_key 12 MB", the key is "error.some_key" and the detail is "12
        // MB"; a key with no space after it gets no detail.
        int detailSplit = body.IndexOf(' ');
        return detailSplit < 0
            ? new FailureItem(name, Reason(loc, body, null))
            : new FailureItem(name, Reason(loc, body[..detailSplit], body[(detailSplit + 1)..]));
    }
}
