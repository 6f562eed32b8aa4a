using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelritor.App.ViewModels;

/// <summary>An OCR source tongue. Only the OS's own reader works without the language pack downloaded, so only the system language carries its label; Vision's half-installed dictionary reads every script, which says nothing about Tesseract's packs, so those stay unlabelled until the choice settles.</summary>
public sealed partial class OcrLanguageChoice(string value, string label, bool visionReads, string download) : ObservableObject, IChoice
{
    [ObservableProperty]
    private string? _detail;

    public string Value { get; } = value;

    public string Label { get; } = label;

    /// <summary>Known statically (a catalog language in Vision's own list), so it holds before the async Tesseract check that sets [Detail] has returned.</summary>
    public bool VisionReads { get; } = visionReads;

    /// <summary>Marks every language but Vision's own: its half-installed dictionary reads them regardless of Tesseract's packs.</summary>
    public void ShowDownload(bool tesseractReads)
    {
        Detail = tesseractReads || !visionReads ? download : null;
    }

    public override string ToString() => Label;
}
