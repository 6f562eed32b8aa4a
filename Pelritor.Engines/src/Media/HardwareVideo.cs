using System.Globalization;
using Pelritor.Core.Presets;

namespace Pelritor.Engines.Media;

/// <summary>Hardware video encoders per host platform and GPU vendor API; availability is probed
/// with the same ffmpeg build that runs the job.</summary>
internal static class HardwareVideo
{
    public const string VaapiDevice = "/dev/dri/renderD128";

    /// <summary>
    /// Short synthetic clip used to probe whether an encoder actually opens. Its even dimensions
    /// keep hardware surfaces (nv12/p010) valid for every encoder API.
    /// </summary>
    private const string ProbeSource = "testsrc=size=256x144:rate=30:duration=0.1";

    /// <param name="platform">The machine's OS</param>
    /// <param name="encoders">names of the encoders the ffmpeg build offers; null = no filtering</param>
    /// <param name="vaapiDevice">Linux: is a render node present</param>
    public static IReadOnlyList<HardwareEncoder> Candidates(string codec, HostPlatform platform, IReadOnlySet<string>? encoders, bool vaapiDevice)
    {
        if (codec is not ("h264" or "hevc" or "av1"))
        {
            return [];
        }
        var candidates = platform switch
        {
            HostPlatform.Windows =>
            [
                new HardwareEncoder($"{codec}_nvenc", HardwareApi.Nvenc),
                new HardwareEncoder($"{codec}_qsv", HardwareApi.Qsv),
                new HardwareEncoder($"{codec}_amf", HardwareApi.Amf),
            ],
            // VideoToolbox: H.264/HEVC only, no AV1 candidate.
            HostPlatform.MacOS => codec == "av1"
                ? (List<HardwareEncoder>)[]
                : (List<HardwareEncoder>)[new HardwareEncoder($"{codec}_videotoolbox", HardwareApi.VideoToolbox), new HardwareEncoder($"{codec}_videotoolbox", HardwareApi.VideoToolbox, HardwareRateControl.Bitrate)],
            // NVENC first, VAAPI for Intel/AMD render nodes.
            HostPlatform.Linux => vaapiDevice
                ? (List<HardwareEncoder>)[new HardwareEncoder($"{codec}_nvenc", HardwareApi.Nvenc), new HardwareEncoder($"{codec}_vaapi", HardwareApi.Vaapi)]
                : (List<HardwareEncoder>)[new HardwareEncoder($"{codec}_nvenc", HardwareApi.Nvenc)],
            _ => (List<HardwareEncoder>)[],
        };
        return encoders is null ? candidates : candidates.Where(c => encoders.Contains(c.Name)).ToList();
    }

    /// <summary>High-bit-depth or HDR sources keep 10 bits on HEVC/AV1; H.264 stays 8-bit</summary>
    public static bool TenBit(string codec, VideoStreamInfo video) => codec is "hevc" or "av1" && (video.IsHighBitDepth || video.IsHdr);

    /// <summary>Constant QP per codec and quality</summary>
    public static int Quantizer(string codec, MediaQuality quality) => codec is "hevc" or "av1"
        ? Choose(quality, 23, 27, 31)
        : Choose(quality, 19, 24, 29);

    public static int Av1Quantizer(MediaQuality quality) => Choose(quality, 28, 34, 42);

    public static int Av1QIndex(MediaQuality quality)
    {
        return Av1Quantizer(quality) * 4;
    }

    /// <summary>VideoToolbox quality 0-100 (lower is smaller)</summary>
    public static int VideoToolboxQuality(MediaQuality quality) => Choose(quality, 70, 60, 50);

    /// <summary>kbit/s target for bitrate-based encoders (VideoToolbox): bits per pixel scaled
    /// by quality (HEVC needs less), clamped to 300–100 000 kbit/s.</summary>
    public static int BitrateKbps(string codec, MediaQuality quality, VideoStreamInfo video, int maxHeight)
    {
        var height = video.DisplayHeight > 0 ? video.DisplayHeight : 1080;
        if (maxHeight > 0 && height > Math.Max(16, maxHeight))
        {
            height = Math.Max(16, maxHeight);
        }
        var width = height * (video.DisplayAspect > 0 && double.IsFinite(video.DisplayAspect) ? video.DisplayAspect : 16.0 / 9);
        var frameRate = video.FrameRate is (> 0 and <= 240) ? video.FrameRate : 30;
        var bitsPerPixel = Choose(quality, 0.14, 0.09, 0.05) * (codec == "hevc" ? 0.65 : 1);
        return (int)Math.Clamp(Math.Round(width * height * frameRate * bitsPerPixel / 1000), 300, 100_000);
    }

