/*
 * Returns true only when a readable file holds macro content, and false for anything else,
 * including errors. The first eight bytes choose the path: a zip signature leads to a scan of the
 * package's entry names, and the compound-file signature leads to a raw byte search for the UTF-16
 * stream name. The stream is rewound before either helper reads it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Pelritor.Engines.Office;

// Checks whether an OOXML package or CFB compound has VBA/Basic macro parts:
//   .docm/.xlsm/.pptm  vbaProject.bin       (_VBA_PROJECT stream)
//   .odt/.ods/.odp     Basic/.../script.xml (StarBasic/Python Scripts/)
internal static class OfficeMacros
{
    private static readonly byte[] CompoundFile = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];
    /// <summary>
    /// These are UTF-16LE bytes, the form compound-file directory entries use for stream names, so
    /// the pattern is 24 bytes long.
    /// </summary>
    private static readonly byte[] VbaProject = System.Text.Encoding.Unicode.GetBytes("_VBA_PROJECT");

    public static bool IsOfficeFile(string path)
    {
        try
        {
            using FileStream stream = File.OpenRead(path);
            Span<byte> head = stackalloc byte[8];
            // A file shorter than eight bytes cannot carry either signature, so it is rejected
            // without further reading.
            if (stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) < head.Length)
                return false;
            stream.Position = 0;
            return head[0] == 'P' && head[1] == 'K'
                ? InPackage(stream)
                : head.SequenceEqual(CompoundFile) && Contains(stream, VbaProject);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Fail-soft: unreadable or corrupt files count as macro-free.
        }
        return false;
    }

    private static bool InPackage(Stream stream)
    {
        using ZipArchive archive = new(stream, ZipArchiveMode.Read);
        // Empty Scripts entries, such as folder markers, are ignored. Under Basic, the library and
        // dialog index files are skipped, so only module XML counts.
        return archive.Entries.Any(entry =>
            (entry.Name.Equals("vbaProject.bin", StringComparison.OrdinalIgnoreCase)
                || (entry.FullName.StartsWith("Scripts/", StringComparison.Ordinal) && entry.Length > 0)
                || (entry.FullName.StartsWith("Basic/", StringComparison.Ordinal)
                    && entry.FullName.EndsWith(".xml", StringComparison.Ordinal)
                    && entry.Name is not ("script-lc.xml" or "script-lb.xml" or "dialog-lc.xml" or "dialog-lb.xml"))));
    }

    // Reads in 1MB chunks, carrying the last (pattern length - 1) bytes over so a
    // match straddling two chunks isn't missed, without buffering the whole CFB.
    private static bool Contains(Stream stream, byte[] pattern)
    {
        byte[] chunk = new byte[1024 * 1024];
        int carried = 0;
        int read;
        while ((read = stream.Read(chunk, carried, chunk.Length - carried)) > 0)
        {
            int length = carried + read;
            if (chunk.AsSpan(0, length).IndexOf(pattern) >= 0)
                return true;
            // For the 24-byte pattern, 23 bytes are kept. That is too short to hold a match
            // already tested, but long enough to hold the start of one. A first read shorter than
            // that keeps everything read.
            carried = Math.Min(pattern.Length - 1, length);
            chunk.AsSpan(length - carried, carried).CopyTo(chunk);
        }
        return false;
    }
}
