using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Profiles;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels;

/// <summary>
/// A Donut is a <see cref="Preset"/> whose target format is <c>group</c>. This model holds its
/// name, its labels and its member list.
///
/// The same editor serves "New donut" and editing one.
/// </summary>
public sealed partial class GroupEditorViewModel : ObservableObject
{
    private readonly Preset _group;
    private readonly UserDataStore _store;
    private readonly ILocalizer _loc;
    private readonly bool _folderInput;

    public GroupEditorViewModel(Preset group, UserDataStore store, ILocalizer loc,
        bool isNew = false, bool folderInput = false)
    {
        _group = group;
        _store = store;
        _loc = loc;
        _folderInput = folderInput;
        IsNew = isNew;
        _name = loc.DisplayName(group);
        Labels = new SliceLabelFields(group, loc);

        foreach (string subId in group.SubPresetIds)
        {
            Preset? member = store.FindPreset(subId);
            if (member != null && !member.IsGroup) Members.Add(MemberOf(member));
        }

        Members.CollectionChanged += (_, _) => Refresh();
        Refresh();
    }

    /// <summary>False when editing an existing one — the delete button appears only then.</summary>
    public bool IsNew { get; }

    public bool CanDelete => !IsNew;

    public ObservableCollection<GroupMember> Members { get; } = [];
    public ObservableCollection<Choice<string>> Available { get; } = [];

    /// <summary>Its name in each language, kept in step with <see cref="Name"/> as it is typed.</summary>
    public SliceLabelFields Labels { get; }

    /// <summary>Its name, as shown in the current language.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsValid), nameof(NameError))]
    private string _name;

    /// <summary>The sub-preset picked to be added next.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(AddCommand))]
    private Choice<string>? _toAdd;

    partial void OnNameChanged(string value) => Labels.NameChanged(value);

    public bool IsFull => Members.Count >= 6;
    public bool IsEmpty => Members.Count == 0;
    public string MembersTitle => _loc.Format("group.members", Members.Count, 6);
    /// <summary>The note that the member list is full.</summary>
    public string FullNote => _loc.Format("group.full", 6);

    /// <summary>Why it cannot be saved yet, said in the editor's error line.</summary>
    public string? NameError => string.IsNullOrWhiteSpace(Name) ? _loc["presets.name_required"] : null;

    /// <summary>The Save button's enabled state — a new donut is empty until one is chosen.</summary>
    public bool IsValid => NameError == null && Members.Count > 0;

    /// <summary>Set once it has been deleted, so the caller knows to stop editing one that is gone.</summary>
    public bool Deleted { get; private set; }

    [RelayCommand(CanExecute = nameof(CanAdd))]
    private void Add()
    {
        Preset? p = ToAdd == null ? null : _store.FindPreset(ToAdd.Value);
        if (p == null || (_folderInput && !BuiltInData.AcceptsFolders(p) && !p.IsCopyToFolder)) return;
        Members.Add(MemberOf(p));
        ToAdd = null;
    }
    private bool CanAdd() => ToAdd != null && !IsFull;

    [RelayCommand]
    private void Remove(GroupMember member) => Members.Remove(member);

    [RelayCommand(CanExecute = nameof(CanMoveUp))]
    private void MoveUp(GroupMember member) => Move(member, -1);

    [RelayCommand(CanExecute = nameof(CanMoveDown))]
    private void MoveDown(GroupMember member) => Move(member, 1);

    private bool CanMoveUp(GroupMember member) => member != null && Members.IndexOf(member) > 0;
    private bool CanMoveDown(GroupMember member)
    {
        if (member == null) return false;
        int i = Members.IndexOf(member);
        return i >= 0 && i < Members.Count - 1;
    }

    private void Move(GroupMember member, int by)
    {
        int index = Members.IndexOf(member);
        int to = index + by;
        if (index >= 0 && to >= 0 && to < Members.Count) Members.Move(index, to);
    }

    /// <summary>Writes the chosen members onto the preset and marks it a donut. The caller saves.</summary>
    public bool Apply()
    {
        if (!IsValid) return false;
        // Their own name again reads back as a default, so it stays one — and changes with the language.
        if (_group.NameKey == null || Name.Trim() != _loc.DisplayName(_group))
            _group.Name = Name.Trim();
        _group.Kind = PresetKind.Group;
        _group.TargetFormat = "group";
        _group.SubPresetIds = Members.Select(m => m.PresetId).ToList();
        Labels.Apply(_group);
        return true;
    }

    /// <summary>Deletes the donut and takes it off the toolbars. The caller asks first.</summary>
    public void Delete()
    {
        _store.Presets.Remove(_group);
        foreach (ToolbarProfile profile in _store.Profiles)
        {
            profile.PresetIds.Remove(_group.Id);
            profile.BackPresetIds?.Remove(_group.Id);
        }
        Deleted = true;
    }

    /// <summary>The sentence asked first.</summary>
    public string DeleteConfirmation => _loc.Format("group.delete_confirm", _loc.DisplayName(_group));

    private void Refresh()
    {
        HashSet<string> taken = [.. Members.Select(m => m.PresetId)];
        var off = _store.Settings.TurnedOffFieldSet();
        Available.Clear();
        // A donut holds any shown preset that is not a donut itself and not already a member.
        foreach (Preset p in _store.Presets.Where(p => !p.IsGroup && (!_folderInput || BuiltInData.AcceptsFolders(p) || p.IsCopyToFolder)
                                                         && !taken.Contains(p.Id)
                                                         && FormatFields.IsShown(p.TargetFormat, off)))
            Available.Add(new Choice<string>(p.Id, _loc.DisplayName(p), CaptionOf(p)));

        OnPropertyChanged(nameof(IsFull));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(MembersTitle));
        OnPropertyChanged(nameof(IsValid));
        AddCommand.NotifyCanExecuteChanged();
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
    }

    private GroupMember MemberOf(Preset preset) => new(preset.Id, _loc.DisplayName(preset), CaptionOf(preset));

    private string CaptionOf(Preset preset) =>
        preset.TargetFormat == "*" ? _loc["donut.same_format"] : FormatLabels.NameOf(_loc, preset.TargetFormat);
}
