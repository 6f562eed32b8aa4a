using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.Core.Conversion;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;

namespace Pelritor.App.ViewModels;

/// <summary>
/// The state of the small dialog for one selected PDF file: the page range
/// entered as text, checked live against the page count, and the choice
/// of one document, one per page or groups of pages.
/// <see cref="Position"/> is only set from 2 files onwards
/// so the dialog with a single PDF shows no position.
/// </summary>
public sealed partial class AskPagesViewModel : ObservableObject
{
    private readonly ILocalizer _loc;

    public AskPagesViewModel(string path, int? pageCount, Preset preset, ILocalizer loc,
        int index = 0, int total = 1)
    {
        _loc = loc;
        FileName = Path.GetFileName(path);
        PageCount = pageCount;
        OffersSplit = AskedPages.OffersSplit(preset);
        // Without a split offer the output stays OnePdf, whatever the
        // settings say.
        _output = OffersSplit ? PageOutputs.Of(preset.Pdf) : PageOutput.OnePdf;
        GroupKinds = PageOutputs.Kinds(loc);
        _groupKind = GroupKinds.First(k => k.Value == PageOutputs.KindOf(preset.Pdf));
        _groupSize = PageOutputs.SizeOf(preset.Pdf);
        _range = preset.Pdf.PageRange;
        Position = total > 1 ? loc.Format("pages.file_of", index + 1, total) : "";
        PageCountText = pageCount is { } n
            ? loc.Format("pages.count", n)
            : loc["pages.count_unknown"];
        Update();
    }

    public string FileName { get; }
    public int? PageCount { get; }

    /// <summary>The place of the file in the PDF selection. Empty with a single one.</summary>
    public string Position { get; }
    public bool ShowsPosition => Position.Length > 0;

    public string PageCountText { get; }

    /// <summary>
    /// Whether the format allows making multiple documents.
    /// </summary>
    public bool OffersSplit { get; }

    // The write target is a three way choice of the radio buttons.
    // Bindings go this way so that XAML does not need value converters.
    public bool OnePdf
    {
        get => Output == PageOutput.OnePdf;
        set { if (value) Output = PageOutput.OnePdf; }
    }

    public bool EachPage
    {
        get => Output == PageOutput.EachPage;
        set { if (value) Output = PageOutput.EachPage; }
    }

    public bool Groups
    {
        get => Output == PageOutput.Groups;
        set { if (value) Output = PageOutput.Groups; }
    }

    /// <summary>
    /// Whether the output is split into several documents.
    /// </summary>
    public bool SplitPages => Output != PageOutput.OnePdf;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(OnePdf),
        nameof(EachPage), nameof(Groups), nameof(SplitPages))]
    private PageOutput _output;

    /// <summary>
    /// The two ways to form groups, as fixed choices.
    /// </summary>
    public IReadOnlyList<Choice<PageGroupKind>> GroupKinds { get; }

    [ObservableProperty] private Choice<PageGroupKind> _groupKind;

    [ObservableProperty] private int _groupSize;

    [ObservableProperty] private string _range;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsValid))]
    private PageRangeCheck _check;

    [ObservableProperty]
    private string _status = "";

    /// <summary>
    /// Whether Convert can be used.
    /// </summary>
    public bool IsValid => Check.IsValid;

    partial void OnRangeChanged(string value) => Update();

    partial void OnGroupKindChanged(Choice<PageGroupKind> oldValue, Choice<PageGroupKind> newValue)
        => Choices.Restore(oldValue, newValue, v => GroupKind = v);

    private void Update()
    {
        Check = PageRange.Check(Range, PageCount);
        Status = Check.Problem switch
        {
            PageRangeProblem.Invalid => _loc["pages.invalid"],
            PageRangeProblem.PastTheEnd =>
                _loc.Format("pages.past_the_end", PageCount.GetValueOrDefault()),
            _ => Check.Pages is { } n && PageCount is { } total
                ? _loc.Format("pages.selected", n, total)
                : "",
        };
    }

    /// <summary>The choice to use for the PDF, or null before the range is correct.</summary>
    public PageChoice? Result()
    {
        if (!IsValid) return null;
        var (split, every, parts) = PageOutputs.Settings(
            OffersSplit ? Output : PageOutput.OnePdf, GroupKind.Value, GroupSize);
        return new PageChoice(Check.Text, split, every, parts);
    }
}
