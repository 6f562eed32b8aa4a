namespace Pelritor.Engines.Hwp.Hwpx;

/// <summary>How XHTML chapters are turned into HWPX.</summary>
internal sealed class XhtmlOptions
{
    /// <summary>Whether the chapters are kept apart rather than run together.</summary>
    public bool SplitChapters { get; init; }

    /// <summary>How an image's source is spelled in the output.</summary>
    public required Func<string, string> ImageSource { get; init; }

    /// <summary>Whether the source is an EPUB.</summary>
    public bool Epub { get; init; }

    /// <summary>
    /// The chapter file name for a zero-based chapter index; defaults to
    /// <c>ch001.xhtml</c>, <c>ch002.xhtml</c>, and so on.
    /// </summary>
    public Func<int, string> ChapterFile { get; init; } = index => $"ch{index + 1:000}.xhtml";
}
