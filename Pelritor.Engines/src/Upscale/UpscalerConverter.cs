using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;
using Pelritor.Core.Presets;

using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Magick;

namespace Pelritor.Engines.Upscale;

public sealed class UpscalerConverter : IConverter
{
    private readonly UpscalerEngine _engine = new();
    private static readonly string[] TargetFormats = { "png", "jpg", "webp", "avif", "ico", "bmp", "tiff" };

    /// <summary>
    /// AI image upscaler — enlarges each raster input and writes it in a chosen output format.
    /// </summary>
    public string Id => "upscaler";

    public string DisplayName => "Upscayl (AI image upscaler)";

    /// <summary>
    /// Upscayl's model inference uses the GPU via Vulkan and owns most of the machine while running; a few
    /// runs at once only split the same throughput and ask for more VRAM at a time.
    /// </summary>
    public int MaxParallelism => 1;

    /// <summary>
    /// Every image source the image encoder reads, to each of the target formats above, at priority 900.
    /// </summary>
    public IReadOnlyList<ConversionEdge> Edges { get; } = ImageEncoder.Sources
        .Where(source =>
        {
            var format = FormatRegistry.FindById(source);
            return format is not null && format.Category == FormatCategory.Image;
        })
        .SelectMany(source => TargetFormats, (source, target) =>
            new ConversionEdge(source, target, 900) { Upscale = true })
        .ToList();

    public EngineStatus GetStatus()
    {
        var executable = LocateExecutable();
        return executable is null
            ? EngineStatus.Unavailable("engine.reason.not_installed")
            : EngineStatus.Available(executable, EngineEnvironment.UsesFileesCopy(Program)
                ? EngineVersions.Component(Program) : null);
    }

    public async Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double> progress, CancellationToken cancellationToken)
    {
        UpscaleOptions options = step.Preset.Upscale;
        var model = string.IsNullOrWhiteSpace(options.Model) ? UpscaleModels.Default : options.Model;
        var scale = options.Scale > 0 ? options.Scale : 4;
        return await _engine.UpscaleAsync(step.InputPath, step.Output, step.From, step.To, model, scale, step.WorkDirectory, step.Preset, progress, cancellationToken);
    }

    /// <summary>The program's file name — presence decides Available.</summary>
    private const string Program = "upscayl-bin";

    /// <summary>The app's own upscayl-bin, else the bundled one, else one found on the system; null when there is none.</summary>
    public static string LocateExecutable() =>
        EngineEnvironment.OwnProgram(Program, Program + ".exe")
        ?? EngineEnvironment.BundledProgram(Program, Program + ".exe")
        ?? EngineEnvironment.SystemProgram(Program, Program + ".exe");
}
