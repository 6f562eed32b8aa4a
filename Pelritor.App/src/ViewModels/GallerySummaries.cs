/*
 * Lazily yields short localized phrases for a preset's options that differ from their defaults.
 * The phrases come in a fixed order: picture settings, merging, PDF settings, page range, audio
 * and video, translation, the compression prompt, then output location and file name. Picture
 * settings apply when the target format's category is Picture, when the target is "*", or when the
 * preset is a tool. A separate converter maps true to semibold and false to normal weight.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;

namespace Pelritor.App.ViewModels;

/// <summary>
/// 목록의 한 줄에 적는 요약 — 프리셋에서 기본값과 다르게 켜져 있는 옵션을 설정 상자의 이름 그대로 적는다.
/// </summary>
internal static class GallerySummaries
{
    private const int MaxOptions = 8;

    private static readonly IReadOnlyDictionary<string, string> ToolNames = new Dictionary<string, string>
    {
        ["crop"] = "preset.crop",
        ["clip"] = "preset.clip",
        ["image-edit"] = "preset.image_edit",
        ["hide"] = "preset.hide",
        ["annotate"] = "preset.annotate",
        ["background"] = "preset.background",
        ["upscale"] = "preset.upscale",
    };

    private static readonly HashSet<string> LossyPictures = ["jpg", "webp", "avif", "heic", "jxl"];

    private static IEnumerable<string> Options(Preset preset, ILocalizer loc)
    {
        var format = FormatRegistry.FindById(preset.TargetFormat);
        // An unregistered target id gives a null format, so only "*" or IsTool can then enable the
        // picture options.
        var picture = format?.Category == FormatCategory.Image || preset.TargetFormat == "*" || preset.IsTool;
        var image = preset.Image;
        if (picture)
        {
            // Quality is listed only for lossy targets, and only when it differs from the quality
            // of a newly constructed ImageOptions.
            if (LossyPictures.Contains(preset.TargetFormat) && image.Quality != new ImageOptions().Quality)
                yield return $"{loc["presets.quality"]} {image.Quality}";
            // At most one resize phrase is yielded. A custom size wins, then a clamped minimum
            // short edge, then the Percent, LongEdge or Width modes; any other mode adds nothing.
            if (image.CustomSize is { } size)
                yield return $"{loc["presets.resize.Custom"]} {loc.Format("gallery.option.size", size.ClampedWidth, size.ClampedHeight)}";
            else if (image.ClampedMinShortEdge is { } shortEdge)
                yield return $"{loc["presets.resize.MinShortEdge"]} {loc.Format("gallery.option.pixels", shortEdge)}";
            else if (image.Resize == ResizeMode.Percent)
                yield return $"{loc["presets.resize.Percent"]} {image.ResizePercent}%";
            else if (image.Resize == ResizeMode.LongEdge)
                yield return $"{loc["presets.resize.LongEdge"]} {loc.Format("gallery.option.pixels", image.LongEdge)}";
            else if (image.Resize == ResizeMode.Width)
                yield return $"{loc["presets.resize.Width"]} {loc.Format("gallery.option.pixels", image.Width)}";
            // Rotation and flip keys are built from the enum value's name, so every non-None value
            // needs a matching localization key.
            if (image.Rotation != ImageRotation.None)
                yield return loc[$"presets.rotation.{image.Rotation}"];
            if (image.Flip != ImageFlip.None)
                yield return loc[$"presets.flip.{image.Flip}"];
            if (image.Grayscale)
                yield return loc["presets.grayscale"];
            if (image.RemoveBackground)
                yield return loc["presets.remove_background"];
            // The size is formatted with up to two decimals in the current culture: 2.5 gives
            // "2.5" and 3 gives "3".
            if (image.MaxSizeMb > 0)
                yield return loc.Format("gallery.option.max_size",
                    image.MaxSizeMb.ToString("0.##", CultureInfo.CurrentCulture));
            if (!image.KeepMetadata)
                yield return loc["gallery.option.no_metadata"];
        }
        var pdf = preset.Pdf;
        // One merge phrase covers all four join flags, whatever the target format is.
        if (pdf.MergeIntoSingle || image.JoinIntoOne || preset.Media.JoinIntoOne || preset.Archive.CombineIntoOne)
            yield return loc["gallery.option.merge"];
        // The PDF options are listed only when the target is exactly "pdf", but a page range is
        // listed for any target.
        if (preset.TargetFormat == "pdf")
        {
            if (pdf.Compression != PdfCompression.None)
                yield return loc[$"presets.pdf_compression.{pdf.Compression}"];
            if (pdf.MakesSheets)
                yield return $"{loc["presets.pages_per_sheet"]} {pdf.PagesPerSheet}";
            if (pdf.SplitPages)
                yield return loc["presets.split"];
            if (pdf.Ocr)
                yield return loc["presets.ocr"];
            if (pdf.Watermark.Length > 0)
                yield return loc["presets.watermark"] + ": “" + pdf.Watermark + "”";
        }
        if (pdf.PageRange.Length > 0)
            yield return loc.Format("gallery.option.pages", pdf.PageRange);
        // A null format is neither Audio nor Video, so unknown targets list no media options.
        if (format?.Category is FormatCategory.Audio or FormatCategory.Video)
        {
            var media = preset.Media;
            if (media.Quality != MediaQuality.Standard)
                yield return loc["presets.media_quality"] + ": " + loc[$"presets.media_quality.{media.Quality}"];
            if (media.MaxHeight > 0)
                yield return loc.Format("gallery.option.max_height", media.MaxHeight);
            if (media.RemoveAudio)
                yield return loc["presets.remove_audio"];
        }
        // The target language is shown by its culture's native name, or by the raw code when no
        // culture is found.
        if (preset.Translate.Enabled)
            yield return loc.Format("gallery.option.translate", LanguageName(preset.Translate.TargetLanguage));
        if (preset.AskCompression)
            yield return loc["gallery.option.ask_compression"];
        if (preset.Output.Location == OutputLocation.Subfolder)
            yield return loc.Format("gallery.option.subfolder", preset.Output.SubfolderName);
        var pattern = preset.Output.FileNamePattern;
        // An empty pattern or the plain "{name}" pattern counts as the default and adds nothing.
        if (pattern is { Length: > 0 } && pattern != "{name}")
            yield return loc.Format("gallery.option.file_name", pattern);
    }

    /// <summary>A preset of a shared bundle as the gallery lists it: its name, what it does (the
    /// presets a group runs, the tool, or the target format) and its options that differ from the
    /// defaults, at most <see cref="MaxOptions"/>.</summary>
    public static PresetGallerySummary Describe(Preset preset, IReadOnlyList<Preset> bundle, ILocalizer loc)
    {
        var what = preset.IsGroup
            ? string.Join(" → ", preset.SubPresetIds.Select(id => bundle.FirstOrDefault(p => p.Id == id)).OfType<Preset>().Select(loc.DisplayName))
            : ToolNames.TryGetValue(preset.TargetFormat, out var tool) ? loc[tool]
            : "→ " + FormatLabels.NameOf(loc, preset.TargetFormat);
        var options = Options(preset, loc).ToList();
        var shown = string.Join(" · ", options.Take(MaxOptions)) + (options.Count > MaxOptions ? " …" : "");
        return new PresetGallerySummary(loc.DisplayName(preset), what, shown);
    }

    private static string LanguageName(string code)
    {
        try
        {
            return CultureInfo.GetCultureInfo(code).NativeName;
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }
}

/// <summary>
/// 갤러리 화면에서 쓰는 변환기 모음 — 참이면 굵게 적는다.
/// </summary>
public static class GalleryConverters
{
    /// <summary>
    /// Turns true into SemiBold and false into Normal.
    /// </summary>
    public static readonly IValueConverter Emphasis = new FuncValueConverter<bool, FontWeight>(
        high => high ? FontWeight.SemiBold : FontWeight.Normal);

}
