namespace Pelritor.Core.Conversion;

/// <summary>One file being placed onto a merged sheet: where its PDF lives and the file's own name.</summary>
public sealed record PdfMergeInput(string PdfPath, string SourceName);
