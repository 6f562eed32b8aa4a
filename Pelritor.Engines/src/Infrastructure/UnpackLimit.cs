using System.IO.Compression;
using Pelritor.Core.Conversion;

namespace Pelritor.Engines.Infrastructure;

/// <summary>One expansion budget shared by every entry an archive yields.</summary>
/// <remarks>
/// The bound is on what the archive claims, which is not what it is: a few kilobytes of a zip entry record declare
/// gigabytes and inflate to come true, so summing the declared lengths proves nothing. Every extraction and the central
/// read in this assembly takes this one, and reads a buffer rather than handing over <c>entry.Length</c> bytes at once.
/// </remarks>
internal sealed class UnpackLimit(long maxBytes)
{
    private readonly long _max = maxBytes;
    private long _left = maxBytes;

    /// <summary>The ceiling recorded for this file's kind of archive.</summary>
    public static UnpackLimit For(string path) => new(Office.PackageRepacker.MaxUnpacked(path));

    /// <summary>Writes an entry to its own file, charged against the shared budget.</summary>
    public void Extract(ZipArchiveEntry entry, string path)
    {
        using FileStream output = File.Create(path);
        Copy(entry, output, long.MaxValue);
    }

    /// <summary>Copies an entry into a stream without materialising it, charged against the shared budget.</summary>
    public void Copy(ZipArchiveEntry entry, Stream output) => Copy(entry, output, long.MaxValue);

    /// <summary>Inflates an entry into memory, refusing past <paramref name="maxBytes"/>. For entries read into a document, which hold the whole thing.</summary>
    public byte[] Read(ZipArchiveEntry entry, long maxBytes)
    {
        using MemoryStream content = new();
        Copy(entry, content, maxBytes);
        return content.ToArray();
    }

    private void Copy(ZipArchiveEntry entry, Stream output, long maxBytes)
    {
        if (entry.Length > _left)
        {
            throw TooLarge(entry, _max);
        }

        if (entry.Length > maxBytes)
        {
            throw TooLarge(entry, maxBytes);
        }

        using Stream content = entry.Open();
        byte[] buffer = new byte[80 * 1024];
        long written = 0;
        int read;
        while ((read = content.Read(buffer)) > 0)
        {
            _left -= read;
            written += read;
            if (_left < 0)
            {
                throw TooLarge(entry, _max);
            }

            if (written > maxBytes)
            {
                throw TooLarge(entry, maxBytes);
            }

            output.Write(buffer, 0, read);
        }
    }

    private static ConversionRefusedException TooLarge(ZipArchiveEntry entry, long limit)
        => new("error.document_too_large", entry.FullName + ": unpacks to over " + BoundedXml.Size(limit));
}
