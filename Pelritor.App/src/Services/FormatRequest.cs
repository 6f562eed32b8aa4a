using System.Collections.Generic;
using System.Linq;
using Pelritor.Core.Formats;

namespace Pelritor.App.Services;

/// <summary>Turns files that Pelritor couldn't read into their extension(s) and points those at the
/// repository's format-request issue template.</summary>
public static class FormatRequest
{
    private const int MaxExtensions = 3;

    /// <summary>The lower-cased, dot-prefixed extensions of everything dropped or chosen that
    /// belongs to no installed format, in first-seen order and capped.</summary>
    public static IReadOnlyList<string> UnknownExtensions(IEnumerable<string> paths)
        => paths.Where(p => FormatRegistry.Detect(p) is null && !Directory.Exists(p))
            .Select(p => FormatRegistry.ExtensionOf(p).ToLowerInvariant())
            .Where(e => e.Length > 0)
            .Distinct()
            .Take(MaxExtensions)
            .Select(e => "." + e)
            .ToList();

    /// <summary>The extensions as one line: ".ai, .sketch". The same string goes into the
    /// <c>[Format]:</c> title and the <c>extension</c> field of the request.</summary>
    public static string Label(IReadOnlyList<string> extensions)
        => string.Join(", ", extensions);

    /// <summary>The issue template's address with the title and the extension field filled in.</summary>
    public static Uri Url(IReadOnlyList<string> extensions)
    {
        var label = Label(extensions);
        return new Uri(UpdateService.RepositoryUrl.TrimEnd('/')
            + "/issues/new?template=format_request.yml"
            + "&title=" + Uri.EscapeDataString("[Format]: " + label)
            + "&extension=" + Uri.EscapeDataString(label));
    }
}
