using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

using ImageMagick;

using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;

using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Magick;

namespace Pelritor.Engines.Upscale;

/// <summary>
/// AI-enlarges raster images through the upscayl-bin program, one invocation per image frame.
/// </summary>
public sealed partial class UpscalerEngine
{
    /// <summary>The most frames an input may have; more are refused.</summary>
    internal const int MaxFrames = 300;

    /// <summary>
    /// No progress line for this long after the last one means the upscaler stopped making progress.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromMinutes(5);

    /// <summary>Upscales the input into a single output path.</summary>
    public async Task<IReadOnlyList<string>> UpscaleAsync(
        string inputPath,
        string outputPath,
        string fromFormat,
        string toFormat,
        string modelId,
        int scale,
        string workDirectory,
        Preset preset,
        IProgress<double> progress = null,
        CancellationToken cancellationToken = default)
        => await UpscaleAsync(inputPath, new SingleFileOutput(outputPath), fromFormat, toFormat,
            modelId, scale, workDirectory, preset, progress, cancellationToken);

    public async Task<IReadOnlyList<string>> UpscaleAsync(
        string inputPath,
        IOutputAllocator output,
        string fromFormat,
        string toFormat,
        string modelId,
        int scale,
        string workDirectory,
        Preset preset,
        IProgress<double> progress = null,
        CancellationToken cancellationToken = default)
    {
        var executable = UpscalerConverter.LocateExecutable()
            ?? throw new ConversionRefusedException("error.upscale_needs_engine");
        var modelPath = await UpscaleModels.EnsureAsync(modelId, cancellationToken: cancellationToken);
        var model = UpscaleModels.Find(modelId)
            ?? throw new InvalidOperationException($"Unknown upscale model '{modelId}'.");
        Directory.CreateDirectory(workDirectory);

        var readFormat = ReadFormat(fromFormat, inputPath);
        using var source = ImageReader.Read(inputPath, readFormat, preset, cancellationToken);

        var keepAnimation = ImageEncoder.KeepsAnimation(readFormat, toFormat);
        var frames = ImageEncoder.SelectFrames(source, readFormat, toFormat);
        if (frames.Count == 0) throw new InvalidOperationException("No image frames found to upscale.");
        if (frames.Count > MaxFrames)
            throw new ConversionRefusedException("error.upscale_too_many_frames",
                string.Create(CultureInfo.InvariantCulture, $"{frames.Count:N0} > {MaxFrames:N0}"));

        var results = new List<IMagickImage<byte>>();
        try
        {
            var frameIndex = 0;

            // The current frame's percentage from upscayl-bin's output lines, spread over all frames.
            void ReportProgress(string line)
            {
                if (string.IsNullOrWhiteSpace(line)) return;
                var intraFrame = PercentageRegex().Match(line.Trim());
                if (intraFrame.Success && double.TryParse(intraFrame.Groups[1].Value,
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var percentage))
                {
                    var overall = (frameIndex + Math.Clamp(percentage / 100.0, 0, 1)) / frames.Count;
                    progress?.Report(Math.Clamp(overall, 0, 1));
                }
            }

            for (frameIndex = 0; frameIndex < frames.Count; frameIndex++)
            {
                var frame = frames[frameIndex];
                var tempInputPath = Path.Combine(workDirectory, $"upscale-in-{frameIndex}-{Guid.NewGuid():N}.png");
                var tempOutputPath = Path.Combine(workDirectory, $"upscale-out-{frameIndex}-{Guid.NewGuid():N}.png");
                try
                {
                    var (exif, icc) = PrepareFrame(frame, tempInputPath);
                    var clampedScale = Math.Clamp(scale, 2, 4);
                    var arguments = new List<string>
                    {
                        "-i", tempInputPath, "-o", tempOutputPath,
                        "-m", modelPath, "-n", model.Id, "-s", clampedScale.ToString(CultureInfo.InvariantCulture),
                        "-f", "png", "-v"
                    };
                    var result = await ProcessRunner.RunAsync(
                        executable, arguments,
                        Timeout.InfiniteTimeSpan, cancellationToken, workDirectory, null,
                        ReportProgress, StallTimeout);
                    AppLocalRuntime.ThrowIfMissing(executable, result.ExitCode);
                    if (IsVulkanRefusal(result.ExitCode, result.StandardError))
                        throw new ConversionRefusedException("error.upscale_needs_vulkan");
                    if (result.ExitCode != 0 || !File.Exists(tempOutputPath))
                        throw new InvalidOperationException($"Upscaling failed (exit code {result.ExitCode}):\n{result.StandardError}");

                    var upscaled = new MagickImage(tempOutputPath);
                    results.Add(upscaled);
                    if (keepAnimation)
                    {
                        upscaled.AnimationDelay = frame.AnimationDelay;
                        upscaled.GifDisposeMethod = frame.GifDisposeMethod;
                        upscaled.AnimationIterations = frame.AnimationIterations;
                    }
                    FinishImage(upscaled, preset, toFormat, exif, icc);
                }
                finally
                {
                    TryDelete(tempInputPath);
                    TryDelete(tempOutputPath);
                }
            }

            progress?.Report(1.0);
            return ImageEncoder.Write(results, toFormat, output, preset.Image, inputPath, treatAsAnimation: keepAnimation);
        }
        finally
        {
            foreach (var frame in results) frame.Dispose();
        }
    }

