/*
 * Record pairing a PDF file path with its PdfPreviewDocument and a temporary directory.
 */
using Pelritor.Core;
using Pelritor.Engines.Pdf;

namespace Pelritor.App.Services;

public sealed record SpreadsheetRenderedRegion(string PdfPath, PdfPreviewDocument Preview, string TemporaryDirectory);
