/*
 * Holds editable copies of one preset's label settings (icon, short name, show mode and direction)
 * as observable properties. The constructor seeds them from the preset, and Apply writes them back
 * to a preset. Show and direction are picked from fixed choice lists whose first entry has a null
 * value. The owner calls NameChanged as the preset name is edited, so that ShortNamePlaceholder is
 * raised and recomputed.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.App.ViewModels.Pages;

namespace Pelritor.App.ViewModels;

/// <summary>slice label editor fields for a single preset</summary>
public sealed partial class SliceLabelFields : ObservableObject
{
    readonly ILocalizer _loc;
    readonly Preset     _preset;
    /// <summary>
    /// The edited preset name. Only NameChanged updates it, and only ShortNamePlaceholder reads it.
    /// </summary>
    string _name;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IconData), nameof(IconText), nameof(IconPicker))]
    string? _icon;

    [ObservableProperty] string? _shortName;

    [ObservableProperty] Choice<LabelShow?> _show;

    [ObservableProperty] Choice<LabelDirection?> _direction;

    public SliceLabelFields(Preset preset, ILocalizer loc)
    {
        _loc = loc;
        _preset = preset;
        _name = loc.DisplayName(preset);
        // An icon is kept only if SliceIcons knows it or it is "none". Anything else becomes null,
        // which IconText shows as the default.
        _icon = Controls.SliceIcons.Exists(preset.Icon) || preset.Icon == "none"
              ? preset.Icon : null;
        _shortName = preset.ShortName ?? "";
        ShowChoices =
            [ new Choice<LabelShow?>(null, loc["presets.show_donut"]),
              .. ToolbarPageViewModel.LabelShows.Select(v =>
                  new Choice<LabelShow?>(v, loc[ToolbarPageViewModel.LabelShowKey(v)]))
            ];
        // If preset.Show matches no choice, this falls back to the first entry, whose value is
        // null.
        _show = ShowChoices.FirstOrDefault(c => c.Value == preset.Show) ?? ShowChoices[0];
        DirectionChoices =
        [
            new Choice<LabelDirection?>(null, loc["labels.auto"]),
            new Choice<LabelDirection?>(LabelDirection.Straight, loc["labels.dir_straight"]),
            new Choice<LabelDirection?>(LabelDirection.Out,      loc["labels.dir_out"]),
            new Choice<LabelDirection?>(LabelDirection.Ring,     loc["labels.dir_ring"]),
        ];
        // Same fallback as Show: an unmatched direction selects the null "auto" entry.
        _direction = DirectionChoices.FirstOrDefault(c => c.Value == preset.Direction) ?? DirectionChoices[0];
    }

    /// <summary>
    /// "none" passes null to Geometry. A null or unknown Icon falls through to DefaultFor(_preset).
    /// </summary>
    public global::Avalonia.Media.Geometry? IconData => Controls.SliceIcons.Geometry(
        Icon == "none" ? null
            : Controls.SliceIcons.Exists(Icon) ? Icon
                                               : Controls.SliceIcons.DefaultFor(_preset));

    /// <summary>the text shown for the selected icon: default, none, or the icon's name</summary>
    public string IconText => Icon switch
    {
        null => _loc["presets.icon_default"],
        "none" => _loc["presets.icon_none"],
        _ => IconPickerViewModel.NameOf(Icon)
    };

    /// <summary>a fresh picker for the preset label icon</summary>
    public IconPickerViewModel IconPicker => new(_loc, Icon, key => Icon = key);

    public void NameChanged(string name)
    {
        _name = name;
        OnPropertyChanged(nameof(ShortNamePlaceholder));
    }

    /// <summary>the name the placeholder value will produce</summary>
    public string ShortNamePlaceholder
    {
        get
        {
            // The clone keeps the stored preset unchanged. ShortName is cleared so DonutName works
            // from the name alone.
            var preset = _preset.Clone();
            preset.ShortName = null;
            // Name is overridden only when the trimmed edit differs from the display name. For
            // example, " Foo " against the display name "Foo" leaves Name as cloned.
            if (_name.Trim() != _loc.DisplayName(_preset))
                preset.Name = _name.Trim();
            return _loc.DonutName(preset);
        }
    }

    public void Apply(Preset preset)
    {
        preset.Icon      = Icon;
        // A blank or whitespace-only short name is stored as null, not as an empty string.
        preset.ShortName = string.IsNullOrWhiteSpace(ShortName) ? null : ShortName.Trim();
        preset.Show      = Show.Value;
        preset.Direction = Direction.Value;
    }

    partial void OnShowChanged(Choice<LabelShow?> oldValue, Choice<LabelShow?> newValue)
        => Choices.Restore(oldValue, newValue, v => Show = v);

    partial void OnDirectionChanged(Choice<LabelDirection?> oldValue, Choice<LabelDirection?> newValue)
        => Choices.Restore(oldValue, newValue, v => Direction = v);

    public IReadOnlyList<Choice<LabelShow?>> ShowChoices { get; }
    public IReadOnlyList<Choice<LabelDirection?>> DirectionChoices { get; }
}
