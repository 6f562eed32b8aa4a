/*
 * Holds the editable print settings for one worksheet, or for an extra region added on it, as
 * observable properties. The settings start from a given print region or from the sheet's own
 * source settings. Every property change calls the owner's callback, so the owner can react to
 * edits. ToRegion copies the current values into a SpreadsheetPrintRegion. Reset restores the
 * source values. A private flag tracks whether the range counts as a Print_Area edit: it is set
 * for added regions, by user range edits or by the seed, and is passed on by ToRegion.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.Core.Localization;
using Pelritor.Engines.Office.Sheets;

namespace Pelritor.App.ViewModels;

public sealed partial class SpreadsheetSheetPlan : ObservableObject
{
    /// <summary>
    /// Owner callback. It runs after each property change, at the end of Reset, and from
    /// SetRangeExplicitly when the range is unchanged.
    /// </summary>
    private readonly Action _changed;
    private readonly ILocalizer _loc;
    /// <summary>
    /// True only inside Reset, so the range assignment there does not count as a user edit in
    /// OnRangeChanged.
    /// </summary>
    private bool _suppressChanges;
    /// <summary>
    /// Becomes the last argument of the region built by ToRegion. Once set by a range edit, it
    /// stays set until Reset recomputes it.
    /// </summary>
    private bool _writePrintArea;

    [ObservableProperty] private string _range;
    [ObservableProperty] private SpreadsheetPaper _paper;
    [ObservableProperty] private SpreadsheetPageOrientation _orientation;

    /// <summary>
    /// HasWarning and Warning depend on ScaleMode, so the UI is told to re-read them when it
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasWarning), nameof(Warning))]
    private SpreadsheetScaleMode _scaleMode;

    [ObservableProperty] private int _scalePercent;
    [ObservableProperty] private int _fitWidth;
    [ObservableProperty] private int _fitHeight;
    [ObservableProperty] private SpreadsheetPageOrder _order;
    [ObservableProperty] private double _marginLeftMm;
    [ObservableProperty] private double _marginRightMm;
    [ObservableProperty] private double _marginTopMm;
    [ObservableProperty] private double _marginBottomMm;
    [ObservableProperty] private bool _includeHidden;
    [ObservableProperty] private bool _keepManualBreaks;
    /// <summary>
    /// Not taken from the seed or passed to ToRegion, and Reset leaves it as it is.
    /// </summary>
    [ObservableProperty] private bool _included = true;

    public SpreadsheetSheetPlan(
        SpreadsheetSheetInfo sheet,
        ILocalizer loc,
        Action changed,
        SpreadsheetPrintRegion? initial = null,
        string? name = null,
        bool isAddedRegion = false)
    {
        Sheet = sheet;
        _loc = loc;
        _changed = changed;
        Name = name ?? sheet.Name;

        // Without a supplied region, the plan starts from the sheet's own print settings.
        var seed = initial ?? SpreadsheetPrintRegion.FromSource(sheet);
        _range = seed.Range;
        _paper = seed.Paper;
        _orientation = seed.Orientation;
        _scaleMode = seed.ScaleMode;
        _scalePercent = seed.ScalePercent;
        _fitWidth = seed.FitWidth;
        _fitHeight = seed.FitHeight;
        _order = seed.Order;
        _marginLeftMm = seed.MarginLeftMm;
        _marginRightMm = seed.MarginRightMm;
        _marginTopMm = seed.MarginTopMm;
        _marginBottomMm = seed.MarginBottomMm;
        _includeHidden = seed.IncludeHidden;
        _keepManualBreaks = seed.KeepManualBreaks;
        // An added region always counts as a Print_Area edit, whatever its seed says.
        _writePrintArea = isAddedRegion || seed.WritePrintArea;
        IsAddedRegion = isAddedRegion;
    }

    public SpreadsheetSheetInfo Sheet { get; }
    public string Name { get; }
    public bool IsAddedRegion { get; }
    public string SourceSummary => $"{Sheet.UsedRange} · {Sheet.UsedRows} × {Sheet.UsedColumns}";
    /// <summary>
    /// Warnings apply only while the sheet's own scaling is kept. Choosing any other scale mode
    /// hides them.
    /// </summary>
    public bool HasWarning => ScaleMode == SpreadsheetScaleMode.Source
        && (Sheet.HasSuspiciousScale || Sheet.HasWideUnboundedRange);

    public string Warning
    {
        get
        {
            if (!HasWarning)
            {
                return string.Empty;
            }

            // The scale warning takes precedence over the wide-range warning. A missing source
            // scale percent is formatted as 0.
            return Sheet.HasSuspiciousScale
                ? _loc.Format("sheet_studio.warning_scale", Sheet.PageSetup.ScalePercent.GetValueOrDefault())
                : Sheet.HasWideUnboundedRange ? _loc["sheet_studio.warning_wide"] : string.Empty;
        }
    }

    /// <summary>
    /// The range is trimmed here, so " A1:D20 " becomes "A1:D20". The stored Range keeps what was
    /// typed.
    /// </summary>
    public SpreadsheetPrintRegion ToRegion()
        => new(
            Sheet,
            Range.Trim(),
            Paper,
            Orientation,
            ScaleMode,
            ScalePercent,
            FitWidth,
            FitHeight,
            Order,
            MarginLeftMm,
            MarginRightMm,
            MarginTopMm,
            MarginBottomMm,
            IncludeHidden,
            KeepManualBreaks,
            _writePrintArea);

    /// <summary>
    /// The generated setter does nothing when the value is equal, so that case calls the callback
    /// directly. Otherwise, setting Range reaches OnRangeChanged, which calls it.
    /// </summary>
    public void SetRangeExplicitly(string range)
    {
        // Commit to the persistent Print_Area edit path even when the
        // range value is unchanged.
        _writePrintArea = true;
        if (Range == range)
        {
            _changed();
            return;
        }
        Range = range;
    }

    public void Reset()
    {
        var seed = SpreadsheetPrintRegion.FromSource(Sheet);
        // Only OnRangeChanged checks this flag. The other handlers still call the owner's callback
        // once for each value that actually changes.
        _suppressChanges = true;
        try
        {
            Range = seed.Range;
            Paper = seed.Paper;
            Orientation = seed.Orientation;
            ScaleMode = seed.ScaleMode;
            ScalePercent = seed.ScalePercent;
            FitWidth = seed.FitWidth;
            FitHeight = seed.FitHeight;
            Order = seed.Order;
            MarginLeftMm = seed.MarginLeftMm;
            MarginRightMm = seed.MarginRightMm;
            MarginTopMm = seed.MarginTopMm;
            MarginBottomMm = seed.MarginBottomMm;
            IncludeHidden = seed.IncludeHidden;
            KeepManualBreaks = seed.KeepManualBreaks;
            // Recomputed the same way as in the constructor, since the suppressed range change
            // left the flag as it was.
            _writePrintArea = IsAddedRegion || seed.WritePrintArea;
        }
        finally { _suppressChanges = false; }
        // Notifies once more even if no value differed from the source.
        _changed();
    }

    partial void OnIncludedChanged(bool value) => _changed();
    /// <summary>
    /// Any range change outside Reset marks the range as a Print_Area edit.
    /// </summary>
    partial void OnRangeChanged(string value)
    {
        if (!_suppressChanges)
        {
            _writePrintArea = true;
        }

        _changed();
    }

    /// <summary>
    /// These handlers only notify the owner. They do not touch the Print_Area flag.
    /// </summary>
    partial void OnPaperChanged(SpreadsheetPaper value) => _changed();
    partial void OnOrientationChanged(SpreadsheetPageOrientation value) => _changed();
    partial void OnScaleModeChanged(SpreadsheetScaleMode value) => _changed();
    partial void OnScalePercentChanged(int value) => _changed();
    partial void OnFitWidthChanged(int value) => _changed();
    partial void OnFitHeightChanged(int value) => _changed();
    partial void OnOrderChanged(SpreadsheetPageOrder value) => _changed();
    partial void OnMarginLeftMmChanged(double value) => _changed();
    partial void OnMarginRightMmChanged(double value) => _changed();
    partial void OnMarginTopMmChanged(double value) => _changed();
    partial void OnMarginBottomMmChanged(double value) => _changed();
    partial void OnIncludeHiddenChanged(bool value) => _changed();
    partial void OnKeepManualBreaksChanged(bool value) => _changed();
}
