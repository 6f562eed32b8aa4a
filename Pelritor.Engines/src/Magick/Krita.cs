/*
 * Opens the Krita document as a zip archive, finds its stored merged PNG, checks its size and
 * returns its bytes for an image reader to decode.
 */
using System.IO.Compression;

namespace Pelritor.Engines.Magick;

/// <summary>Reads the merged picture a Krita document stores beside its layers.</summary>
internal static class Krita
{
    /// <summary>The largest merged picture that is read into memory.</summary>
    private const long MaxImageBytes = 268_435_456L;
    private const string Merged = "mergedimage.png";

    public static byte[] ReadMerged(string path)
    {
        using var archive = ZipFile.OpenRead(path);
        var entry = archive.GetEntry(Merged)
            ?? throw new InvalidDataException("This Krita file has no merged picture (mergedimage.png). Open it in Krita and save it again, or export it as PNG.");
        // The entry's uncompressed length is checked before the buffer is allocated, so no
        // oversized array is created.
        if (entry.Length <= 0 || entry.Length > MaxImageBytes)
            throw new InvalidDataException("The Krita file's merged picture is empty or too large.");
        var data = new byte[entry.Length];
        using (var stream = entry.Open())
            stream.ReadExactly(data);
        return data;
    }
}
