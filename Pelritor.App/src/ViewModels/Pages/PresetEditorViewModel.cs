/*
 * The editor for one preset. It works on a copy of the stored preset: the name, the target format,
 * the options of the target's kind (a picture's quality, size and grey; a clip's quality, audio
 * bitrate and sound; a PDF's compression; the languages OCR reads), where the results go and its
 * slice's label (SliceLabelFields). The format tip tells what files the edited preset works with.
 * Validate names the first error; Result hands back the edited copy for the page to store.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.App.ViewModels;
using Pelritor.Engines.Ocr;

namespace Pelritor.App.ViewModels.Pages;

public sealed partial class PresetEditorViewModel : ObservableObject
{
    private readonly Preset _preset;
    private readonly ILocalizer _loc;
    private readonly PresetAvailability _availability;
    private readonly ConverterCatalog _catalog;

    /// <summary>The audio bitrates the bitrate choice steps through, in kbps; 0 is "auto".</summary>
    public static IReadOnlyList<int> BitrateSteps { get; } = [0, 64, 96, 128, 160, 192, 256, 320];

    public PresetEditorViewModel(Preset preset, ILocalizer loc, PresetAvailability availability, ConverterCatalog catalog)
    {
        _preset = preset.Clone();
        _loc = loc;
        _availability = availability;
        _catalog = catalog;
        Name = _preset.Name;
        TargetFormat = Formats.FirstOrDefault(f => f.Id == _preset.TargetFormat);
        Quality = _preset.Image.Quality;

        var image = _preset.Image;
        // A custom size (set in the picture edit) is offered only to be kept: its sides are edited there.
        ResizeModes = ImageEditTool.ResizeModes.Where(m => m != ResizeMode.Custom || image.CustomSize is not null)
            .Select(m => new Choice<ResizeMode>(m, loc[$"presets.resize.{m}"])).ToList();
        Resize = ResizeModes.FirstOrDefault(r => r.Value == (image.CustomSize is not null ? ResizeMode.Custom : image.Resize)) ?? ResizeModes[0];
        ResizePercent = image.ResizePercent;
        LongEdge = image.LongEdge;
        Width = image.Width;
        Grayscale = image.Grayscale;

        MediaQualities = Enum.GetValues<MediaQuality>().Distinct()
            .Select(v => new Choice<MediaQuality>(v, loc[$"presets.media_quality.{v}"])).ToList();
        MediaQuality = MediaQualities.First(q => q.Value == _preset.Media.Quality);
        AudioBitrates = BitrateSteps.Append(_preset.Media.AudioBitrateKbps).Distinct()
            .Select(k => new Choice<int>(k, k == 0 ? loc["presets.audio_bitrate.auto"] : $"{k} kbps")).ToList();
        AudioBitrate = AudioBitrates.First(b => b.Value == _preset.Media.AudioBitrateKbps);
        RemoveAudio = _preset.Media.RemoveAudio;

        PdfCompressions = Enum.GetValues<PdfCompression>()
            .Select(v => new Choice<PdfCompression>(v, loc[$"presets.pdf_compression.{v}"])).ToList();
        PdfCompression = PdfCompressions.First(c => c.Value == _preset.Pdf.Compression);

        Ocr = _preset.Pdf.Ocr;
        var vision = catalog.All.OfType<VisionConverter>().FirstOrDefault();
        OcrLanguageChoices = OcrLanguages.All
            .Select(l => new OcrLanguageChoice(l.Code, l.NativeName, vision?.Reads(l.Code) == true,
                OcrLanguages.IsInstalled(l.Code) ? loc["presets.ocr_installed"] : loc.Format("presets.ocr_download", Math.Max(1, l.Size / 1_000_000))))
            .OrderBy(c => c.Label, StringComparer.CurrentCultureIgnoreCase).ToList();
        foreach (var language in OcrLanguages.Parse(_preset.Pdf.OcrLanguage))
            OcrChosen.Add(OcrLanguageChoices.First(c => c.Value == language.Code));
        // Whether Tesseract runs here is asked of its engine off the UI thread; the download notes follow it.
        var tesseract = catalog.All.FirstOrDefault(c => c.Id == "tesseract");
        _ = Task.Run(() => tesseract is not null && catalog.StatusOf(tesseract).IsAvailable).ContinueWith(t =>
            Dispatcher.UIThread.Post(() => { foreach (var choice in OcrLanguageChoices) choice.ShowDownload(t.Result); }),
            TaskContinuationOptions.OnlyOnRanToCompletion);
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

    /// <summary>The kind of file the target is decides which options show.</summary>
    public bool ShowImage => TargetFormat?.Category == FormatCategory.Image;
    public bool ShowVideo => TargetFormat?.Category == FormatCategory.Video;
    public bool ShowAudio => TargetFormat?.Category is FormatCategory.Video or FormatCategory.Audio;
    public bool ShowPdf => TargetFormat?.Category == FormatCategory.Pdf;
    /// <summary>The targets OCR can write its text to.</summary>
    public bool ShowOcr => TargetFormat is { } format && PdfOptions.OcrTargets.Contains(format.Id);

    public IReadOnlyList<Choice<ResizeMode>> ResizeModes { get; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPercent), nameof(ShowLongEdge), nameof(ShowWidth))]
    public partial Choice<ResizeMode> Resize { get; set; }
    public bool ShowPercent => Resize.Value == ResizeMode.Percent;
    public bool ShowLongEdge => Resize.Value == ResizeMode.LongEdge;
    public bool ShowWidth => Resize.Value == ResizeMode.Width;
    [ObservableProperty] public partial int ResizePercent { get; set; }
    [ObservableProperty] public partial int LongEdge { get; set; }
    [ObservableProperty] public partial int Width { get; set; }
    [ObservableProperty] public partial bool Grayscale { get; set; }

    public IReadOnlyList<Choice<MediaQuality>> MediaQualities { get; }
    [ObservableProperty] public partial Choice<MediaQuality> MediaQuality { get; set; }
    public IReadOnlyList<Choice<int>> AudioBitrates { get; }
    [ObservableProperty] public partial Choice<int> AudioBitrate { get; set; }
    [ObservableProperty] public partial bool RemoveAudio { get; set; }

    public IReadOnlyList<Choice<PdfCompression>> PdfCompressions { get; }
    [ObservableProperty] public partial Choice<PdfCompression> PdfCompression { get; set; }

    /// <summary>Read the text out of pictures and scanned pages.</summary>
    [ObservableProperty] public partial bool Ocr { get; set; }
    /// <summary>Every language OCR can read, with what its data costs to download.</summary>
    public IReadOnlyList<OcrLanguageChoice> OcrLanguageChoices { get; }
    /// <summary>The languages OCR reads, in the order they are tried.</summary>
    public ObservableCollection<OcrLanguageChoice> OcrChosen { get; } = [];
    /// <summary>Picking a language in the add box adds it to the chosen ones.</summary>
    [ObservableProperty] public partial OcrLanguageChoice? OcrToAdd { get; set; }

    partial void OnOcrToAddChanged(OcrLanguageChoice? value)
    {
        if (value is null)
            return;
        if (!OcrChosen.Contains(value))
            OcrChosen.Add(value);
        Dispatcher.UIThread.Post(() => OcrToAdd = null);
    }

    [RelayCommand]
    private void RemoveOcrLanguage(OcrLanguageChoice? language)
    {
        if (language is not null)
            OcrChosen.Remove(language);
    }

    partial void OnTargetFormatChanged(FileFormat? value)
    {
        foreach (var name in new[] { nameof(ShowImage), nameof(ShowVideo), nameof(ShowAudio), nameof(ShowPdf), nameof(ShowOcr) })
            OnPropertyChanged(name);
    }

    partial void OnResizeChanged(Choice<ResizeMode>? oldValue, Choice<ResizeMode> newValue) =>
        Choices.Restore(oldValue, newValue, v => Resize = v);
    partial void OnMediaQualityChanged(Choice<MediaQuality>? oldValue, Choice<MediaQuality> newValue) =>
        Choices.Restore(oldValue, newValue, v => MediaQuality = v);
    partial void OnAudioBitrateChanged(Choice<int>? oldValue, Choice<int> newValue) =>
        Choices.Restore(oldValue, newValue, v => AudioBitrate = v);
    partial void OnPdfCompressionChanged(Choice<PdfCompression>? oldValue, Choice<PdfCompression> newValue) =>
        Choices.Restore(oldValue, newValue, v => PdfCompression = v);

    /// <summary>The format tip of the preset as edited so far; the view builds it when the tip opens.</summary>
    public PresetFormatTip FormatTip() => new(Result(), _availability, _catalog.Planner, _loc);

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
        if (Resize.Value != ResizeMode.Custom)
        {
            result.Image.Resize = Resize.Value;
            result.Image.CustomSize = null;
        }
        result.Image.ResizePercent = Math.Clamp(ResizePercent, 1, 1000);
        result.Image.LongEdge = LongEdge;
        result.Image.Width = Width;
        result.Image.Grayscale = Grayscale;
        result.Media.Quality = MediaQuality.Value;
        result.Media.AudioBitrateKbps = AudioBitrate.Value;
        result.Media.RemoveAudio = RemoveAudio;
        result.Pdf.Compression = PdfCompression.Value;
        result.Pdf.Ocr = Ocr;
        result.Pdf.OcrLanguage = OcrLanguages.Join(OcrChosen.Select(c => c.Value));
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
