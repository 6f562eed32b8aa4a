/*
 * Turns the controls of a picture-conversion dialog into one ImageOptions and starts the
 * conversion from it. The constructor fills the choice lists and loads every control from the tool
 * preset's saved options. Each observable property raises change events for the derived properties
 * that read it, so the visibility flags, the validation message and the size preview refresh as
 * the user edits. Options() gathers the controls into ImageOptions; SizeOfFirst() runs those
 * options over the first picture's size for the preview; Convert() remembers the options, then
 * starts one job per resolved output format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using Pelritor.Engines.Magick;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.ViewModels;

/// <summary>The "convert pictures" dialog: its controls build one <see cref="ImageOptions"/> that is run as a
/// preset once per output format, and is remembered against the target format it was chosen for.</summary>
public sealed partial class ImageEditViewModel : ObservableObject
{
    /// <summary>Most files named in the heading's tooltip.</summary>
    private const int NamesInTip = 12;

    /// <summary>
    /// The tool preset the dialog was opened for; its saved Image options seed the controls, and
    /// Remember writes the new options back into it.
    /// </summary>
    private readonly Preset _tool;
    private readonly ILocalizer _loc;
    private readonly UserDataStore _store;
    /// <summary>
    /// Resolves a picture path and the chosen target id to that picture's output format; a result
    /// of "*" means the picture keeps its source format.
    /// </summary>
    private readonly Func<string, string, string> _targetFor;
    private readonly Action<IReadOnlyList<string>, Preset> _start;
    private readonly ILogger? _log;
    /// <summary>
    /// Pixel size of the first picture, or null when no size reader was given, there are no
    /// pictures, or either side was not positive.
    /// </summary>
    private readonly (int Width, int Height)? _firstSize;
    /// <summary>
    /// Detected format id per picture, in the same order as Pictures, with an empty string where
    /// detection found nothing.
    /// </summary>
    private readonly IReadOnlyList<string> _sourceFormats;
    private readonly bool _keepsLossyFormat;

    /// <summary>The pictures to convert.</summary>
    public IReadOnlyList<string> Pictures { get; }

    public ImageEditViewModel(IReadOnlyList<string> pictures, Preset tool, ILocalizer loc,
                              UserDataStore store, Func<string, string, string> targetFor,
                              Action<IReadOnlyList<string>, Preset> start,
                              Func<string, (int, int)?>? sizeOf = null, ILogger? log = null,
                              IReadOnlyList<string>? targets = null)
    {
        Pictures = pictures;
        _tool = tool;
        _loc = loc;
        _store = store;
        _targetFor = targetFor;
        _start = start;
        _log = log;
        // Only the first picture is measured, because the preview shows just that one.
        var size = pictures.Count > 0 ? sizeOf?.Invoke(pictures[0]) : null;
        // The pattern needs both sides above zero, so a 0 × 0 or failed read leaves the preview
        // empty.
        _firstSize = size is { Item1: > 0, Item2: > 0 } ? size : null;
        // The source formats, and whether a lossy one keeps its own format when "same as source" applies to it.
        _sourceFormats = pictures.Select(path => FormatRegistry.Detect(path)?.Id ?? "").ToList();
        // The indexed Where pairs each path with its detected format by position; this feeds
        // ShowQuality while "same as source" is selected.
        _keepsLossyFormat = pictures.Where((path, i) =>
            ImageEditTool.LossyTargets.Contains(_sourceFormats[i]) && targetFor(path, "*") == "*").Any();

        // "same as source" comes first; the targets are the caller's when given, the converter's set otherwise.
        Targets =
        [
            new Choice<string>("*", loc["presets.same_as_source"], null),
            .. (targets ?? ImageEditTool.Targets)
                .Select(id => new Choice<string>(id, FormatRegistry.Get(id).DisplayName, null))
        ];

        // Each list pairs an enum value with a label looked up under a key built from the value's
        // name.
        ResizeModes = ImageEditTool.ResizeModes.Select(v => new Choice<ResizeMode>(
            v,
            loc[$"presets.resize.{v}"], null)).ToList();
        Rotations = System.Enum.GetValues<ImageRotation>().Select(v => new Choice<ImageRotation>(
            v,
            loc[$"presets.rotation.{v}"], null)).ToList();
        Flips = System.Enum.GetValues<ImageFlip>().Select(v => new Choice<ImageFlip>(
            v,
            loc[$"presets.flip.{v}"], null)).ToList();
        Units = System.Enum.GetValues<SizeUnit>().Select(v => new Choice<SizeUnit>(
            v,
            loc[$"image_edit.unit.{v}"], null)).ToList();

        var image = tool.Image;
        // A saved target that is not in the list falls back to the first entry, "same as source".
        _target = Targets.FirstOrDefault(t => t.Value == tool.TargetFormat) ?? Targets[0];
        // Options() saves a custom size with Resize set to None, so the Custom mode is recovered
        // from whether a custom size is present.
        _resize = image.CustomSize is null
            ? ResizeModes.FirstOrDefault(r => r.Value == image.Resize) ?? ResizeModes[0]
            : ResizeModes.First(r => r.Value == ResizeMode.Custom);
        // With no saved custom size, the custom fields start from a default size with the aspect
        // locked.
        CustomImageSize custom = image.CustomSize ?? new CustomImageSize { LockAspect = true };
        _unit = Units.FirstOrDefault(u => u.Value == custom.Unit) ?? Units[0];
        // The same 1–9600 clamp is applied in OnUnitChanged and in Options(), so all three convert
        // with the same density.
        _dpi = Math.Clamp(custom.Dpi, 1, 9600);
        // Dimension reads _unit and _dpi, so these two lines must stay after the unit and DPI are
        // assigned.
        _customWidth = Dimension(custom.Width, custom.ClampedWidth);
        _customHeight = Dimension(custom.Height, custom.ClampedHeight);
        _lockAspect = custom.LockAspect;
        _shrinkOnly = custom.ShrinkOnly;
        _rotation = Rotations.FirstOrDefault(r => r.Value == image.Rotation) ?? Rotations[0];
        _flip = Flips.FirstOrDefault(f => f.Value == image.Flip) ?? Flips[0];
        _resizePercent = image.ResizePercent;
        _longEdge = image.LongEdge;
        _width = image.Width;
        _grayscale = image.Grayscale;
        _quality = image.Quality;

        // A locked side at the largest size (16384 px) has no value to show.
        decimal? Dimension(int side, int clamped) => custom.LockAspect && side >= 16384
            ? null : (decimal)CustomImageSize.FromPixels(clamped, _unit.Value, _dpi);
    }

    public IReadOnlyList<Choice<string>> Targets { get; }
    public IReadOnlyList<Choice<ResizeMode>> ResizeModes { get; }
    public IReadOnlyList<Choice<ImageRotation>> Rotations { get; }
    public IReadOnlyList<Choice<ImageFlip>> Flips { get; }
    public IReadOnlyList<Choice<SizeUnit>> Units { get; }

    /// <summary>
    /// The target changes both whether quality applies and the preview, because the format limit
    /// and the icon rule depend on it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowQuality), nameof(SizeAfter))] private Choice<string> _target;
    /// <summary>
    /// The resize mode decides which inputs are shown and whether the custom-size check applies at
    /// all.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowPercent), nameof(ShowLongEdge), nameof(ShowWidth),
        nameof(ShowCustom), nameof(ShowDpi), nameof(SizeAfter), nameof(CustomSizeError), nameof(CanConvert))] private Choice<ResizeMode> _resize;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SizeAfter))] private Choice<ImageRotation> _rotation;
    [ObservableProperty] private Choice<ImageFlip> _flip;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SizeAfter))] private int _resizePercent;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SizeAfter))] private int _longEdge;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SizeAfter))] private int _width;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SizeAfter), nameof(CustomSizeError), nameof(CanConvert))] private decimal? _customWidth;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SizeAfter), nameof(CustomSizeError), nameof(CanConvert))] private decimal? _customHeight;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SizeAfter), nameof(CustomSizeError), nameof(CanConvert))] private bool _lockAspect;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SizeAfter))] private bool _shrinkOnly;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowDpi), nameof(SizeFormat), nameof(SizeAfter))] private Choice<SizeUnit> _unit;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SizeAfter))] private int _dpi;
    [ObservableProperty] private bool _grayscale;
    [ObservableProperty] private int _quality;

    /// <summary>
    /// Each choice handler first hands the change to Choices.Restore, passing a setter so that
    /// Restore can assign the property again.
    /// </summary>
    partial void OnTargetChanged(Choice<string> oldValue, Choice<string> newValue) =>
        Choices.Restore(oldValue, newValue, v => Target = v);

    partial void OnResizeChanged(Choice<ResizeMode> oldValue, Choice<ResizeMode> newValue) =>
        Choices.Restore(oldValue, newValue, v => Resize = v);

    partial void OnRotationChanged(Choice<ImageRotation> oldValue, Choice<ImageRotation> newValue) =>
        Choices.Restore(oldValue, newValue, v => Rotation = v);

    partial void OnFlipChanged(Choice<ImageFlip> oldValue, Choice<ImageFlip> newValue) =>
        Choices.Restore(oldValue, newValue, v => Flip = v);

    /// <summary>Keeps the typed custom size when the unit changes, converting it through pixels.</summary>
    partial void OnUnitChanged(Choice<SizeUnit> oldValue, Choice<SizeUnit> newValue)
    {
        // Nothing is converted when Restore reports that it handled the change, when there was no
        // earlier unit, or when the unit is unchanged.
        if (Choices.Restore(oldValue, newValue, v => Unit = v) || oldValue is null || oldValue.Value == newValue.Value)
        {
            return;
        }

        // Both sides are converted at the same clamped DPI, so a value typed at one density keeps
        // the same pixel count in the new unit.
        int dpi = Math.Clamp(Dpi, 1, 9600);
        CustomWidth = InNewUnit(CustomWidth);
        CustomHeight = InNewUnit(CustomHeight);

        // A blank side stays blank instead of becoming zero, which keeps a locked aspect free to
        // follow the other side.
        decimal? InNewUnit(decimal? side) => side is { } value
            ? (decimal)CustomImageSize.FromPixels(CustomImageSize.ToPixels((double)value, oldValue.Value, dpi), newValue.Value, dpi)
            : null;
    }

    public bool ShowPercent => Resize.Value == ResizeMode.Percent;
    public bool ShowLongEdge => Resize.Value == ResizeMode.LongEdge;
    public bool ShowWidth => Resize.Value == ResizeMode.Width;
    public bool ShowCustom => Resize.Value == ResizeMode.Custom;

    /// <summary>Why a custom size can't be converted yet; a width or height is needed unless the other is locked.</summary>
    public string? CustomSizeError => ShowCustom && (LockAspect ? CustomWidth == null && CustomHeight == null
                                          : CustomWidth == null || CustomHeight == null)
                                      ? _loc["presets.custom_size_missing"] : null;

    /// <summary>
    /// Gates both Convert and the preview; only a custom size with a required side left blank
    /// blocks it.
    /// </summary>
    public bool CanConvert => CustomSizeError == null;

    /// <summary>DPI matters outside pixels (it also writes the density into what the engine saves).</summary>
    public bool ShowDpi => ShowCustom && Unit.Value != SizeUnit.Pixels;

    /// <summary>How a dimension is shown in the unit: pixels whole, centimetres to tenths, the rest to hundredths.</summary>
    public string SizeFormat =>
        Unit.Value switch { SizeUnit.Pixels => "0", SizeUnit.Centimeters => "0.#", _ => "0.##" };

    /// <summary>Quality only applies to a lossy target — or, with "same as source", to one kept as-is.</summary>
    public bool ShowQuality => Target.Value == "*" ? _keepsLossyFormat : ImageEditTool.LossyTargets.Contains(Target.Value);

    /// <summary>The file's name, or how many are selected.</summary>
    public string Heading => Pictures.Count == 1
        ? Path.GetFileName(Pictures[0])
        : _loc.Format("image_edit.count", Pictures.Count);

    /// <summary>Every picture in the heading's tooltip when there is more than one — the full path for one.</summary>
    public string HeadingTip => Pictures.Count == 1
        ? Pictures[0]
        : string.Join('\n', Pictures.Take(NamesInTip).Select(Path.GetFileName))
          + (Pictures.Count > NamesInTip ? "\n…" : "");

    /// <summary>The first picture's size as it is, or empty when none is readable.</summary>
    public string SizeBefore => _firstSize is var (w, h) ? $"{w} × {h}" : "";

    /// <summary>The first picture's size after the chosen edits (rotation, then the resize rule).</summary>
    public string SizeAfter => SizeOfFirst() is var (w, h) ? $"{w} × {h}" : "";

    /// Current size of the first selected file, computed from the controls (given it was readable at all).
    internal (int Width, int Height)? SizeOfFirst()
    {
        // Without a readable first size, or while the custom size is incomplete, the preview is
        // empty.
        if (_firstSize is not var (w, h) || !CanConvert)
        {
            return null;
        }

        ImageOptions options = Options();
        // Rotation comes first, so a 4000 × 3000 picture turned 90° is resized as 3000 × 4000.
        if (options.Rotation is ImageRotation.Rotate90 or ImageRotation.Rotate270)
        {
            (w, h) = (h, w);
        }
        // An unlocked custom size replaces both sides exactly; a locked one is scaled below
        // through ResizeScale, like the other modes.
        if (options.CustomSize is { Width: > 0, Height: > 0, LockAspect: false } custom)
        {
            (w, h) = (custom.ClampedWidth, custom.ClampedHeight);
        }
        else
        {
            // Each side is rounded and kept at least 1 px; for example, a ratio of 0.5 turns 3000
            // × 4000 into 1500 × 2000.
            double ratio = ImageEncoder.ResizeScale(w, h, options);
            (w, h) = (Math.Max(1, (int)Math.Round(w * ratio)), Math.Max(1, (int)Math.Round(h * ratio)));
        }

        // The target is resolved for the first picture; "*" falls back to that picture's detected
        // source format.
        string target = _targetFor(Pictures[0], Target.Value);
        string format = target == "*" ? _sourceFormats[0] : target;
        // cap is at most 1 and scales the longer side down to the format's MaxSide; for example, a
        // 20000-px side against a limit of 10000 gives 0.5. Here the sides are truncated, not
        // rounded.
        double cap = Math.Min(1, ImageEncoder.MaxSide(format) / (double)Math.Max(w, h));
        if (cap < 1)
        {
            (w, h) = (Math.Max(1, (int)(w * cap)), Math.Max(1, (int)(h * cap)));
        }
        // An icon is squared on the longer side and held to 256 px, so 300 × 200 becomes 256 × 256
        // and 100 × 50 becomes 100 × 100.
        if (format == "ico")
        {
            w = h = Math.Min(256, Math.Max(w, h));
        }
        return (w, h);
    }

    /// <summary>Every control's value as the preset's <see cref="ImageOptions"/>; a custom size is in pixels, which is what it becomes anyway.</summary>
    internal ImageOptions Options()
    {
        // Starts from a clone of the saved options and then sets every control-driven field on it.
        ImageOptions image = _tool.Image.Clone();
        image.Resize = Resize.Value;
        // Both are cleared so that a value from the saved options survives only when the Custom
        // branch sets it again.
        image.CustomSize = null;
        image.MinShortEdge = null;
        if (Resize.Value == ResizeMode.Custom)
        {
            // Side converts a typed value to pixels clamped to 16–16384; a blank side becomes
            // 16384, the same size the constructor shows as blank for a locked side.
            int dpi = Math.Clamp(Dpi, 1, 9600);
            // A blank side is left at the largest size.
            int Side(decimal? value) => value is { } cm
                ? Math.Clamp(CustomImageSize.ToPixels((double)cm, Unit!.Value, dpi), 16, 16384) : 16384;
            decimal? width = CustomWidth, height = CustomHeight;
            // Unlocked blanks, or two locked blanks, get 1920 × 1080. A single locked blank stays
            // null and so becomes 16384, leaving the typed side to set the scale.
            if (!LockAspect || (width == null && height == null))
            {
                (width, height) = (width ?? 1920, height ?? 1080);
            }
            // Resize is None here because the custom size carries the resize; the constructor
            // relies on this to restore the Custom mode.
            image.Resize = ResizeMode.None;
            // ShrinkOnly is only kept together with a locked aspect.
            image.CustomSize = new CustomImageSize
            {
                Width = Side(width), Height = Side(height), LockAspect = LockAspect,
                ShrinkOnly = LockAspect && ShrinkOnly, Unit = Unit!.Value, Dpi = dpi
            };
            if (Unit.Value != SizeUnit.Pixels)
            {
                image.Dpi = dpi; // a centimetre figure is meaningless without the density it was typed at
            }
        }
        // The other modes' values are clamped and stored whatever mode is chosen, so they are
        // remembered for the next time.
        image.ResizePercent = Math.Clamp(ResizePercent, 1, 1000);
        image.LongEdge = Math.Clamp(LongEdge, 16, 20000);
        image.Width = Math.Clamp(Width, 16, 20000);
        image.Rotation = Rotation.Value;
        image.Flip = Flip.Value;
        image.Grayscale = Grayscale;
        image.Quality = Math.Clamp(Quality, 1, 100);
        return image;
    }

    /// <summary>Runs the conversion: one job per output format, each with the same edits.</summary>
    public void Convert()
    {
        if (!CanConvert)
        {
            return;
        }
        ImageOptions image = Options();
        // The options are remembered before any job starts, and a failed save does not stop the
        // jobs.
        Remember(image);
        // Pictures are grouped by their resolved output format, so "same as source" can give
        // several jobs; groups keep the order in which their formats first appear.
        foreach (var group in Pictures.GroupBy(path => _targetFor(path, Target.Value)))
        {
            _start([.. group], ImageEditTool.ConversionOf(_tool, group.Key, image));
        }
    }

    /// <summary>Remembers the edits in this tool and, when the library holds it as a picture-edit tool, in that
    /// entry too, then saves the library; a failed save is only logged.</summary>
    private void Remember(ImageOptions image)
    {
        // The options are remembered against the selected target id, which may be "*".
        ImageEditTool.Remember(_tool, Target.Value, image);
        // The library entry with the same Id gets the options too, but only when it is a
        // picture-edit tool; otherwise the method returns without saving.
        Preset? shelf = _store.FindPreset(_tool.Id);
        if (shelf is null || !shelf.IsImageEditTool)
        {
            return;
        }

        ImageEditTool.Remember(shelf, Target.Value, image);
        try
        {
            // Only I/O and access errors are caught and logged; any other exception from the save
            // reaches the caller before the jobs start.
            _store.SaveLibrary();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log?.LogWarning(ex, "Could not remember the picture edits");
        }
    }
}
