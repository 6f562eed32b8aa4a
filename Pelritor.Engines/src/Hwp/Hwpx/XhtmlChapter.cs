namespace Pelritor.Engines.Hwp.Hwpx;

/// <summary>
/// One XHTML chapter: its file, title, body, the start of its plain text, and
/// its headings in document order.
/// </summary>
internal sealed record XhtmlChapter(string FileName, string Title, string Body, string PlainStart, IReadOnlyList<XhtmlHeading> Headings);
