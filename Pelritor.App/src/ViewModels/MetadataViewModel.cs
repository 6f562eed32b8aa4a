using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using Pelritor.Engines;
using Pelritor.Engines.Metadata;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.ViewModels;

/// <summary>
/// Shows the metadata of the files, one after another, and hands the changes made to each file on to be written.
/// </summary>
public sealed partial class MetadataViewModel :
    ObservableObject, IDisposable
{
    public ObservableCollection<MetadataGroupViewModel> Groups { get; } = [];
    public ObservableCollection<string> Problems { get; } = [];
    private List<MetadataRowViewModel> _rows = [];

    internal const int FieldLimit = 3000;
    internal const int ShownTextLimit = 262144;
    internal const int LongestName = 256;
    /// <summary>How many names the location notice lists before it ends with an ellipsis.</summary>
    private const int NamesInNotice = 12;

    /// <summary>The fields that can be added, by the group they are written to.</summary>
    internal static readonly IReadOnlyDictionary<string, string[]> AddableFields =
        new Dictionary<string, string[]>
        {
            ["XMP-dc"] = ["Title", "Description", "Creator", "Subject", "Rights"],
            ["IPTC"] = ["Keywords", "ObjectName", "Caption-Abstract", "By-line", "CopyrightNotice"],
            ["PDF"] = ["Title", "Author", "Subject", "Keywords"],
        };

    /// <summary>The formats that can hold an IPTC block – only these are offered the IPTC fields.</summary>
    private static readonly HashSet<string> IptcFormats = ["jpg", "tiff", "psd"];

    /// <summary>
    /// The groups shown in their own words and in this order. Anything else is shown as written.
    /// </summary>
    private static readonly (string Raw, string Key)[] KnownGroups =
    [
        ("GPS", "metadata.group.location"),       // where the picture was taken
        ("IFD0", "metadata.group.camera"),        // the camera, and who made it
        ("ExifIFD", "metadata.group.exposure"),   // the picture itself
        ("XMP-dc", "metadata.group.description"), // the words a photographer writes
        ("IPTC", "metadata.group.keywords"),      // the words an agency looks up by
        ("PDF", "metadata.group.document"),       // a document's own description
    ];

    private readonly IReadOnlyList<string> _files;
    private readonly Preset _tool;
    private readonly ILocalizer _loc;
    private readonly UserDataStore _store;
    private readonly MetadataEngines _engines;
    private readonly Action<string, Preset> _export;
    private readonly Microsoft.Extensions.Logging.ILogger? _log;

    /// <summary>Set when the view is closed.</summary>
    private bool _closed;
    /// <summary>The format of the file being edited – IPTC fields are offered only where it can hold them.</summary>
    private string? _formatId;
    /// <summary>How each file came out – set when it is saved, passed over or fails.</summary>
    private readonly CropItemState?[] _outcomes;
    /// <summary>
    /// Counts the keys typed into the search and each arrangement – after a pause the rows are only
    /// arranged when nothing came in between.
    /// </summary>
    private int _keysTyped;
    /// <summary>A file with more rows than this is filtered after a pause in typing, not after each key.</summary>
    private const int RowsArrangedAtOnce = 500;

    [ObservableProperty] private int _currentIndex;
    [ObservableProperty] private string _currentFileName = "";
    [ObservableProperty] private string _details = "";
    [ObservableProperty] private bool _hasMultipleFiles;
    [ObservableProperty] private string _counterText = "";
    [ObservableProperty] private Bitmap? _thumbnail;
    [ObservableProperty] private bool _isPdf;
    [ObservableProperty] private string _statusNotice = "";
    [ObservableProperty] private string _embeddedNotice = "";
    [ObservableProperty] private string _locationNotice = "";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsReadOnly), nameof(ReadOnlyNotice))] [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(RemoveLocationCommand), nameof(RemoveAllCommand))] private bool _canEdit;
    /// <summary>Nothing can be edited after a conversion has been finished.</summary>
    public bool IsEditing => !IsFinished;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ReadOnlyNotice))] private bool _isUnwritable;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ReadOnlyNotice), nameof(CanInstall), nameof(IsEmpty))] private bool _needsExifTool;
    public bool IsEmpty => Groups.Count == 0 && !NeedsExifTool;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(ReadOnlyNotice), nameof(CanInstall))] private bool _lacksPerl;
    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(SaveCommand), nameof(RemoveLocationCommand), nameof(RemoveAllCommand))] private bool _isBusy;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(SaveText))] private bool _replaceOriginal;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasChanges), nameof(ChangesText))] [NotifyCanExecuteChangedFor(nameof(SaveCommand))] private int _changeCount;
    public bool IsReadOnly => !CanEdit;
    public bool HasChanges => ChangeCount > 0;
    public string ChangesText => ChangeCount == 1
        ? _loc["metadata.changes_one"]
        : _loc.Format("metadata.changes", ChangeCount);
    public string ReadOnlyNotice => CanEdit ? "" : _loc[LacksPerl ? "metadata.needs_perl"
        : NeedsExifTool ? "metadata.needs_exiftool" : "metadata.unwritable"];
    public bool CanInstall => NeedsExifTool && !LacksPerl;
    public string SaveText => _loc[ReplaceOriginal ? "metadata.save"
        : CurrentIndex < _files.Count - 1 ? "metadata.save_next" : "metadata.save_copy"];

    /// <summary>
    /// Whether the location is removed – it was asked for, and no editable location row is left.
    /// </summary>
    public bool RemovesLocation => _removeLocationAsked
        && !_rows.Any(r => r.CanEdit && ExifTool.IsLocation(r.Field) && !r.IsRemoved);
    /// <summary>
    /// Whether everything is removed – it was asked for, and no editable row that removing everything
    /// takes away is left.
    /// </summary>
    public bool RemovesAll => _removeAllAsked
        && !_rows.Any(r => r.CanEdit && !r.IsAdded && !ExifTool.KeptByRemoveAll(r.Field) && !r.IsRemoved);

    /// <summary>Set once the user has asked to remove the location.</summary>
    private bool _removeLocationAsked;
    /// <summary>Set once the user has asked to remove everything.</summary>
    private bool _removeAllAsked;
    /// <summary>Whether the file holds embedded pictures – they are pointed out, and removing everything is not offered.</summary>
    private bool _holdsMore;
    /// <summary>Whether the file is a video – its location may live in its tracks as well.</summary>
    private bool _isVideo;
    /// <summary>The places the location is kept in that cannot be removed here.</summary>
    private IReadOnlyList<string> _outOfReach = [];
    /// <summary>The places whose location could not be read in full.</summary>
    private IReadOnlyList<string> _cutShort = [];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsEditing))] private bool _isFinished;
    [ObservableProperty] private int _doneCount;
    [ObservableProperty] private int _skippedCount;
    [ObservableProperty] private int _failedCount;
    [ObservableProperty] private string _summary = "";
    private readonly List<int> _problemFiles = [];
    private bool _arranging;
    private bool _arrangeAgain;
    private readonly CancellationTokenSource _closing = new();

    public MetadataViewModel(IReadOnlyList<string> files, Preset tool, ILocalizer loc,
        UserDataStore store, MetadataEngines engines, Action<string, Preset> export,
        Microsoft.Extensions.Logging.ILogger? log = null)
    {
        _files = files;
        _tool = tool;
        _loc = loc;
        _store = store;
        _engines = engines;
        _export = export;
        _log = log;
        _outcomes = new CropItemState?[files.Count];
        HasMultipleFiles = files.Count > 1;
        _replaceOriginal = MetadataTool.ReplacesOriginal(tool);
        loc.LanguageChanged += OnLanguageChanged;
        _ = LoadFileAsync(0);
    }

    public event Action? CloseRequested;
    public event Action? InstallRequested;

    /// <summary>
    /// After a key is pressed and no other is pressed for a while, the rows are arranged – so the lists
    /// do not move while a key is still being pressed.
    /// </summary>
    private async Task ArrangeAfterAPauseAsync()
    {
        int typed = ++_keysTyped;
        await Task.Delay(300).ConfigureAwait(true);
        if (typed == _keysTyped && !_closed)
            Arrange();
    }

    private void ShowLocationNotice()
    {
        string[] lines =
        [
            _outOfReach.Count > 0
                ? _loc.Format("metadata.location_kept",
                    string.Join(", ", _outOfReach.Take(NamesInNotice).Select(LabelOf))
                    + (_outOfReach.Count > NamesInNotice ? ", …" : ""))
                : "",
            _cutShort.Count > 0
                ? _loc.Format("metadata.location_unread",
                    string.Join(", ", _cutShort.Take(NamesInNotice))
                    + (_cutShort.Count > NamesInNotice ? ", …" : ""))
                : "",
            _isVideo ? _loc["metadata.location_tracks"] : "",
        ];
        LocationNotice = string.Join("\n", lines.Where(line => line.Length > 0));
    }

    private void ShowDetails()
    {
        string path = _files[CurrentIndex];
        var info = new FileInfo(path);
        string size = info.Exists ? EnginePackageState.FormatBytes(info.Length) : "";
        string[] parts =
        [
            Path.GetExtension(path).TrimStart('.').ToUpperInvariant(),
            size,
            Path.GetFileName(Path.GetDirectoryName(path)) ?? "",
            _loc.Format("metadata.fields", _rows.Count(r => !r.IsAdded)),
        ];
        Details = string.Join(" · ", parts.Where(part => part.Length > 0));
    }

    /// <summary>
    /// Shows the file at <paramref name="index"/>: its fields as ExifTool reads them, editable where
    /// the file can be written; past the last file the run is finished.
    /// </summary>
    private async Task LoadFileAsync(int index)
    {
        if (_closed)
            return;
        if (index >= _files.Count)
        {
            Finish();
            return;
        }
        string path = _files[index];
        FileFormat? format = FormatRegistry.Detect(path);
        CurrentIndex = index;
        CurrentFileName = Path.GetFileName(path);
        CounterText = _loc.Format("crop.page_counter", index + 1, _files.Count);
        OnPropertyChanged(nameof(SaveText));
        _formatId = format?.Id;
        IsPdf = _formatId == "pdf";
        _isVideo = format?.Category == FormatCategory.Video;
        _removeLocationAsked = _removeAllAsked = false;
        _rows = [];
        Groups.Clear();
        SearchText = "";
        IsBusy = true;
        try
        {
            string? exifTool = _engines.Locate();
            LacksPerl = exifTool is not null && _engines.NeedsPerl(exifTool);
            NeedsExifTool = exifTool is null || LacksPerl;
            IsUnwritable = !ExifTool.WritesFile(path);
            CanEdit = !NeedsExifTool && !IsUnwritable;
            IReadOnlyList<MetadataField> fields = NeedsExifTool ? [] : await _engines.Read(exifTool!, path, _closing.Token);
            _holdsMore = ExifTool.HoldsMore(fields);
            _outOfReach = ExifTool.LocationOutOfReach(fields);
            _cutShort = ExifTool.CutShortLists(fields);
            _rows = [.. fields.Take(FieldLimit).Select(RowOf)];
            EmbeddedNotice = _holdsMore ? _loc.Format("metadata.embedded", _loc["preset.remove_metadata"]) : "";
            ShowLocationNotice();
            ShowDetails();
            Arrange();
            Recount();
            RemoveLocationCommand.NotifyCanExecuteChanged();
            RemoveAllCommand.NotifyCanExecuteChanged();
            Thumbnail = format is null || FilePreviews.IsTooLarge(path, format) ? null : await FilePreviews.RenderAsync(path, format, _closing.Token);
        }
        catch (OperationCanceledException) when (_closed)
        {
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogWarning(ex, "Could not read the metadata of {File}", CurrentFileName);
            CanEdit = false;
            AddProblem(index, "error.conversion_failed");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Puts spaces between the words of a tag name ("GPSLatitude" → "GPS Latitude").</summary>
    internal static string LabelOf(string tag) =>
        Regex.Replace(tag, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");

    private void Arrange()
    {
        _keysTyped++;
        if (_arranging)
        {
            _arrangeAgain = true;
            return;
        }
        _arranging = true;
        try
        {
            do
            {
                _arrangeAgain = false;
                ArrangeGroups();
            } while (_arrangeAgain);
        }
        finally
        {
            _arranging = false;
        }
    }

    private void ArrangeGroups()
    {
        string search = SearchText.Trim();
        Dictionary<string, string[]> addable = CanEdit ? AddableHere() : new Dictionary<string, string[]>();
        var groups = new List<(int Order, string Raw, MetadataGroupViewModel Group)>();

        foreach (var group in _rows.GroupBy(r => (r.Field.Family, r.Field.Group)))
        {
            List<MetadataRowViewModel> shown = group.Where(row => search.Length == 0
                || row.Label.Contains(search, StringComparison.CurrentCultureIgnoreCase)
                || row.Field.Tag.Contains(search, StringComparison.OrdinalIgnoreCase)
                || row.Value.AsSpan(0, Math.Min(row.Value.Length, 32768))
                    .Contains(search.AsSpan(), StringComparison.CurrentCultureIgnoreCase)).ToList();
            if (shown.Count == 0)
                continue;

            IReadOnlyList<string> fields = addable.TryGetValue(group.Key.Group, out string[]? names)
                ? [.. names.Where(tag => group.All(r => r.Field.Tag != tag))]
                : [];
            groups.Add((OrderOf(group.Key.Group, group.Key.Family), group.Key.Group,
                new MetadataGroupViewModel(TitleOf(group.Key.Family, group.Key.Group), group.Key.Group,
                    group.Key.Family, shown,
                    group.Key.Group == "GPS" ? _loc["metadata.location_warning"] : null,
                    fields, AddField)));
        }

        // A group the file does not have yet is offered empty, so its fields can be added.
        foreach (var (groupName, tags) in addable)
        {
            if (search.Length > 0 || groups.Any(g => g.Raw == groupName))
                continue;
            groups.Add((OrderOf(groupName, ""), groupName,
                new MetadataGroupViewModel(TitleOf("", groupName), groupName, "", [], null, [.. tags], AddField)));
        }

        Groups.Clear();
        foreach (var (_, _, group) in groups.OrderBy(g => g.Order).ThenBy(g => g.Raw, StringComparer.Ordinal))
            Groups.Add(group);
        OnPropertyChanged(nameof(IsEmpty));
    }

    private string TitleOf(string family, string group)
    {
        string? key = KnownGroups.FirstOrDefault(k => k.Raw == group).Key;
        if (key is not null)
            return _loc[key];
        return family == "File" ? _loc["metadata.group.file"] : group;
    }

    private Dictionary<string, string[]> AddableHere()
    {
        if (IsPdf)
            return new Dictionary<string, string[]> { ["PDF"] = AddableFields["PDF"] };
        if (_formatId is null || !IptcFormats.Contains(_formatId))
            return new Dictionary<string, string[]> { ["XMP-dc"] = AddableFields["XMP-dc"] };
        return new Dictionary<string, string[]>
        {
            ["XMP-dc"] = AddableFields["XMP-dc"],
            ["IPTC"] = AddableFields["IPTC"],
        };
    }

    private void AddField(MetadataGroupViewModel group, string tag)
    {
        SearchText = "";
        string family = group.Raw switch
        {
            "PDF" => "PDF",
            "IPTC" => "IPTC",
            _ => "XMP",
        };
        var row = new MetadataRowViewModel(
            new MetadataField(family, group.Raw, tag, [""], ExifTool.ListFields.Contains(group.Raw + ":" + tag), true),
            LabelOf(tag), _loc, true, false, OnRowChanged)
        {
            IsAdded = true,
        };
        _rows.Add(row);
        Arrange();
        row.IsEditing = true;
        Recount();
    }

    private void OnRowChanged(MetadataRowViewModel row)
    {
        // An added field that was left empty or removed again is dropped.
        if (row is { IsAdded: true, IsEditing: false } && (row.Value.Length == 0 || row.IsRemoved))
        {
            _rows.Remove(row);
            Arrange();
        }
        Recount();
    }

    private void Recount()
    {
        ChangeCount = Math.Max(
            _rows.Count(r => r.IsChanged || r.IsRemoved || r.IsAdded && r.Value.Length > 0),
            RemovesAll ? 1 : 0);
    }

    private bool CanRemoveLocation() =>
        CanEdit && !IsBusy && _rows.Any(r => r.CanEdit && ExifTool.IsLocation(r.Field));

    private bool CanRemoveAll() =>
        CanEdit && !IsBusy && !_holdsMore && ExifTool.RemovesEverythingFrom(_files[CurrentIndex]);

    [RelayCommand(CanExecute = nameof(CanRemoveLocation))]
    private void RemoveLocation()
    {
        _removeLocationAsked = true;
        foreach (MetadataRowViewModel row in _rows.Where(r => ExifTool.IsLocation(r.Field) && r.CanEdit).ToList())
            row.MarkRemoved(false);
        DropRemovedAdditions();
        Recount();
    }

    [RelayCommand(CanExecute = nameof(CanRemoveAll))]
    private void RemoveAll()
    {
        _removeAllAsked = true;
        foreach (MetadataRowViewModel row in _rows.Where(r => r.CanEdit && !ExifTool.KeptByRemoveAll(r.Field)).ToList())
            row.MarkRemoved(false);
        DropRemovedAdditions();
        Recount();
    }

    private void DropRemovedAdditions()
    {
        if (_rows.RemoveAll(r => r is { IsAdded: true, IsRemoved: true }) > 0)
            Arrange();
    }

    /// <summary>The changes made to the current file.</summary>
    internal MetadataEdits Changes()
    {
        var edits = new MetadataEdits { RemoveLocation = RemovesLocation, RemoveAll = RemovesAll };
        foreach (MetadataRowViewModel row in _rows)
        {
            if (row is { IsRemoved: true, IsAdded: false })
            {
                // What removing everything or the location already takes away is not listed again.
                if ((!RemovesAll || ExifTool.KeptByRemoveAll(row.Field))
                    && (!RemovesLocation || !ExifTool.IsLocation(row.Field)))
                    edits.Remove.Add(row.Field.Key);
            }
            else if (!row.IsRemoved && (row.IsChanged || row.IsAdded && row.Value.Length > 0))
            {
                List<string>? items = row.Items();
                if (items is { Count: > 0 })
                    edits.Set[row.Field.Key] = items;
                else
                    edits.Remove.Add(row.Field.Key);
            }
        }
        return edits;
    }

    private bool CanSave() => CanEdit && !IsBusy && HasChanges;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        try
        {
            _export(_files[CurrentIndex], MetadataTool.ConversionOf(_tool, Changes(), ReplaceOriginal));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogError(ex, "Could not start writing the metadata of {File}", CurrentFileName);
            AddProblem(CurrentIndex, "error.conversion_failed");
            return;
        }
        _outcomes[CurrentIndex] = CropItemState.Done;
        ClearProblems(CurrentIndex);
        await LoadFileAsync(CurrentIndex + 1);
    }

    [RelayCommand]
    private async Task SkipAsync()
    {
        if (IsBusy || IsFinished)
            return;
        _outcomes[CurrentIndex] ??= CropItemState.Skipped;
        await LoadFileAsync(CurrentIndex + 1);
    }

    [RelayCommand]
    private void Close() => CloseRequested?.Invoke();

    [RelayCommand]
    private void Install() => InstallRequested?.Invoke();

    /// <summary>Reads the current file again once ExifTool (and what it needs) can be found.</summary>
    public async Task RecheckEngineAsync()
    {
        if (!NeedsExifTool || IsBusy || IsFinished)
            return;
        string? exifTool = _engines.Locate();
        if (exifTool is not null && (!LacksPerl || !_engines.NeedsPerl(exifTool)))
            await LoadFileAsync(CurrentIndex);
    }

    private void AddProblem(int index, string key)
    {
        _outcomes[index] = CropItemState.Failed;
        string problem = Path.GetFileName(_files[index]) + ": " + _loc[key];
        Problems.Add(problem);
        _problemFiles.Add(index);
        StatusNotice = problem;
    }

    private void ClearProblems(int index)
    {
        for (int i = _problemFiles.Count - 1; i >= 0; i--)
        {
            if (_problemFiles[i] == index)
            {
                _problemFiles.RemoveAt(i);
                Problems.RemoveAt(i);
            }
        }
        StatusNotice = Problems.LastOrDefault() ?? "";
    }

    private void Finish()
    {
        if (Problems.Count == 0)
        {
            Close();
            return;
        }
        FailedCount = _outcomes.Count(o => o.GetValueOrDefault() == CropItemState.Failed);
        DoneCount = _outcomes.Count(o => o.GetValueOrDefault() == CropItemState.Done);
        SkippedCount = _outcomes.Count(o => o.GetValueOrDefault() == CropItemState.Skipped);
        Summary = _loc.Format("toast.done_errors", FailedCount, _files.Count);
        StatusNotice = "";
        HasMultipleFiles = false;
        IsBusy = false;
        _rows = [];
        Groups.Clear();
        IsFinished = true;
    }

    /// <summary>Keeps the choice of replacing the original, with the tool and in the saved library.</summary>
    private void Remember()
    {
        MetadataTool.Remember(_tool, ReplaceOriginal);
        Preset? saved = _store.FindPreset(_tool.Id);
        if (saved is not { IsMetadataTool: true })
            return;
        MetadataTool.Remember(saved, ReplaceOriginal);
        try
        {
            _store.SaveLibrary();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.LogWarning(ex, "Could not remember Replace the original");
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        if (CurrentIndex < _files.Count)
            CounterText = _loc.Format("crop.page_counter", CurrentIndex + 1, _files.Count);
        OnPropertyChanged(nameof(SaveText));
        OnPropertyChanged(nameof(ChangesText));
        OnPropertyChanged(nameof(ReadOnlyNotice));
        if (_holdsMore)
            EmbeddedNotice = _loc.Format("metadata.embedded", _loc["preset.remove_metadata"]);
        ShowLocationNotice();
        if (IsFinished)
        {
            Summary = _loc.Format("toast.done_errors", FailedCount, _files.Count);
            return;
        }
        if (_rows.Count > 0 || Groups.Count > 0)
        {
            ShowDetails();
            Arrange();
        }
    }

    public void Dispose()
    {
        bool wasOpen = !_closed;
        _closed = true;
        if (wasOpen)
        {
            _closing.Cancel();
            _closing.Dispose();
        }
        _loc.LanguageChanged -= OnLanguageChanged;
        Thumbnail = null;
    }

    partial void OnReplaceOriginalChanged(bool value) => Remember();

    partial void OnSearchTextChanged(string value)
    {
        if (_rows.Count <= RowsArrangedAtOnce)
            Arrange();
        else
            _ = ArrangeAfterAPauseAsync();
    }

    /// <summary>A row for a field read from the file – editable only where the file can be written.</summary>
    private MetadataRowViewModel RowOf(MetadataField field) =>
        new(field, LabelOf(field.Tag), _loc, CanEdit && field.Editable, CanEdit && !field.Editable, OnRowChanged);

    /// <summary>Where a group is shown: the known groups first, then the rest, and the file's own details last.</summary>
    internal static int OrderOf(string group, string family)
    {
        int index = Array.FindIndex(KnownGroups, k => k.Raw == group);
        if (index >= 0)
            return index;
        return family == "File" ? 1000 : 100;
    }
}