    /// <summary>The format to read the input as: an animated PNG as APNG, otherwise what <see cref="AvifSequence"/> makes of it.</summary>
    internal static string ReadFormat(string fromFormat, string inputPath) =>
        fromFormat == "png" && Apng.IsAnimated(inputPath) ? "apng" : AvifSequence.SourceFormat(fromFormat, inputPath);

    /// <summary>Orients the frame, writes it as the temporary PNG input and returns its EXIF and colour profiles.</summary>
    internal static (IExifProfile Exif, IColorProfile ColorProfile) PrepareFrame(IMagickImage<byte> frame, string tempInputPath)
    {
        // The EXIF orientation tag materialises into the pixels, and the EXIF profile's embedded
        // thumbnail is the unrotated camera preview, a lie about an image this pipeline just
        // rotated. The thumbnail goes; the rest of the EXIF profile is returned so it can be
        // re-attached to the output.
        frame.AutoOrient();
        var exif = frame.GetExifProfile();
        var icc = frame.GetColorProfile();
        if (exif?.ThumbnailLength > 0) exif.RemoveThumbnail();

        frame.Write(tempInputPath, MagickFormat.Png00);
        return (exif, icc);
    }

    /// <summary>
    /// Re-attaches the profiles the preset keeps to the upscaled image and applies the preset's image options.
    /// </summary>
    internal static void FinishImage(IMagickImage<byte> upscaled, Preset preset, string toFormat, IExifProfile exif, IColorProfile icc)
    {
        // A colour profile is only attached when it fits the upscaled image's colour space.
        if (preset.Image.KeepMetadata)
        {
            if (exif is not null) upscaled.SetProfile(exif);
            if (icc is not null && ColorSpaceMatches(icc, upscaled.ColorSpace)) upscaled.SetProfile(icc);
        }
        else if (preset.Image.KeepColorProfile && icc is not null && ColorSpaceMatches(icc, upscaled.ColorSpace))
        {
            upscaled.SetProfile(icc);
        }

        ImageEncoder.ApplyOptions(upscaled, preset.Image, toFormat);
    }

    /// <summary>Whether a colour profile fits an image's colour space, treating sRGB and RGB as one.</summary>
    internal static bool ColorSpaceMatches(IColorProfile profile, ColorSpace colorSpace)
    {
        var sRGB = colorSpace is ColorSpace.sRGB or ColorSpace.RGB;
        var profileSrgb = profile.ColorSpace is ColorSpace.sRGB or ColorSpace.RGB;
        return (sRGB && profileSrgb) || profile.ColorSpace == colorSpace;
    }

    /// <summary>
    /// Whether a failed run looks like it had no working Vulkan device: a crash-shaped exit code or
    /// a GPU or Vulkan error on standard error.
    /// </summary>
    internal static bool IsVulkanRefusal(int exitCode, string stderr)
    {
        if (exitCode == 0) return false;

        if (exitCode is -1 or 255) return true;

        return stderr.Contains("invalid gpu device", StringComparison.OrdinalIgnoreCase)
            || stderr.Contains("no gpu device", StringComparison.OrdinalIgnoreCase)
            || stderr.Contains("vulkan", StringComparison.OrdinalIgnoreCase)
            || stderr.Contains("vkCreateInstance", StringComparison.OrdinalIgnoreCase)
            || stderr.Contains("failed to create instance", StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDelete(string file)
    {
        try { if (File.Exists(file)) File.Delete(file); }
        catch (IOException) { } // a leftover temp PNG in the work directory is harmless.
    }

    /// <summary>
    /// Allocates the one given output path; later allocations with a suffix go beside it.
    /// </summary>
    private sealed class SingleFileOutput : IOutputAllocator
    {
        private readonly string _path;
        private bool _allocated;
        public SingleFileOutput(string path) => _path = path;

        public string Allocate(string extension, string suffix = null)
        {
            if (_allocated && suffix is not null)
            {
                var folder = Path.GetDirectoryName(_path) ?? "";
                var name = Path.GetFileNameWithoutExtension(_path);
                return Path.Combine(folder, name + suffix + "." + extension);
            }
            _allocated = true;
            return _path;
        }
    }

    /// <summary>A percentage at the start of a progress line.</summary>
    [GeneratedRegex(@"^(\d+(?:\.\d+)?)\s*%", RegexOptions.Compiled)]
    private static partial Regex PercentageRegex();
}