    public static string[] InputArguments(HardwareEncoder encoder) => encoder.Api is HardwareApi.Vaapi ? ["-vaapi_device", VaapiDevice] : [];

    public static string FilterSuffix(HardwareEncoder encoder, bool tenBit) =>
        encoder.Api is HardwareApi.Vaapi ? $",format={(tenBit ? "p010le" : "nv12")},hwupload" : "";

    /// <summary>Driver-specific codec flags (quality + profile); pair with MediaEncoding.ColorArguments</summary>
    public static List<string> CodecArguments(HardwareEncoder encoder, string target, MediaQuality quality, VideoStreamInfo video, int maxHeight)
    {
        var codec = encoder.Codec;
        var av1 = codec == "av1";
        var tenBit = TenBit(codec, video);
        var qp = Text(Quantizer(codec, quality));
        List<string> arguments = ["-c:v", encoder.Name];
        switch (encoder.Api)
        {
            case HardwareApi.Nvenc:
                // -preset p5: VBR with a constant-quality target
                var cq0 = av1 ? Text(Av1Quantizer(quality)) : qp;
                arguments.AddRange(["-preset", "p5", "-rc", "vbr", "-cq", cq0, "-b:v", "0"]);
                break;
            case HardwareApi.Qsv:
                arguments.AddRange(["-preset", "medium", "-global_quality", qp]);
                break;
            case HardwareApi.Amf:
                if (av1)
                {
                    var av1q = Av1QIndex(quality);
                    arguments.AddRange(["-quality", "balanced", "-rc", "cqp", "-qp_i", Text(av1q - 8), "-qp_p", Text(av1q), "-qp_b", Text(av1q)]);
                }
                else
                {
                    arguments.AddRange(["-quality", "balanced", "-rc", "cqp", "-qp_i", Text(Math.Max(0, Quantizer(codec, quality) - 2)), "-qp_p", qp]);
                    if (codec == "h264")
                    {
                        arguments.AddRange(["-qp_b", qp]);
                    }
                }
                break;
            case HardwareApi.VideoToolbox:
                if (encoder.RateControl == HardwareRateControl.Bitrate)
                {
                    arguments.AddRange(["-b:v", Text(BitrateKbps(codec, quality, video, maxHeight)) + "k"]);
                }
                else
                {
                    arguments.AddRange(["-q:v", Text(VideoToolboxQuality(quality))]);
                }
                break;
            case HardwareApi.Vaapi:
                if (av1)
                {
                    arguments.AddRange(["-rc_mode", "CQP", "-global_quality", Text(Av1QIndex(quality))]);
                }
                else
                {
                    arguments.AddRange(["-rc_mode", "CQP", "-qp", qp]);
                }
                break;
            default:
                break;
        }

        if (codec == "h264")
        {
            arguments.AddRange(["-profile:v", "high"]);
        }
        else if (codec == "hevc")
        {
            arguments.AddRange(["-profile:v", tenBit ? "main10" : "main"]);
        }

        // VAAPI takes its surface format from FilterSuffix's hwupload (`format=nv12|format=p010le`);
        // a global `-pix_fmt` would conflict with it.
        if (encoder.Api is not HardwareApi.Vaapi)
        {
            arguments.AddRange(["-pix_fmt", tenBit ? "p010le" : "nv12"]);
        }
        // Color tags only for 10-bit output.
        if (tenBit)
        {
            arguments.AddRange(MediaEncoding.ColorArguments(video));
        }
        if (codec == "hevc" && target is "mp4" or "m4v" or "mov")
        {
            arguments.AddRange(["-tag:v", "hvc1"]);
        }

        return arguments;
    }

    public static List<string> ProbeArguments(HardwareEncoder encoder, bool tenBit)
    {
        var probeShape = new VideoStreamInfo(
            256,
            144,
            1,
            0,
            30,
            null,
            tenBit ? "yuv420p10le" : "yuv420p"
        );
        List<string> arguments = [.. MediaEncoding.Common, .. InputArguments(encoder), "-f", "lavfi", "-i", ProbeSource, "-vf", "null" + FilterSuffix(encoder, tenBit), .. CodecArguments(encoder, "mkv", MediaQuality.Balanced, probeShape, 0), "-f", "null", "-"];
        return arguments;
    }

    private static T Choose<T>(MediaQuality quality, T high, T balanced, T small) => quality switch { MediaQuality.High => high, MediaQuality.Small => small, _ => balanced };

    private static string Text(int value) => value.ToString(CultureInfo.InvariantCulture);

    public static HostPlatform Current { get; } = OperatingSystem.IsWindows()
        ? HostPlatform.Windows
        : OperatingSystem.IsMacOS()
        ? HostPlatform.MacOS
        : OperatingSystem.IsLinux() ? HostPlatform.Linux : HostPlatform.Other;
}
