/*
 * Opens an OFD ZIP archive once and indexes its file entries under normalised, case-insensitive
 * names, then serves parts by those names as raw bytes or as parsed XML. Callers turn a reference
 * found inside a part into a name by passing that part's DirName and the reference to Resolve,
 * then use Has, Read or LoadXml. Every Read adds to one running byte count for the whole package,
 * so the total limit holds across all calls made on one instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Pelritor.Engines.Ofd;

/// <summary>
/// The OFD package: a ZIP with the XML parts (GB/T 33190-2016).
///
/// Everything here comes from outside - a part name, a reference, or an XML document in the archive - so
/// the whole package is treated as untrusted: the entries are counted (a ZIP full of them is a bomb), every
/// part read is bounded by bytes (a part of any size is a bomb), and the total is bounded again so thousands
/// of parts under each limit cannot add up to one. Bombs and damage are reported as InvalidDataException.
///
/// Names inside the package are normalised to case-insensitive keys without a leading slash; the writers
/// refer to parts with and without it.
/// </summary>
internal sealed class OfdPackage : IDisposable
{
    /// <summary>Far above any plausible document: it guards the allocations.</summary>
    private const int MaxEntries = 100_000;

    /// <summary>Limit for one XML part, in bytes and in characters (XmlReaderSettings.MaxCharactersInDocument).</summary>
    private const long MaxXmlBytes = 64L << 20;

    /// <summary>One image resource.</summary>
    public const long MaxPictureBytes = 32L << 20;

    /// <summary>All the parts together.</summary>
    private const long MaxTotalBytes = 1L << 30;

    private readonly ZipArchive _zip;
    private readonly long _maxTotal;
    /// <summary>
    /// Running total of decompressed bytes across every Read on this instance. It is never reset,
    /// so each package gets one budget.
    /// </summary>
    private long _read;

    public OfdPackage(string path)
        : this(() => ZipFile.OpenRead(path), MaxTotalBytes) { }

    public OfdPackage(byte[] bytes, long maxTotal)
        : this(() => new ZipArchive(new MemoryStream(bytes, false), ZipArchiveMode.Read), maxTotal) { }

    private readonly Dictionary<string, ZipArchiveEntry> _entries = new(StringComparer.OrdinalIgnoreCase);

    private OfdPackage(Func<ZipArchive> open, long maxTotal)
    {
        // A caller may lower the total limit but never raise it past 1 GiB.
        _maxTotal = Math.Min(maxTotal, MaxTotalBytes);
        try
        {
            _zip = open();
        }
        catch (InvalidDataException ex)
        {
            // ZIP magic with a truncated or damaged central directory - a damaged file, not an internal error.
            throw new InvalidDataException("The file is not an OFD document (it is not a ZIP package). It may be damaged.", ex);
        }
        int count;
        try
        {
            count = _zip.Entries.Count;
        }
        catch
        {
            // Reading the central directory failed after the archive was opened; release it here.
            _zip.Dispose();
            throw;
        }
        if (count > MaxEntries)
        {
            // The constructor throws here, so the caller never holds the object and could not
            // dispose the archive itself.
            _zip.Dispose();
            throw new InvalidDataException($"The OFD package has more than {MaxEntries:N0} parts; Pelritor does not read it.");
        }
        foreach (var entry in _zip.Entries)
        {
            if (entry.FullName.EndsWith('/')) continue;
            // Entry names go through the same folding as references. A name with a colon, or one
            // that climbs above the root, gets no key and can never be read. Of names that fold to
            // the same key or differ only by case, the first entry wins.
            var key = Resolve("", entry.FullName);
            if (key is not null) _entries.TryAdd(key, entry);
        }
    }

    public void Dispose() => _zip.Dispose();

    /// <summary>Is there a part with this normalised name (without '/' at the front).</summary>
    public bool Has(string name) => name is not null && _entries.ContainsKey(name);

    /// <summary>All the parts, normalised - for passes that enumerate everything themselves.</summary>
    public IEnumerable<string> Names => _entries.Keys;

    /// <summary>
    /// A reference in a part's text (filename, path) resolved against the directory of the part that
    /// names it. A leading '/' starts from the root, '.' and '..' are folded. Null where the result
    /// leaves the package - a reference is untrusted by definition (Path Traversal, CWE-22).
    /// </summary>
    public static string Resolve(string baseDir, string reference)
    {
        if (string.IsNullOrWhiteSpace(reference)) return null;
        // Some writers use "\" as the separator.
        reference = reference.Trim().Replace('\\', '/');
        // A colon could make the first segment a drive letter and is not a valid part name anyway.
        if (reference.Contains(':')) return null;

        var stack = new List<string>();
        // A relative reference starts from the base directory. For base "Doc_0/Pages" and
        // "../Res/a.png" the stack is [Doc_0, Pages], '..' pops Pages, and the result is
        // "Doc_0/Res/a.png".
        if (!reference.StartsWith('/'))
            foreach (var part in baseDir.Split('/', StringSplitOptions.RemoveEmptyEntries)) stack.Add(part);
        foreach (var part in reference.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".") continue;
            if (part == "..")
            {
                if (stack.Count == 0) return null;       // above the root - a tampered document reference
                stack.RemoveAt(stack.Count - 1);
            }
            else stack.Add(part);
        }
        // A reference that folds to nothing, such as "." or "/", names no part and gives null.
        return stack.Count == 0 ? null : string.Join('/', stack);
    }

    /// <summary>Directory of a normalised part name, or "" for a part at the root.</summary>
    public static string DirName(string name)
    {
        var slash = name.LastIndexOf('/');
        // "Doc_0/Pages/Page_0/Content.xml" gives "Doc_0/Pages/Page_0", which is the baseDir
        // Resolve expects for references made inside that part.
        return slash >= 0 ? name[..slash] : "";
    }

    /// <summary>
    /// An XML part of the package. Null if there is no such part; a part that is too large or is not
    /// valid XML means a damaged package and gives an InvalidDataException.
    /// </summary>
    public System.Xml.Linq.XDocument LoadXml(string name)
    {
        if (name is null || !_entries.ContainsKey(name)) return null;
        // Presence was checked just above, so a null from Read here can only mean the part went
        // over the limit.
        var bytes = Read(name, MaxXmlBytes) ?? throw new InvalidDataException(
            $"The OFD part {name} is larger than {MaxXmlBytes >> 20} MB; Pelritor does not read it.");
        try
        {
            using var reader = System.Xml.XmlReader.Create(new MemoryStream(bytes), XmlSettings);
            return System.Xml.Linq.XDocument.Load(reader);
        }
        catch (System.Xml.XmlException ex)
        {
            throw new InvalidDataException(
                $"The OFD part {name} is not valid XML. The file may be encrypted or damaged. {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Every LoadXml call shares these settings. The character limit reuses the byte limit of 64
    /// MiB.
    /// </summary>
    private static readonly System.Xml.XmlReaderSettings XmlSettings = new()
    {
        // No DTD (XXE, entity bomb); comments and processing instructions are dropped.
        DtdProcessing = System.Xml.DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        MaxCharactersInDocument = MaxXmlBytes,
    };

    /// <summary>
    /// Reads a part by its normalised name. Returns <c>null</c> if there is no such part or it is larger than
    /// [max]. The bytes read are also counted across all calls; going over the package total throws
    /// InvalidDataException.
    /// </summary>
    public byte[] Read(string name, long max)
    {
        // entry.Length is the size the archive declares. This check rejects a declared oversize
        // early, while the loop below checks the bytes actually inflated, so a false declared size
        // still cannot get past max.
        if (!_entries.TryGetValue(name, out var entry) || entry.Length > max) return null;
        using var stream = entry.Open();
        // At most 1 MiB is preallocated from the declared size, so the int cast cannot overflow
        // and a false large size cannot force a large buffer.
        using var ms = new MemoryStream((int)Math.Min(entry.Length, 1_048_576));
        var buf = new byte[81_920];
        int n;
        while ((n = stream.Read(buf)) > 0)
        {
            // The chunk that would pass max is not counted. Earlier chunks of the same part stay
            // in the package total even though null is returned.
            if (ms.Length + n > max) return null;
            _read += n;
            if (_read > _maxTotal) throw new InvalidDataException(
                $"The OFD package unpacks to more than {_maxTotal / 1_048_576} MB; Pelritor does not read it.");
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }
}
