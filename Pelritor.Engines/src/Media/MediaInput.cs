namespace Pelritor.Engines.Media;

/// <summary>
/// What FFmpeg is told to read for a file: the path itself, a URL as it is, or the part of a
/// container that holds the recording (a Wisenet export's Matroska stream, a Hikvision stream with
/// the header its audio needs).
/// </summary>
internal static class MediaInput
{
    private static readonly string[] UrlSchemes = ["http", "https", "rtsp", "rtmp", "rtmps", "ftp", "srt", "udp", "tcp"];

    public static string For(string path, string? from = null, string? workFolder = null, Action<string>? notice = null)
    {
        if (IsUrl(path))
            return path;
        var format = from ?? Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        if (format == "nov")
            return NovExport.InputFor(path, notice);
        DashSegment.ThrowIfNeedsInitSegment(path);
        var full = Path.GetFullPath(path);
        return workFolder is null ? full : HikvisionStream.InputFor(full, workFolder);
    }

    /// <summary>Whether the text is a network address FFmpeg reads itself.</summary>
    public static bool IsUrl(string path)
    {
        var colon = path.IndexOf("://", StringComparison.Ordinal);
        return colon > 0 && UrlSchemes.Contains(path[..colon].ToLowerInvariant());
    }
}
