/*
 * Decides whether a preset asks for PDF pages, and writes one file's answer into a copy of it.
 * Asking is off for groups, tools and PDF merges. Splitting is offered only for PDF to PDF runs
 * that neither recognize text nor make sheets, the same exclusions KindOf in AskedCompression
 * makes.
 */
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;

namespace Pelritor.Core.Presets;

/// <summary>What an "ask pages" preset needs: whether it asks, and the copy of the preset carrying the page range
/// and the way the pages are split.</summary>
public static class AskedPages
{
    /// <summary>Whether the preset asks for a page range.</summary>
    public static bool Asks(Preset preset) => preset.Pdf.AskPageRange && !preset.IsGroup && !preset.IsTool && !Merges(preset);

    /// <summary>Whether the file is a PDF — by its registry format, never by its name.</summary>
    public static bool IsPdf(string path) => FormatRegistry.Detect(path)?.Id == "pdf";

    /// <summary>Whether the preset is a PDF to PDF conversion, and so can split the pages.</summary>
    public static bool OffersSplit(Preset preset) => preset.TargetFormat == "pdf" && !preset.RecognizesTextOf("pdf") && !preset.Pdf.MakesSheets;

    /// <summary>The copy of the preset carrying what one file's question brought: the range and — where the pages are split —
    /// the way they are divided, every <c>splitEvery</c> pages or into <c>splitParts</c> parts.</summary>
    public static Preset Apply(Preset preset, string range, bool splitPages, int splitEvery = 0, int splitParts = 0)
    {
        var copy = preset.Clone();
        // The range is stored trimmed but otherwise as typed.
        copy.Pdf.PageRange = range.Trim();
        copy.Pdf.AskPageRange = false;
        // Only where the preset can split the pages
        if (OffersSplit(preset))
        {
            // OffersSplit is checked on the original preset; when it fails, the split values
            // passed in are ignored. When splitPages is false, the existing SplitEvery and
            // SplitParts stay as they were.
            copy.Pdf.SplitPages = splitPages;
            if (splitPages)
            {
                copy.Pdf.SplitEvery = splitEvery;
                copy.Pdf.SplitParts = splitParts;
            }
            // One document needs no subfolder of its own
            if (!splitPages && copy.Output.Location == OutputLocation.Subfolder)
            {
                copy.Output.SubfolderOnlyForSeveralFiles = true;
            }
        }
        return copy;
    }

    private static bool Merges(Preset preset) => preset.TargetFormat == "pdf" && preset.Pdf.MergeIntoSingle;
}
