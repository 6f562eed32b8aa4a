using Pelritor.Core.Localization;
using Pelritor.Core.Presets;

namespace Pelritor.App.ViewModels;

/// <summary>
/// The final state of the small dialog after a PDF has been chosen.
/// Some formats take a page range after the format has been chosen.
/// In other formats the choice was final on the selection page.
/// </summary>
public sealed record PageChoice(
    string Range, bool SplitPages,
    int SplitEvery = 0, int SplitParts = 0);

/// <summary>What the PDF becomes: one document, one per page, or groups of pages.</summary>
public enum PageOutput { OnePdf, EachPage, Groups }

/// <summary>How the groups are formed: so many pages per file, or so many equal parts.</summary>
public enum PageGroupKind { PagesPerFile, EqualParts }

/// <summary>
/// The bridge between the dialog and the stored settings.
/// On the one hand there is the three way choice, on the other there are
/// the two split options of the setting. This keeps the dialog
/// and the settings from telling different things.
/// </summary>
public static class PageOutputs
{
    /// <summary>
    /// The group size shown when the settings give none.
    /// </summary>
    public const int DefaultGroupSize = 2;

    /// <summary>
    /// The three way choice of the current settings. This only reads the present
    /// settings, it does not set anything. A group size of 1 or less
    /// counts as one document per page.
    /// </summary>
    public static PageOutput Of(PdfOptions pdf)
    {
        if (!pdf.SplitPages)
        {
            return PageOutput.OnePdf;
        }
        return pdf.SplitParts <= 1 && pdf.SplitEvery <= 1
            ? PageOutput.EachPage
            : PageOutput.Groups;
    }

    public static PageGroupKind KindOf(PdfOptions pdf)
        => pdf.SplitParts <= 1
            ? PageGroupKind.PagesPerFile
            : PageGroupKind.EqualParts;

    /// <summary>
    /// The size shown if the user chooses groups. A part count wins over
    /// a page count; a size of 1 or less falls back to the default.
    /// </summary>
    public static int SizeOf(PdfOptions pdf)
    {
        if (pdf.SplitParts <= 1)
        {
            return pdf.SplitEvery <= 1 ? DefaultGroupSize : pdf.SplitEvery;
        }
        return pdf.SplitParts;
    }

    /// <summary>
    /// What the Convert call is given from the dialog. Only one of the
    /// means is set — a page count or a part count, not both.
    /// </summary>
    public static (bool SplitPages, int SplitEvery, int SplitParts) Settings(
        PageOutput output, PageGroupKind kind, int size)
    {
        // The size is clamped so the size shown is the size that is made.
        size = Math.Clamp(size, DefaultGroupSize, 9999);
        switch (output)
        {
            case PageOutput.OnePdf:
                return (false, 0, 0);
            case PageOutput.Groups:
                return kind == PageGroupKind.EqualParts
                    ? (true, 0, size)
                    : (true, size, 0);
            default:
                return (true, 0, 0);
        }
    }

    /// <summary>The two ways to form the groups, and their name for the user.</summary>
    public static IReadOnlyList<Choice<PageGroupKind>> Kinds(ILocalizer loc) =>
    [
        new(PageGroupKind.PagesPerFile, loc["pages.per_file"]),
        new(PageGroupKind.EqualParts, loc["pages.equal_parts"]),
    ];
}
