using Pelritor.Core.Presets;

namespace Pelritor.Engines.Magick;

/// <summary>The file size limits a preset sets, in bytes; 0 is no limit.</summary>
internal static class SizeLimit
{
    public static long Bytes(double megabytes) => megabytes > 0 ? (long)Math.Round(megabytes * 1024 * 1024) : 0;

    /// <summary>The smallest a file is let be; a floor under 1 KB is none.</summary>
    public static long MinimumBytes(double megabytes) => Bytes(megabytes) is var bytes && bytes >= 1024 ? bytes : 0;

    /// <summary>A video's limit: the size given, or a share of the source's own size.</summary>
    public static long ForVideo(MediaOptions media, long sourceBytes) =>
        media.MaxSizeMb > 0 ? Bytes(media.MaxSizeMb)
        : media.MaxSizePercent > 0 ? sourceBytes * Math.Min(media.MaxSizePercent, 100) / 100
        : 0;
}
