using Microsoft.Win32.SafeHandles;

namespace Pelritor.Engines.Media;

/// <summary>Hikvision MPEG program streams whose stream map declares μ-law audio are fed to
/// ffmpeg with a 40-byte IMKH header in front, joined through the concat protocol.</summary>
internal static class HikvisionStream
{
    /// <summary>How many head bytes are scanned for the program stream map.</summary>
    internal const int ScanBytes = 262144;

    private const byte MuLaw = 145;

    /// <summary>Input path to feed ffmpeg: the original when the stream needs no header, or
    /// <c>concat:</c> + header file + original path when it does. Errors fall back to the
    /// original path.</summary>
    public static string InputFor(string path, string workDirectory)
    {
        // Concat-encoded (or concat-looking) path strings are excluded — they cannot be addressed
        // unescaped, so they keep the path as-is, like the fallback below.
        if (path.Contains('|', StringComparison.Ordinal) || workDirectory.Contains('|', StringComparison.Ordinal))
        {
            return path;
        }
        try
        {
            using (var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (!NeedsHeader(file))
                {
                    return path;
                }
            }
            return "concat:" + WriteHeader(workDirectory) + "|" + path;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return path;
        }
    }

    /// <summary>Writes the header file into the folder, reusing an identical existing one. A new
    /// file is written under a unique staging name and then moved into place.</summary>
    private static string WriteHeader(string folder)
    {
        Directory.CreateDirectory(folder);
        string headerPath = Path.Combine(folder, "hikvision-imkh.bin");
        byte[] header = Header();
        if (File.Exists(headerPath) && new FileInfo(headerPath).Length == header.Length && File.ReadAllBytes(headerPath).AsSpan().SequenceEqual(header))
        {
            return headerPath;
        }
        string staging = headerPath + "." + Guid.NewGuid().ToString("N")[..8];
        File.WriteAllBytes(staging, header);
        File.Move(staging, headerPath, overwrite: true);
        return headerPath;
    }

    /// <summary>40-byte header starting with the IMKH signature.</summary>
    internal static byte[] Header()
    {
        byte[] blob = new byte[40];
        "IMKH"u8.CopyTo(blob);
        return blob;
    }

    /// <summary>Reads the file's head (up to <see cref="ScanBytes"/>) and checks it.</summary>
    public static bool NeedsHeader(SafeFileHandle file)
    {
        Span<byte> start = stackalloc byte[4];
        if (RandomAccess.Read(file, start, 0) < 4 || !start.SequenceEqual(PackStart))
        {
            return false;
        }
        byte[] head = new byte[(int)Math.Min(ScanBytes, RandomAccess.GetLength(file))];
        int read = 0;
        while (read < head.Length)
        {
            int count = RandomAccess.Read(file, head.AsSpan(read), read);
            if (count <= 0)
            {
                break;
            }
            read += count;
        }
        return NeedsHeader((ReadOnlySpan<byte>)head.AsSpan(0, read));
    }

    /// <summary>True when the data starts with an MPEG pack header and the first parseable
    /// program stream map declares μ-law audio.</summary>
    public static bool NeedsHeader(ReadOnlySpan<byte> data)
    {
        if (data.Length > ScanBytes)
        {
            data = data[..ScanBytes];
        }
        if (data.Length < 4 || !data[..4].SequenceEqual(PackStart))
        {
            return false;
        }
        for (int at = data.IndexOf(MapStart); at >= 0;)
        {
            if (MapHasMuLaw(data[at..]) is { } needsMuLaw)
            {
                return needsMuLaw;
            }
            int next = data[(at + 1)..].IndexOf(MapStart);
            at = next < 0 ? -1 : at + 1 + next;
        }
        return false;
    }

    private static ReadOnlySpan<byte> PackStart => [0x00, 0x00, 0x01, 0xBA];

    private static ReadOnlySpan<byte> MapStart => [0x00, 0x00, 0x01, 0xBC];

    /// <summary>Parses a program stream map; null when it is truncated or malformed.</summary>
    private static bool? MapHasMuLaw(ReadOnlySpan<byte> map)
    {
        if (map.Length < 6)
        {
            return null;
        }
        int mapLength = map[4] << 8 | map[5];
        if (mapLength < 10 || 6 + mapLength > map.Length)
        {
            return null;
        }
        // Body without the trailing CRC32.
        ReadOnlySpan<byte> body = map.Slice(6, mapLength - 4);
        int infoLength = body[2] << 8 | body[3];
        if (4 + infoLength + 2 > body.Length)
        {
            return null;
        }
        ReadOnlySpan<byte> entries = body[(4 + infoLength)..];
        int entriesLength = entries[0] << 8 | entries[1];
        if (2 + entriesLength > entries.Length)
        {
            return null;
        }
        entries = entries.Slice(2, entriesLength);
        bool muLaw = false;
        while (entries.Length > 0)
        {
            if (entries.Length < 4)
            {
                return null;
            }
            int descriptorLength = entries[2] << 8 | entries[3];
            if (4 + descriptorLength > entries.Length)
            {
                return null;
            }
            muLaw |= entries[0] == MuLaw;
            entries = entries[(4 + descriptorLength)..];
        }
        return muLaw;
    }
}
