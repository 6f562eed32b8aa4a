using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Controls;
using Pelritor.Core.Presets;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>
/// View model for the Toolbar page: lists profiles, edits the selected one's ring
/// settings, and previews the ring.
/// </summary>
public partial class ToolbarPageViewModel : PageViewModel
{
    public override string Title => _loc["toolbar.title"];

    /// <summary>One named ring, shown in the group picker.</summary>
    public sealed record RingGroupChoice(string Name, string Group, string Text);

    /// <summary>Search text for locating a profile in the list.</summary>
    [ObservableProperty]
    private string _profileSearch = "";

    /// <summary>Profiles shown in the left list. While you are typing in search,
    /// this is only the matching ones; otherwise all of them.</summary>
    public FilteredList<ProfileItemViewModel> VisibleProfiles { get; }

    /// <summary>The selected profile.</summary>
    [ObservableProperty]
    private ProfileItemViewModel? _selectedProfile;

    /// <summary>Move the selected profile up in the list.</summary>
    public IRelayCommand MoveProfileUpCommand { get; }

    /// <summary>Move the selected profile down in the list.</summary>
    public IRelayCommand MoveProfileDownCommand { get; }

    /// <summary>Add a profile.</summary>
    public IRelayCommand AddProfileCommand { get; }

    /// <summary>True while the look of the selected profile's rings is being adjusted.</summary>
    [ObservableProperty]
    private bool _isAdjustingLook;

    /// <summary>Leave the group being edited.</summary>
    public IRelayCommand CloseGroupCommand { get; }

    private bool _isEditingGroup;

    /// <summary>True while a group is being edited.</summary>
    public bool IsEditingGroup
    {
        get => _isEditingGroup;
        private set => SetProperty(ref _isEditingGroup, value);
    }

    private string _groupBackName = InitialNameForGroup("");

    /// <summary>The edited group's name.</summary>
    public string GroupBackName
    {
        get => _groupBackName;
        private set => SetProperty(ref _groupBackName, value);
    }

    private string _groupBackText = "";

    /// <summary>Text shown under the group's name.</summary>
    public string GroupBackText
    {
        get => _groupBackText;
        private set => SetProperty(ref _groupBackText, value);
    }

    /// <summary>True while the front of the ring is being edited.</summary>
    [ObservableProperty]
    private bool _editingFront = true;

    private int _frontCount;

    /// <summary>Number of slices on the front.</summary>
    public int FrontCount
    {
        get => _frontCount;
        private set => SetProperty(ref _frontCount, value);
    }

    /// <summary>True while the back of the ring is being edited.</summary>
    [ObservableProperty]
    private bool _editingBack;

    private int _backCount;

    /// <summary>Number of slices on the back.</summary>
    public int BackCount
    {
        get => _backCount;
        private set => SetProperty(ref _backCount, value);
    }

    private string _faceHint = "";

    /// <summary>Hint shown on the ring's face.</summary>
    public string FaceHint
    {
        get => _faceHint;
        private set => SetProperty(ref _faceHint, value);
    }

    /// <summary>Items the preview donut shows.</summary>
    [ObservableProperty]
    private IReadOnlyList<DonutItem>? _donutItems;

    /// <summary>Big label on the donut's middle hole; empty to show none.</summary>
    [ObservableProperty]
    private string _centerTitle = "";

    /// <summary>Smaller line under <see cref="CenterTitle"/>; empty -> none.</summary>
    [ObservableProperty]
    private string _centerSubtitle = "";

    /// <summary>Ring radius (px).</summary>
    [ObservableProperty]
    private double _outerRadius;

    /// <summary>Hole fraction 0..1.</summary>
    [ObservableProperty]
    private double _holeRatio;

    /// <summary>Slice opacity.</summary>
    [ObservableProperty]
    private double _sliceOpacity;

    /// <summary>Whether slices show a text label.</summary>
    [ObservableProperty]
    private bool _showCaptions;

    /// <summary>Label size: 1.0 is the ring's standard.</summary>
    [ObservableProperty]
    private double _labelScale = 1.0;

    private LabelShow _defaultShow;

    /// <summary>Default label presentation.</summary>
    public LabelShow DefaultShow
    {
        get => _defaultShow;
        private set => SetProperty(ref _defaultShow, value);
    }

    /// <summary>Begin adjusting the look.</summary>
    public IRelayCommand AdjustLookCommand { get; }

    /// <summary>Finish adjusting the look.</summary>
    public IRelayCommand DoneAdjustingLookCommand { get; }

    public string OuterRadiusText => $"{OuterRadius:0}";

    public string HoleRatioText => $"{HoleRatio:0.00}";

    public string SliceOpacityText => $"{SliceOpacity:0.00}";

    /// <summary>Size and spread of the ring being edited.</summary>
    [ObservableProperty]
    private double _groupRingSize = 1.0;

    [ObservableProperty]
    private double _groupRingSpread = 1.0;

    public string GroupRingSizeText => $"{(int)Math.Round(GroupRingSize * 100)}%";

    /// <summary>As a percent.</summary>
    public string GroupRingSpreadText => $"{(int)Math.Round(GroupRingSpread * 100)}%";

    private bool _showsGroupPicker;

    /// <summary>Whether the group picker is shown.</summary>
    public bool ShowsGroupPicker
    {
        get => _showsGroupPicker;
        private set => SetProperty(ref _showsGroupPicker, value);
    }

    /// <summary>The rings that can be picked in the group picker.</summary>
    [ObservableProperty]
    private IReadOnlyList<RingGroupChoice> _ringGroups = Array.Empty<RingGroupChoice>();

    [ObservableProperty]
    private RingGroupChoice? _shownGroup;

    /// <summary>The donut's own label text.</summary>
    public string ThisDonutText => DefaultSampleLabels();

    /// <summary>Label options for the slices.</summary>
    [ObservableProperty]
    private IReadOnlyList<Choice<LabelShow>> _sliceLabelChoices = Array.Empty<Choice<LabelShow>>();

    /// <summary>The picked label option for the slices.</summary>
    [ObservableProperty]
    private Choice<LabelShow>? _sliceLabels;

    /// <summary>Display text for <see cref="LabelScale"/>.</summary>
    public string LabelScaleText => $"{LabelScale:0.00}×";

    [ObservableProperty]
    private string _message = "";

    [ObservableProperty]
    private string _profileName = "";

    [ObservableProperty]
    private bool _isMixed;

    [ObservableProperty]
    private bool _canChangeMixed;

    /// <summary>The selected profile's extension bubbles: its tags, its slices' ties
    /// when it is mixed, or the accent tie when there are none.</summary>
    public IReadOnlyList<TermLook> ExtensionTags =>
        SelectedProfile?.TagLooks.Count > 0
            ? SelectedProfile.TagLooks
            : SelectedProfile?.IsMixed == true
                ? MixedBubbleTies
                : new[] { App.AccentTie };
}
