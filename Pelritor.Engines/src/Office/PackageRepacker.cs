using System.IO.Compression;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Office;

/// <summary>Generic, round-trip-safe rebuilder for ZIP document containers (OOXML, IDML, ODF).</summary>
internal static class PackageRepacker
{
    // Part names are the format's own identifiers; their bytes never change.
    private const string ContentTypes = "[Content_Types].xml";
    private const string Mimetype = "mimetype";
    private const long MaxUnpackedBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>True when <paramref name="path"/> is itself a ZIP document container.
    /// A corrupt archive, an I/O failure or a denied read all count as "not a package".</summary>
    public static bool IsPackage(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            return zip.GetEntry(ContentTypes) is not null || zip.GetEntry(Mimetype) is not null;
        }
        catch (InvalidDataException) { return false; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>Copies every entry of <paramref name="input"/> to <paramref name="output"/> except those whose
    /// full name is a key in <paramref name="replaced"/>, whose uncompressed bytes are substituted verbatim.
    /// Entry timestamps survive; folder entries and duplicate names are dropped; the content types part and
    /// the mimetype are moved to the front, and the mimetype is stored uncompressed. The whole-package
    /// expansion budget (<see cref="MaxUnpacked"/>) guards against zip-bomb expansion.</summary>
    public static void Repack(string input, string output, IReadOnlyDictionary<string, byte[]>? replaced = null)
        => Repack(input, output, replaced, MaxUnpacked(input));

    /// <summary>What caps the whole package's unpacked size. A fixed 2 GiB floor admits genuinely large
    /// documents while still refusing a small bomb that declares huge sizes; above the floor the cap
    /// scales with the package's actual file size.</summary>
    internal static long MaxUnpacked(string path)
        => Math.Max(MaxUnpackedBytes, 2L * new FileInfo(path).Length);

    internal static void Repack(
        string input, string output, IReadOnlyDictionary<string, byte[]>? replaced, long maxBytes)
    {
        using var zip = ZipFile.OpenRead(input);
        // Directory entries are dropped by name: they carry no file data, and their children
        // keep their own entries and restore the tree.
        var entries = zip.Entries
            .Where(e => !e.FullName.EndsWith('/') && !e.FullName.EndsWith('\\'))
            // Content types first, and ODF's uncompressed mimetype at the start as the ODF
            // requirement states. Relative order among the rest is preserved.
            .OrderBy(e => e.FullName == ContentTypes || e.FullName == Mimetype ? 0 : 1)
            .ToList();
        using var destination = File.Create(output);
        using var archive = new ZipArchive(destination, ZipArchiveMode.Create);

        // A source archive may carry a duplicated name; the first occurrence wins. Names compare
        // ordinally ignoring case.
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var buffer = new byte[81920];
        long totalWritten = 0;
        foreach (var source in entries)
        {
            if (!written.Add(source.FullName))
                continue;   // duplicate entry name in the source: a second entry can't be written

            // ODF requires the mimetype entry be stored uncompressed, so force-store just that part name here.
            var compression = source.FullName == Mimetype ? CompressionLevel.NoCompression : CompressionLevel.Optimal;
            var entry = archive.CreateEntry(source.FullName, compression);
            if (source.LastWriteTime.Year is >= 1980 and <= 2107)
                entry.LastWriteTime = source.LastWriteTime;

            using var target = entry.Open();
            if (replaced is not null && replaced.TryGetValue(source.FullName, out var bytes))
            {
                // The caller already holds the data; the original entry is not read.
                target.Write(bytes);
                continue;
            }

            using var data = source.Open();
            int read;
            while ((read = data.Read(buffer)) > 0)
            {
                totalWritten += read;
                if (totalWritten > maxBytes)
                    throw new ConversionRefusedException(
                        "error.document_too_large",
                        $"{source.FullName}: the package unpacks to over {BoundedXml.Size(maxBytes)}");
                target.Write(buffer, 0, read);
            }
        }
    }
}
