using System;
using System.Buffers.Binary;
using System.IO;

namespace Pelritor.Engines.Magick;

/// <summary>
/// Tells a still ".avif" from one with a sequence of frames, which is read
/// as the "avis" format.
///
/// A file counts as a sequence when its major brand is "avis" and it holds
/// a "moov" box.
/// </summary>
internal static class AvifSequence
{
    public const string Format = "avis";

    /// <summary>
    /// What an avif's header makes of it: the avis form when it carries a
    /// sequence, and the format it was given for everything else.
    /// </summary>
    public static string SourceFormat(string format, string path)
    {
        return (format == "avif" && IsSequence(path)) ? Format : format;
    }

    public static bool IsSequence(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> head = stackalloc byte[12];
            if (stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) < head.Length)
                return false;

            if (!"ftyp"u8.SequenceEqual(head[4..8]) || !"avis"u8.SequenceEqual(head[8..12]))
                return false;

            stream.Position = 0;
            Span<byte> box = stackalloc byte[8];
            while (stream.ReadAtLeast(box, box.Length, throwOnEndOfStream: false) == box.Length)
            {
                if ("moov"u8.SequenceEqual(box[4..8]))
                    return true;

                long size = BinaryPrimitives.ReadUInt32BigEndian(box);
                int consumed = 8;
                if (size == 1)
                {
                    if (stream.ReadAtLeast(box, box.Length, throwOnEndOfStream: false) < box.Length)
                        return false;
                    size = BinaryPrimitives.ReadInt64BigEndian(box);
                    consumed = 16;
                }
                if (size < consumed)
                    return false;

                stream.Seek(size - consumed, SeekOrigin.Current);
            }

            return false;
        }
        catch (IOException) { return false; }
    }
}
