namespace Pelritor.Engines.Hwp.Hwpx;

/// <summary>A heading inside an XHTML chapter: its level, its text, and the target it links to.</summary>
internal sealed record XhtmlHeading(int Level, string Text, string Target);
