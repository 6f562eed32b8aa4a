/*
 * Drives a preset gallery screen: it fetches an index from the gallery client, keeps the entries
 * the running app version can use, builds filter choices from them and shows a filtered, ranked
 * subset as cards. Every change to a filter, sort or search property runs Refresh, which rebuilds
 * Cards and keeps the selection only if that card is still listed. A changed selection replaces
 * the detail view model. Thumbnails download at most four at a time, visible cards first. One
 * cancellation source is shared with details and thumbnail loads, and Dispose cancels it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.Core.Gallery;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels;

public sealed partial class PresetGalleryViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Choice value meaning "no filter"; Refresh skips the Kind, Format and Tag tests when it is
    /// selected.
    /// </summary>
    public const string Any = "";
    const int ThumbsAtOnce = 4;

    private readonly PresetGalleryClient _client;
    private readonly UserDataStore _store;
    private readonly ILocalizer _loc;
    private readonly Version _appVersion;
    private readonly Func<Uri, Task> _open;
    private readonly Action<GalleryInstallResult>? _installed;
    private readonly CancellationTokenSource _closing = new();
    private readonly List<PresetGalleryCardViewModel> _all = new();
    private bool _refreshing;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLoading), nameof(IsFailed), nameof(IsReady), nameof(IsEmpty), nameof(EmptyText))]
    private GalleryState _state;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPeriods))]
    private Choice<GallerySort> _sort;
    [ObservableProperty]
    private Choice<string> _period;
    [ObservableProperty]
    private Choice<string> _kind;
    [ObservableProperty]
    private Choice<string> _format;
    [ObservableProperty]
    private Choice<string> _tag;
    [ObservableProperty]
    private bool _onlyMyLanguage;

    [ObservableProperty]
    private string _search = Any;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection))]
    private PresetGalleryCardViewModel? _selected;
    [ObservableProperty]
    private PresetGalleryDetailViewModel? _detail;
    [ObservableProperty]
    private string? _newerText;

    public ObservableCollection<PresetGalleryCardViewModel> Cards { get; } = new();
    /// <summary>
    /// Drops any suffix after the first '-' before parsing, so "1.4.2-beta" becomes 1.4.2; an
    /// unparsable string yields 0.0.0.
    /// </summary>
    public static Version CurrentVersion =>
        Version.TryParse(UpdateService.CurrentVersion.Split('-')[0], out var v) ? v : new Version(0, 0, 0);

    public bool IsLoading => State == GalleryState.Loading;
    public bool IsFailed => State == GalleryState.Failed;
    public bool IsReady => State == GalleryState.Ready;
    public bool IsEmpty => IsReady && Cards.Count == 0;
    /// <summary>
    /// Tells "nothing usable in the index" (no cards kept at all) apart from "filters hid
    /// everything".
    /// </summary>
    public string EmptyText => _all.Count == 0 ? _loc["gallery.none"] : _loc["gallery.empty"];

    public IReadOnlyList<Choice<GallerySort>> Sorts { get; }
    public IReadOnlyList<Choice<string>> Periods { get; }
    public IReadOnlyList<Choice<string>> Kinds { get; }
    public ObservableCollection<Choice<string>> Formats { get; }
    public ObservableCollection<Choice<string>> Tags { get; }

    /// <summary>
    /// Period only affects the Best sort, so the period picker is shown just then.
    /// </summary>
    public bool ShowPeriods => Sort.Value == GallerySort.Best;

    public bool HasSelection => Selected is not null;

    public PresetGalleryViewModel(PresetGalleryClient client, UserDataStore store, ILocalizer loc, Version appVersion,
        Func<Uri, Task> open, Action<GalleryInstallResult>? installed = null)
    {
        _client = client;
        _store = store;
        _loc = loc;
        _appVersion = appVersion;
        _open = open;
        _installed = installed;
        Sorts = Enum.GetValues<GallerySort>().Select(s => new Choice<GallerySort>(s, loc[$"gallery.sort.{s}"])).ToList();
        // Backing fields are set directly, so the generated change handlers, and with them
        // Refresh, do not run during construction.
        _sort = Sorts[0];
        Periods = GalleryStats.Periods.Select(p => new Choice<string>(p, loc["gallery.period." + p])).ToList();
        // Defaults to the second period, so GalleryStats.Periods must have at least two items.
        _period = Periods[1];
        Kinds = new[] { new Choice<string>(Any, loc["gallery.kind.all"]) }
            .Concat(SharedPresetFolderCheck.Kinds.Select(k => new Choice<string>(k, loc["gallery.kind." + k]))).ToList();
        _kind = Kinds[0];
        Formats = new ObservableCollection<Choice<string>> { new(Any, loc["gallery.format.all"]) };
        _format = Formats[0];
        Tags = new ObservableCollection<Choice<string>> { new(Any, loc["gallery.tag.all"]) };
        _tag = Tags[0];
        _loc.LanguageChanged += OnUiLanguageChanged;
    }

    void OnUiLanguageChanged(object? sender, EventArgs e)
    {
        // Before the index is Ready there are no cards to relabel. Afterwards labels,
        // language-first ordering and images are redone; the async loads are started without
        // awaiting.
        if (State != GalleryState.Ready) return;
        foreach (var card in _all) card.ShowLanguage();
        Detail?.ShowLanguage();
        Refresh();
        LoadThumbsAsync();
        Detail?.LoadImagesAsync();
    }

    private void Installed(GalleryInstallResult result) => _installed?.Invoke(result);

    [RelayCommand]
    public async Task LoadAsync()
    {
        State = GalleryState.Loading;
        GalleryIndex index;
        try { index = await _client.GetIndexAsync(_closing.Token); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            // A failure caused by Dispose cancelling the token leaves State alone. Exception types
            // not listed here propagate.
            if (!_closing.IsCancellationRequested) State = GalleryState.Failed;
            return;
        }
        // Old cards are disposed. A previously selected card is not in the new list, so Refresh
        // clears Selected and the detail goes with it.
        foreach (var card in _all) card.Dispose();
        _all.Clear();
        var hidden = 0;
        foreach (var entry in index.Entries)
        {
            // Entries needing a newer app are counted, not shown; for example 3 hidden gives the
            // "gallery.newer" text formatted with 3, and 0 gives null.
            if (entry.MinVersion > _appVersion) { hidden++; continue; }
            _all.Add(new PresetGalleryCardViewModel(entry, _loc));
        }
        NewerText = hidden == 0 ? null : _loc.Format("gallery.newer", hidden);
        // Opcje filtrów tylko z tego, co naprawdę jest w bazie (bez literówek).
        Fill(Formats, _all.SelectMany(c => c.Entry.FormatsFrom.Concat(c.Entry.FormatsTo)),
            id => FormatLabels.NameOf(_loc, id) ?? id.ToUpperInvariant());
        // Tags use their raw text as label. Formats merge source and target formats, and an ID
        // without a known name is shown in upper case.
        Fill(Tags, _all.SelectMany(c => c.Entry.Tags), tag => tag);
        // Must precede Refresh, which does nothing unless State is Ready.
        State = GalleryState.Ready;
        Refresh();
        LoadThumbsAsync();
    }

    // Opcje filtru danej osi z bazy, unikalne i posortowane po wyświetlanej nazwie (CurrentCulture).
    static void Fill(ObservableCollection<Choice<string>> list, IEnumerable<string> values, Func<string, string> label)
    {
        while (list.Count > 1) list.RemoveAt(list.Count - 1);
        // Index 0, the "all" choice, survives the clearing above. Values are deduplicated
        // ordinally, so "PNG" and "png" stay separate; the labels are sorted ignoring case.
        foreach (var c in values.Distinct(StringComparer.Ordinal).Select(v => new Choice<string>(v, label(v))).OrderBy(c => c.Label, StringComparer.CurrentCultureIgnoreCase))
            list.Add(c);
    }

    void Refresh()
    {
        if (State != GalleryState.Ready) return;
        var query = Search.Trim();
        var language = _loc.Language;
        // All active filters must pass together; the trimmed search text is matched by the card
        // itself.
        var visible = _all.Where(c =>
            (Kind.Value == Any || c.Entry.Kinds.Contains(Kind.Value))
            && (Format.Value == Any || c.Entry.FormatsFrom.Contains(Format.Value) || c.Entry.FormatsTo.Contains(Format.Value))
            && (Tag.Value == Any || c.Entry.Tags.Contains(Tag.Value))
            && (!OnlyMyLanguage || c.Entry.Supports(language))
            && (query.Length == 0 || c.Matches(query)));
        // In every sort, cards supporting the current UI language come first. After the sort key,
        // ties fall to newest Created, then to title; for Best, period score ties are first broken
        // by total likes.
        var ranked = visible.OrderByDescending(c => c.Entry.Supports(language));
        IOrderedEnumerable<PresetGalleryCardViewModel> ordered = Sort.Value switch
        {
            GallerySort.Hot => ranked.ThenByDescending(c => c.Entry.Stats.Hot),
            GallerySort.Best => ranked.ThenByDescending(c => c.Entry.Stats.BestOf(Period.Value))
                .ThenByDescending(c => c.Entry.Stats.Likes),
            _ => ranked.ThenByDescending(c => c.Entry.Created),
        };
        var list = ordered.ThenByDescending(c => c.Entry.Created)
            .ThenBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase).ToList();

        var previous = Selected;
        // While this flag is set, selection changes made during the rebuild neither create nor
        // dispose a detail. Afterwards the handler runs once if the final selection differs.
        _refreshing = true;
        try
        {
            Cards.Clear();
            foreach (var card in list) Cards.Add(card);
            Selected = previous is not null && list.Contains(previous) ? previous : null;
        }
        finally { _refreshing = false; }
        if (!ReferenceEquals(Selected, previous)) OnSelectedChanged(Selected);
        // Cards and _all are not observable properties, so the values derived from them are raised
        // by hand.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyText));
    }

    partial void OnSortChanged(Choice<GallerySort> value) => Refresh();
    partial void OnPeriodChanged(Choice<string> value) => Refresh();
    partial void OnKindChanged(Choice<string> value) => Refresh();
    partial void OnFormatChanged(Choice<string> value) => Refresh();
    partial void OnTagChanged(Choice<string> value) => Refresh();
    partial void OnSearchChanged(string value) => Refresh();
    partial void OnOnlyMyLanguageChanged(bool value) => Refresh();
    partial void OnSelectedChanged(PresetGalleryCardViewModel? value)
    {
        // Each new selection disposes the old detail and builds a fresh one on the shared closing
        // token. Its load is started without awaiting.
        if (_refreshing) return;
        Detail?.Dispose();
        Detail = value is null ? null : new PresetGalleryDetailViewModel(value.Entry, _client, _store, _loc, _open, Installed, _closing.Token);
        Detail?.LoadAsync();
    }

    async Task LoadThumbsAsync()
    {
        // Visible cards are queued in display order, then the rest of _all, with duplicates
        // removed. Cancellation from Dispose ends the waits and is swallowed.
        using var gate = new SemaphoreSlim(ThumbsAtOnce);
        var tasks = Cards.ToList().Concat(_all).Distinct().Select(async card =>
        {
            await gate.WaitAsync(_closing.Token);
            try { await card.LoadThumbAsync(_client, _closing.Token); }
            finally { gate.Release(); }
        }).ToList();
        try { await Task.WhenAll(tasks); }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        _loc.LanguageChanged -= OnUiLanguageChanged;
        // Cancelling first stops in-flight index, detail and thumbnail loads before their owners
        // are disposed. The token source is disposed last.
        _closing.Cancel();
        Detail?.Dispose();
        foreach (var card in _all) card.Dispose();
        _closing.Dispose();
    }
}

/// <summary>
/// IsEmpty can be true only in Ready, and Refresh and the language handler act only in that state.
/// </summary>
public enum GalleryState { Loading, Failed, Ready }

/// <summary>The gallery's orders: by what is popular now, by the best of a period, by the newest.</summary>
public enum GallerySort { Hot, Best, New }
