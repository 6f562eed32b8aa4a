/*
 * Reads an EPUB into a Book in one pass over the archive. It refuses DRM, finds the package
 * document, unpacks every entry once under the work folder, and reads the metadata. It then parses
 * each spine item found in the manifest into one section and resolves a cover file. Every later
 * path is checked against the unpacked folder's root, so only files that were unpacked are read.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Hwp.Hwpx;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Ebooks;

/// <summary>Reads an EPUB (2 or 3): its package metadata, and its spine's chapters, in order, as one document
/// (each chapter after the first starting a new page).</summary>
internal static class EpubReader
{
    /// <summary>
    /// Title, language, authors and the rest are read only from elements in this namespace; the
    /// same names in any other namespace are ignored.
    /// </summary>
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";

    /// <summary>Refuses a book whose content is encrypted (DRM); font obfuscation alone is no DRM.</summary>
    public static void CheckDrm(ZipArchive zip)
    {
        if (zip.GetEntry("META-INF/rights.xml") is not null)
            throw new ConversionRefusedException("error.ebook_drm");
        // A book with no encryption.xml has nothing encrypted.
        if (zip.GetEntry("META-INF/encryption.xml") is not { } entry) return;
        var encryption = BoundedXml.Part(entry, LoadOptions.None);
        var algorithms = encryption.Descendants().Where(e => e.Name.LocalName == "EncryptionMethod")
            .Select(e => e.Attribute("Algorithm")?.Value ?? "");
        if (algorithms.Any(a => a is not ("http://www.idpf.org/2008/embedding" or "http://ns.adobe.com/pdf/enc#RC")))
            throw new ConversionRefusedException("error.ebook_drm");
    }

    public static Book ReadBook(string path, string work, CancellationToken cancellationToken)
    {
        using var zip = ZipFile.OpenRead(path);
        CheckDrm(zip);
        var xml = new BoundedXml();
        var limit = UnpackLimit.For(path);
        var container = zip.GetEntry("META-INF/container.xml") is { } c ? xml.Load(c, LoadOptions.None) : null;
        // The rootfile named by container.xml wins; otherwise the first entry ending in ".opf", in
        // any case, is used.
        var opfPath = container?.Descendants().FirstOrDefault(e => e.Name.LocalName == "rootfile")?.Attribute("full-path")?.Value
            ?? zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".opf", StringComparison.OrdinalIgnoreCase))?.FullName
            ?? throw new InvalidDataException("The EPUB names no package document.");
        // A rootfile path that names no entry in the archive ends up here as null.
        var opf = zip.GetEntry(opfPath) is { } o ? xml.Load(o, LoadOptions.None).Root : null;
        if (opf is null) throw new InvalidDataException("The EPUB's package document is missing.");

        // The whole book is unpacked once (within the unpack limit), so chapters find their pictures beside them.
        var folder = EbookFiles.NewFolder(work, "epub");
        var root = Path.GetFullPath(folder);
        foreach (var entry in zip.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (entry.FullName.EndsWith('/')) continue;
            var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
            // The separator is appended so that a sibling such as "epub-1a2b3c4d2" does not pass
            // as inside "epub-1a2b3c4d". Entries resolving outside the root, such as "../x", are
            // skipped without error.
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Each entry's bytes are read through the file's unpack limit, with 268,435,456 bytes
            // (256 MiB) passed as the per-entry cap.
            File.WriteAllBytes(target, limit.Read(entry, 256L * 1024 * 1024));
        }

        // The metadata element is found by local name, and each single field takes only its first
        // element.
        var metadata = opf.Elements().FirstOrDefault(e => e.Name.LocalName == "metadata");
        var book = new BookMetadata
        {
            Title = metadata?.Element(Dc + "title")?.Value.Trim(),
            Description = metadata?.Element(Dc + "description")?.Value.Trim(),
            Language = metadata?.Element(Dc + "language")?.Value.Trim(),
            Identifier = metadata?.Element(Dc + "identifier")?.Value.Trim(),
            Publisher = metadata?.Element(Dc + "publisher")?.Value.Trim(),
            Authors = metadata?.Elements(Dc + "creator").Select(a => a.Value.Trim()).Where(a => a.Length > 0).ToList() ?? [],
        };

        // Manifest hrefs are relative to the package document, so "OEBPS/content.opf" gives
        // root/OEBPS.
        var opfDir = Path.GetDirectoryName(Path.Combine(root, opfPath))!;
        // Items lacking an id or an href are left out, and for duplicate ids the first item wins.
        var manifest = opf.Descendants().Where(e => e.Name.LocalName == "item" && e.Attribute("id") is not null && e.Attribute("href") is not null)
            .GroupBy(e => e.Attribute("id")!.Value).ToDictionary(g => g.Key, g => g.First());
        var document = new HDocument { Title = book.Title };
        var section = new HSection();
        var media = Path.Combine(folder, ".media");
        foreach (var itemref in opf.Descendants().Where(e => e.Name.LocalName == "itemref"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!manifest.TryGetValue(itemref.Attribute("idref")?.Value ?? "", out var item)) continue;
            // The href is percent-decoded before resolving, so "ch%201.xhtml" becomes "ch
            // 1.xhtml".
            var file = Path.GetFullPath(Path.Combine(opfDir, Uri.UnescapeDataString(item.Attribute("href")!.Value)));
            if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file)) continue;
            var chapter = HtmlReader.Parse(HtmlReader.Decode(File.ReadAllBytes(file)),
                new HtmlReadOptions { BaseFolder = Path.GetDirectoryName(file)!, MediaFolder = media, ResourceRoot = root }, true);
            // A chapter with no blocks adds nothing, so it takes no page break either.
            if (chapter.Blocks.Count == 0) continue;
            if (section.Blocks.Count > 0)
            {
                // A chapter opening with a table gets an empty paragraph in front, so that the
                // page break has a paragraph to carry it.
                if (chapter.Blocks[0] is not HParagraph) chapter.Blocks.Insert(0, new HParagraph());
                ((HParagraph)chapter.Blocks[0]).PageBreakBefore = true;
            }
            section.Blocks.AddRange(chapter.Blocks);
        }
        // An empty spine still yields one empty paragraph.
        if (section.Blocks.Count == 0) section.Blocks.Add(new HParagraph());
        document.Sections.Add(section);

        var coverId = metadata?.Elements().FirstOrDefault(e => e.Name.LocalName == "meta" && e.Attribute("name")?.Value == "cover")?.Attribute("content")?.Value;
        // The EPUB 3 cover-image property is tried first. After it comes the EPUB 2 meta
        // name="cover", whose content is a manifest id.
        var cover = manifest.Values.FirstOrDefault(i => (i.Attribute("properties")?.Value ?? "").Split(' ').Contains("cover-image"))
            ?? (coverId is not null ? manifest.GetValueOrDefault(coverId) : null);
        var result = new Book(document, book);
        // The cover is kept only when it resolves inside the unpacked folder and exists; otherwise
        // Cover stays null.
        if (cover is not null && Path.GetFullPath(Path.Combine(opfDir, Uri.UnescapeDataString(cover.Attribute("href")!.Value))) is var coverFile
            && coverFile.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(coverFile))
            result.Cover = coverFile;
        return result;
    }
}
