using System.Collections.Generic;
using System.Linq;
using Pelritor.Core.Formats;

namespace Pelritor.Core.Presets;

/// <summary>
/// System preset that enhances an image: the user picks the target format, the model and the
/// scale and then converts photos (image → image).
/// </summary>
public static class UpscaleTool
{
    /// <summary>
    /// The picker's choices: the image formats worth exporting an enhanced photo to.
    /// </summary>
    public static readonly IReadOnlyList<string> Targets = ["png", "jpg", "webp", "avif", "ico", "bmp", "tiff"];

    /// <summary>
    /// The target used when "match the source" is picked for a source that is not one of the
    /// image formats above (a GIF, a WBMP, ...): keep it a photo.
    /// </summary>
    public const string FallbackTarget = "png";

    /// <summary>
    /// Whether a conversion preset with this source can be enhanced at all — upscaling a PDF
    /// or a video makes no sense.
    /// </summary>
    public static bool CanUpscale(string sourceFormat)
    {
        FileFormat? f = FormatRegistry.FindById(sourceFormat) ?? FormatRegistry.FindByExtension(sourceFormat);
        return f is not null && f.Category == FormatCategory.Image;
    }

    /// <summary>
    /// The export format: the one the user picked, or, under "match the source" (<c>*</c>),
    /// the source's own when it is one of <see cref="Targets"/> — WebP in, WebP out — and a
    /// regular image otherwise.
    /// </summary>
    public static string TargetFor(string sourceFormat, string chosen)
    {
        if (chosen != "*")
        {
            return chosen;
        }

        FileFormat? f = FormatRegistry.FindById(sourceFormat) ?? FormatRegistry.FindByExtension(sourceFormat);
        return f is not null && Targets.Contains(f.Id) ? f.Id : FallbackTarget;
    }

    /// <summary>
    /// Turns a tool preset into the conversion preset that actually runs: cloned, Convert the
    /// kind, the Tool marker dropped, and the upscale block filled with the target and the
    /// settings.
    /// </summary>
    public static Preset ConversionOf(Preset tool, string targetFormat, string model, int scale)
    {
        Preset conversion = tool.Clone();
        conversion.Kind = PresetKind.Convert;
        conversion.Tool = null;
        conversion.TargetFormat = targetFormat;
        conversion.Upscale = new UpscaleOptions { Enabled = true, Model = model, Scale = scale };
        return conversion;
    }
}
