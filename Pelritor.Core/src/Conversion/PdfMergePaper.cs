using Pelritor.Core.Presets;

namespace Pelritor.Core.Conversion;

/// <summary>
/// The paper size and orientation to render a merged PDF at.
/// </summary>
public readonly record struct PdfMergePaper(PdfSheetPaper Paper, PdfSheetOrientation Orientation);
