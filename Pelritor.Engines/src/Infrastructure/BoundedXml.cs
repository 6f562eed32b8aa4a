using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using Pelritor.Core.Conversion;

namespace Pelritor.Engines.Infrastructure;

/// <summary>
/// Reads the XML parts of a document package with no DTDs, no outside entities, and one budget of characters
/// shared by every part read through the same instance, so a package of many parts cannot add up past it.
/// </summary>
public sealed class BoundedXml(long maxBytes = BoundedXml.DefaultBytes)
{
    /// <summary>The most XML a document's parts may hold together.</summary>
    public const long DefaultBytes = 256L * 1024 * 1024;

    private readonly UnpackLimit _limit = new(maxBytes);
    private readonly long _max = maxBytes;

    /// <summary>One part of the package, charged against this instance's budget.</summary>
    public XDocument Load(ZipArchiveEntry entry, LoadOptions options)
    {
        var content = _limit.Read(entry, _max);
        return Parse(new MemoryStream(content, writable: false), options, _max);
    }

    /// <summary>A single part read on its own budget.</summary>
    public static XDocument Part(ZipArchiveEntry entry, LoadOptions options) => new BoundedXml().Load(entry, options);

    /// <summary>XML held in memory; <paramref name="name"/> names it in an error.</summary>
    public static XDocument Bytes(byte[] content, string name, LoadOptions options)
    {
        if (content.LongLength > DefaultBytes)
            throw new ConversionRefusedException("error.document_too_large", name + ": over " + Size(DefaultBytes));
        return Parse(new MemoryStream(content, writable: false), options, DefaultBytes);
    }

    /// <summary>"64 MB": a byte count as the errors name it.</summary>
    public static string Size(long bytes) => bytes switch
    {
        >= 1L << 30 => (bytes / (double)(1L << 30)).ToString("0.#", CultureInfo.InvariantCulture) + " GB",
        >= 1L << 20 => (bytes / (double)(1L << 20)).ToString("0.#", CultureInfo.InvariantCulture) + " MB",
        >= 1L << 10 => (bytes / (double)(1L << 10)).ToString("0.#", CultureInfo.InvariantCulture) + " KB",
        _ => bytes.ToString(CultureInfo.InvariantCulture) + " bytes",
    };

    private static XDocument Parse(Stream content, LoadOptions options, long maxCharacters)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersFromEntities = 1024 * 1024,
            MaxCharactersInDocument = maxCharacters,
            IgnoreWhitespace = (options & LoadOptions.PreserveWhitespace) == 0,
        };
        using var reader = XmlReader.Create(content, settings);
        return XDocument.Load(reader, options);
    }
}
