/*
 * Builds, reads, writes and copies the note Windows keeps in a file's Zone.Identifier stream. Read
 * opens that stream and returns its text, or null when there is none. ReadFirst calls Read on each
 * file under the given roots and stops at the first file that has a note. Copy reads the source's
 * note once and writes it to each output through TryWrite. Every public method checks first that
 * it is running on Windows, and failures are turned into null, false or a log entry instead of
 * exceptions.
 */
namespace Pelritor.Core.Platform;

using System.Text;
using Microsoft.Extensions.Logging;

/// <summary>
/// The Mark of the Web — the note Windows keeps about where a file came from, kept in a stream attached to that file for files brought in from the internet.
/// </summary>
/// <remarks>
/// Several programs can be what brought a file in (a browser, a chat, a mail client), so this names none of them.
/// The note's own size is bounded when read.
/// </remarks>
public static class MarkOfTheWeb
{
    /// <summary>The named stream a file carries its Mark of the Web in, after the file's own name.</summary>
    private const string StreamSuffix = ":Zone.Identifier";

    /// <summary>The largest note this still reads.</summary>
    private const int MaxLength = 1024 * 64;

    /// <summary>The note of a file that came in from the internet.</summary>
    public static string Internet(Uri? hostUrl = null, Uri? referrerUrl = null)
    {
        // The first two lines are always written. A URL line is added only when Address accepts an
        // absolute http or https URL, and the referrer line comes before the host line.
        var mark = new StringBuilder("[ZoneTransfer]\r\nZoneId=3\r\n");
        if (Address(referrerUrl) is { } referrer)
            mark.Append("ReferrerUrl=").Append(referrer).Append("\r\n");
        if (Address(hostUrl) is { } host)
            mark.Append("HostUrl=").Append(host).Append("\r\n");
        return mark.ToString();
    }

    /// <summary>A file's Mark of the Web, or <c>null</c> where there is none. A note larger than the limit reads as a plain internet note.</summary>
    public static string? Read(string path)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            // The path is made absolute before the suffix is added, so a relative path is resolved
            // against the current directory. A file without the stream makes this open throw, and
            // the catch below turns that into null. FileShare.ReadWrite lets the read go ahead
            // while another process has the stream open for writing.
            using var stream = new FileStream(Path.GetFullPath(path) + StreamSuffix, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A note over the limit is never read. It is reported as a plain internet note, so the
            // file still counts as marked.
            if (stream.Length > MaxLength)
                return Internet();
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // No note is the normal answer, so this says nothing a caller would have to guard every visit with.
            return null;
        }
    }

    /// <summary>The first file anywhere under the given files or folders that carries a Mark of the Web.</summary>
    /// <remarks>A downloaded folder gets its note per file, not on the folder itself, so folders are searched through. Off Windows this returns <c>null</c>; a folder that can't be read is logged and skipped rather than ending the search.</remarks>
    public static string? ReadFirst(IEnumerable<string> paths, ILogger? log = null, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
            return null;

        // Skipping reparse points means links and junctions are not followed, so the recursive
        // walk cannot loop through them.
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var root in paths)
        {
            try
            {
                // Any root that is not an existing directory is passed to Read as a file. A path
                // that does not exist just returns null there.
                IEnumerable<string> files = Directory.Exists(root) ? Directory.EnumerateFiles(root, "*", options) : [root];
                foreach (var file in files)
                {
                    // Cancellation is checked before each file. The OperationCanceledException it
                    // throws is not caught here, so it reaches the caller.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (Read(file) is { } mark)
                        return mark;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A failure ends the search under this root only. Files already checked there are
                // not looked at again, and the loop goes on to the next root.
                log?.LogInformation("Could not look for marks in {Folder}: {Reason}", root, exception.Message);
            }
        }

        return null;
    }

    /// <summary>Leaves a note on a file — <c>false</c> where it couldn't be written.</summary>
    /// <remarks>The note replaces whatever the file already carried. Written as UTF-8 without a byte-order mark.</remarks>
    public static bool TryWrite(string path, string mark, ILogger? log = null)
    {
        if (!OperatingSystem.IsWindows())
            return false;

        try
        {
            // WriteAllText creates the stream or overwrites what it held.
            File.WriteAllText(Path.GetFullPath(path) + StreamSuffix, mark, new UTF8Encoding(false));
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            log?.LogInformation("Could not mark {File} as from the internet: {Reason}", path, exception.Message);
            return false;
        }
    }

    /// <summary>Puts the <paramref name="source"/> file's note on each of the <paramref name="outputs"/> that exist.</summary>
    /// <remarks>An output that isn't there is skipped. Off Windows, and where the source carries no note, this is a no-op.</remarks>
    public static void Copy(string source, IEnumerable<string> outputs, ILogger? log = null)
    {
        // Read returns null off Windows, so this guard also stops Copy on other systems. The note
        // is read once and reused for every output.
        if (Read(source) is not { } mark)
            return;

        // File.Exists is false for directories and for missing paths, so only existing files are
        // written. Each TryWrite result is ignored, and a failed write shows only in the log.
        foreach (var output in outputs.Where(File.Exists))
            TryWrite(output, mark, log);
    }

    /// <summary>The <see cref="Uri.GetComponents(UriComponents, UriFormat)"/> form of an absolute http or https URL — <c>null</c> for anything else.</summary>
    private static string? Address(Uri? url) =>
        url is { IsAbsoluteUri: true } && (url.Scheme == Uri.UriSchemeHttps || url.Scheme == Uri.UriSchemeHttp) ? url.GetComponents(UriComponents.HttpRequestUrl, UriFormat.UriEscaped) : null;
}
