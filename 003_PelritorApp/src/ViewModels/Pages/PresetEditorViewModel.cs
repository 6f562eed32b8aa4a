/*
 * The editor for one preset. It works on a copy of the stored preset: the name, the target format,
 * the quality of its kind, where the results go and its slice's label (SliceLabelFields). Validate names the first error; Result hands
 * back the edited copy for the page to store.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.App.ViewModels;

namespace Pelritor.App.ViewModels.Pages;

public sealed partial class PresetEditorViewModel : ObservableObject
{
    private readonly Preset _preset;
    private readonly ILocalizer _loc;

    /// <summary>The audio bitrates the bitrate choice steps through, in kbps; 0 is "auto".</summary>
    public static IReadOnlyList<int> BitrateSteps { get; } = [0, 64, 96, 128, 160, 192, 256, 320];

    public PresetEditorViewModel(Preset preset, ILocalizer loc)
    {
        _preset = preset.Clone();
        _loc = loc;
        Name = _preset.Name;
        TargetFormat = Formats.FirstOrDefault(f => f.Id == _preset.TargetFormat);
        Quality = _preset.Image.Quality;
        OutputFolder = _preset.Output.Location == OutputLocation.CustomFolder ? _preset.Output.CustomFolder ?? "" : "";
        Labels = new SliceLabelFields(_preset, loc);
    }

    /// <summary>How the preset's slice is labelled on the donut: icon, short name, show, direction.</summary>
    public SliceLabelFields Labels { get; }

    /// <summary>The formats a preset can make.</summary>
    public IReadOnlyList<FileFormat> Formats { get; } = FormatRegistry.Known.Where(f => f.Writable && f.UserVisible).ToList();

    [ObservableProperty] public partial string Name { get; set; }
    [ObservableProperty] public partial FileFormat? TargetFormat { get; set; }
    [ObservableProperty] public partial int Quality { get; set; }
    /// <summary>Empty keeps the results beside their sources.</summary>
    [ObservableProperty] public partial string OutputFolder { get; set; }
    [ObservableProperty] public partial string? NameError { get; private set; }

    partial void OnNameChanged(string value) => Labels?.NameChanged(value);

    /// <summary>The first error in the edits, or null when they can be saved.</summary>
    public string? Validate()
    {
        NameError = string.IsNullOrWhiteSpace(Name) ? _loc["presets.name_required"] : null;
        return NameError;
    }

    /// <summary>The edited preset, keeping the stored one's id and every option not shown here.</summary>
    public Preset Result()
    {
        var result = _preset.Clone();
        result.Name = Name.Trim();
        if (TargetFormat is not null)
            result.TargetFormat = TargetFormat.Id;
        result.Image.Quality = Math.Clamp(Quality, 1, 100);
        Labels.Apply(result);
        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            if (result.Output.Location == OutputLocation.CustomFolder)
                result.Output.Location = OutputLocation.SameFolder;
        }
        else
        {
            result.Output.Location = OutputLocation.CustomFolder;
            result.Output.CustomFolder = OutputFolder.Trim();
        }
        return result;
    }
}
