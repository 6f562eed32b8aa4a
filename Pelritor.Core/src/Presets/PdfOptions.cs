using System.Text.Json.Serialization;

namespace Pelritor.Core.Presets;

/// <summary>Knobs for the PDF family and the document conversions.</summary>
public sealed class PdfOptions
{
    /// <summary>Pages-per-sheet layouts offered.</summary>
    public static readonly IReadOnlyList<int> SheetLayouts = [2, 4, 6, 8, 9];

    /// <summary>Targets the OCR text can be written to.</summary>
    public static readonly IReadOnlyList<string> OcrTargets = ["pdf", "docx", "txt", "md", "hwpx"];

    /// <summary>Resolution the rasterised pages are drawn at before OCR reads them.</summary>
    public int RenderDpi { get; set; } = 150;

    /// <summary>Language OCR reads: a language's code as Tesseract names it, <c>eng</c> by default.</summary>
    public string OcrLanguage { get; set; } = "eng";

    /// <summary>Pages exported or combined, like <c>1-5,8,11-</c>; blank = the whole document.</summary>
    public string PageRange { get; set; } = string.Empty;

    /// <summary>Join several inputs into one PDF instead of one per input.</summary>
    public bool MergeIntoSingle { get; set; }

    /// <summary>Carry bookmark outlines from merged PDFs into the result; fall back to one entry per input when none.</summary>
    public bool SourceBookmarks { get; set; }

    /// <summary>Place merged pages on one set size and orientation instead of mixing each page's own.</summary>
    public bool NormalizeMergePaper { get; set; }

    /// <summary>Paper the merged pages are placed on.</summary>
    [JsonConverter(typeof(LenientEnumJsonConverter<PdfSheetPaper>))]
    public PdfSheetPaper MergePaper { get; set; }

    /// <summary>Page the merged pages stand on.</summary>
    [JsonConverter(typeof(LenientEnumJsonConverter<PdfSheetOrientation>))]
    public PdfSheetOrientation MergeOrientation { get; set; }

    /// <summary>Page size of the output; null = the sheet's own.</summary>
    public PdfPageSize? PageSize { get; set; }

    /// <summary>Blank edge, in millimetres, left around the print area inside the page size; 0 = the sheet's own margin.</summary>
    public double MarginMm { get; set; }

    /// <summary>Ask for the page range interactively when exporting a document.</summary>
    public bool AskPageRange { get; set; }

    /// <summary>Cut the result into one page per paper (mainly useful with merging).</summary>
    public bool SplitPages { get; set; }

    /// <summary>Pages each cut document keeps together.</summary>
    public int SplitEvery { get; set; }

    /// <summary>Parts to split the pages into, as evenly as possible.</summary>
    public int SplitParts { get; set; }

    /// <summary>Rotation applied to the pages.</summary>
    [JsonConverter(typeof(LenientEnumJsonConverter<PdfRotation>))]
    public PdfRotation Rotation { get; set; }

    public int PagesPerSheet { get; set; }

    /// <summary>Paper the sheet is printed on.</summary>
    [JsonConverter(typeof(LenientEnumJsonConverter<PdfSheetPaper>))]
    public PdfSheetPaper SheetPaper { get; set; }

    /// <summary>Portrait or landscape for the printed sheet.</summary>
    [JsonConverter(typeof(LenientEnumJsonConverter<PdfSheetOrientation>))]
    public PdfSheetOrientation SheetOrientation { get; set; }

    /// <summary>Where the pages land on the sheet's grid.</summary>
    [JsonConverter(typeof(LenientEnumJsonConverter<PdfSheetOrder>))]
    public PdfSheetOrder SheetOrder { get; set; }

    /// <summary>Edge, in millimetres, left around the printed sheet.</summary>
    public double SheetMarginMm { get; set; } = 10;

    /// <summary>Space, in millimetres, between the pages on the sheet.</summary>
    public double SheetGapMm { get; set; } = 5;

    public bool SheetBorders { get; set; }

    [JsonIgnore]
    public bool MakesSheets => PagesPerSheet > 1;

    /// <summary>Place up to <see cref="PagesPerSheet"/> pages on each output page.</summary>
    public bool CombinePages { get; set; }

    /// <summary>Crop the margins around each page off when laying pages together.</summary>
    public bool TrimPageMargins { get; set; }

    /// <summary>Cut a too-tall image across several pages.</summary>
    public bool SplitTallImage { get; set; }

    /// <summary>How much the printed pages shrink, trading size against detail.</summary>
    [JsonConverter(typeof(LenientEnumJsonConverter<PdfCompression>))]
    public PdfCompression Compression { get; set; }

    public bool RemoveMetadata { get; set; }
    public bool CompressWithGhostscript { get; set; }

    /// <summary>Text stamped on each page.</summary>
    public string Watermark { get; set; } = string.Empty;
    public bool PageNumbers { get; set; }
    public bool PasswordLeftOut { get; set; }

    /// <summary>True when the result gets a watermark, page numbers or a password.</summary>
    [JsonIgnore]
    public bool FinishesPdf => !string.IsNullOrWhiteSpace(Watermark) || PageNumbers || Password.Length > 0 || PasswordLeftOut;

    /// <summary>Password that opens the PDF; empty leaves it open.</summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>Read the text out of image pages.</summary>
    public bool Ocr { get; set; }

    public PdfOptions Clone() => (PdfOptions)MemberwiseClone();
}
