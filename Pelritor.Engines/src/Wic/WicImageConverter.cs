using System.Runtime.InteropServices;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Magick;
using ImageMagick;

namespace Pelritor.Engines.Wic;

/// <summary>
/// Reads the HD Photo family -- HDP and JPEG XR, with the WDP extension that is only
/// another name for it -- through the Windows Imaging Component.
/// </summary>
/// <remarks>
/// The codec ships with Windows and nowhere else, which is why this engine reports
/// itself unavailable on other platforms, and why it feeds the same writers as the
/// ImageMagick engine rather than owning a second copy of them.
/// </remarks>
public sealed class WicImageConverter : IConverter, IImageTransformer
{
    public string Id => "wic";
    public string DisplayName => "Windows Imaging Component";

    public int MaxParallelism => 0;

    public bool Transforms(string from, string to) => true;

    public EngineStatus GetStatus()
    {
        if (!OperatingSystem.IsWindows())
            return EngineStatus.Unavailable("engine.reason.unsupported_platform", null);
        try
        {
            WicNative.Release(Activator.CreateInstance(Type.GetTypeFromCLSID(WicNative.JpegXrDecoderClsid, true)!));
        }
        catch (Exception ex) when (ex is COMException or TypeLoadException)
        {
            return EngineStatus.Unavailable("engine.reason.not_installed", "JPEG XR codec: " + ex.Message);
        }
        return EngineStatus.Available("JPEG XR (JXR, WDP, HDP) → images", $"Windows {Environment.OSVersion.Version}");
    }

    public Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress, CancellationToken cancellationToken)
        => Task.Run<IReadOnlyList<string>>(async () =>
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("JPEG XR is read with the Windows Imaging Component, on Windows only.");

            using var images = new MagickImageCollection { WicImageReader.Read(step.InputPath) };
            return await MagickImageConverter.WriteAsync(images, step.From, step, progress, cancellationToken, null);
        }, cancellationToken);

    public IReadOnlyList<ConversionEdge> Edges { get; } = ImageEncoder.Writable.Select(target => ImageEncoder.Edge("jxr", target)).ToList();
}
