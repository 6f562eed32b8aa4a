using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.Core.Localization;
using Pelritor.Engines.Metadata;

namespace Pelritor.App.ViewModels;

public sealed partial class MetadataRowViewModel : ObservableObject
{
    private readonly Action<MetadataRowViewModel> _changed;
    private readonly ILocalizer _loc;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChanged), nameof(SpokenValue), nameof(ShownValue))]
    private string _value;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsValue))]
    private bool _isEditing;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanRemove), nameof(CanUndo), nameof(SpokenValue))]
    private bool _isRemoved;

    internal const int LongestShown = 32768;
    internal const int LongestEditable = 32768;
    // NVDA reads a control's whole value when a word is typed in it and again on every tab stop —
    // reading all 32 KB aloud ends whatever is being said on every keystroke. The control keeps
    // its value in full; only what is spoken from it is bounded this way.
    private const int LongestSpoken = 1000;
    // What the box held when editing began, so Escape can undo exactly it.
    private string _before = "";

    public MetadataRowViewModel(MetadataField field, string label, ILocalizer loc, bool canEdit, bool showsLock, Action<MetadataRowViewModel> changed)
    {
        Field = field;
        Label = label;
        _loc = loc;
        CanEdit = canEdit;
        ShowsLock = showsLock;
        _value = field.Value;
        _changed = changed;
    }
    public MetadataField Field { get; }
    public string Label { get; }
    public bool CanEdit { get; }
    public bool IsList => Field.IsList;
    public bool ShowsLock { get; }
    private bool FitsABox => Field.Value.Length <= LongestEditable;
    // A value too long to type would be cut the moment it was saved — so such a field is not made
    // editable at all. A list that ran out before its last page is not editable either: what is in
    // it is not every value the file holds.
    public bool CanType => CanEdit && FitsABox && Field.CutShortList is null;
    // Why it cannot be edited here, said instead of the box rather than only over it.
    public string? TooLongNote => CanEdit && !FitsABox ? _loc["metadata.too_long"] : null;
    public string? CutShortNote => CanEdit && Field.CutShortList is { } page
        ? _loc.Format("metadata.list_cut_short", page)
        : null;
    public string? Note => CutShortNote ?? TooLongNote;
    // A new row, chosen from "Add…".
    public bool IsAdded { get; init; }
    public bool IsChanged => !IsAdded && Value != Field.Value;
    public bool ShowsValue => !IsEditing;
    public bool CanRemove => CanEdit && !IsRemoved;
    public bool CanUndo => !IsAdded && (IsRemoved || IsChanged);
    public string SpokenValue
    {
        get
        {
            var whole = $"{Label}: {Cut(Value, LongestSpoken).Replace("\n", ", ", StringComparison.Ordinal)}"
                + (Note is { } note ? ". " + note : "");
            return IsRemoved ? _loc.Format("metadata.spoken_removed", whole) : whole;
        }
    }
    // The box shows the value whole — what NVDA reads on Tab is SpokenValue, not this.
    public string ShownValue => CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft
        // In a right-to-left language each line is isolated on its own, so a left-to-right run
        // inside one line cannot turn the direction of the others around.
        ? string.Join("\n", Cut(Value, LongestShown).Split('\n').Select(line => "\u2068" + line + "\u2069"))
        : Cut(Value, LongestShown);
    private static string Cut(string value, int length) => value.Length > length
        ? value[..(char.IsHighSurrogate(value[length - 1]) ? length - 1 : length)] + "…"
        : value;
    // The buttons read their own row's name, not the generic "Remove" and "Undo" seventeen times
    // over — a screen reader that lists buttons by name would otherwise be unable to tell two apart.
    public string RemoveName => _loc.Format("metadata.remove_named", Label);
    public string UndoName => _loc.Format("metadata.undo_named", Label);

    // The box's value as the items it holds: one per line for a list, carriage returns dropped
    // and blank lines skipped; otherwise the one value, if there is one.
    public List<string> Items() => IsList
        ? Value.Split('\n')
            .Select(line => line.TrimEnd('\r'))
            .Where(line => line.Length > 0)
            .ToList()
        : Value.Length > 0 ? [Value] : [];

    [RelayCommand]
    private void Edit()
    {
        if (CanType && !IsRemoved) IsEditing = true;
    }
    [RelayCommand]
    private void Commit() => IsEditing = false;
    // Escape: the value typed since editing began is thrown away.
    [RelayCommand]
    private void CancelEdit()
    {
        Value = _before;
        IsEditing = false;
    }
    [RelayCommand]
    private void Remove() => MarkRemoved(true);
    // Undo puts the file's own value back.
    [RelayCommand]
    private void Undo()
    {
        IsRemoved = false;
        Value = Field.Value;
        _changed(this);
    }

    internal void MarkRemoved(bool notify = false)
    {
        if (!CanEdit) return;
        IsEditing = false;
        IsRemoved = true;
        if (notify) _changed(this);
    }

    partial void OnValueChanged(string value)
    {
        // The "can Undo yet" state, raised on this change and on nothing else.
        OnPropertyChanged(nameof(CanUndo));
        _changed(this);
    }

    partial void OnIsEditingChanged(bool value)
    {
        if (value)
        {
            _before = Value;
            return;
        }
        _changed(this);
    }
}
