/*
 * Builds a PowerPoint package inside a zip file. AddSlide writes each picture, its slide part,
 * relationships and optional notes slide straight away, and keeps only whether that slide had
 * notes. Save then uses those flags to write the shared parts: presentation, master, layout,
 * theme, a notes master when any slide has notes, content types and root relationships. Calls must
 * come in this order: construct, AddSlide for each page, Save once, then Dispose. Parts use fixed
 * numbering: slide n owns image n and notesSlide n.
 */
using System.IO.Compression;
using System.Net;
using System.Text;

namespace Pelritor.Engines.Pdf;

/// <summary>
/// Writes a PPTX whose slides each show one JPEG picture, fitted and centred, with the slide's
/// title kept off-slide for the outline and optional speaker notes. Pictures stream into the
/// package as they are added, so a long deck is never held in memory.
/// </summary>
internal sealed class PictureDeckWriter : IDisposable
{
    /// <summary>
    /// 914400 EMU per inch divided by 72 points per inch; a 612-point side becomes 7,772,400 EMU.
    /// </summary>
    private const long EmuPerPoint = 12700;
    /// <summary>
    /// One inch and 56 inches, in EMU.
    /// </summary>
    private const long MinSide = 914400, MaxSide = 51206400;

    private const string P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    private const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    /// <summary>
    /// Prefix ending in a slash; Relationships appends a short type such as "slideLayout" to it to
    /// form the full relationship type.
    /// </summary>
    private const string Rel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

    /// <summary>
    /// In Create mode only one entry may be open for writing at a time, so every entry stream below
    /// is closed before the next CreateEntry.
    /// </summary>
    private readonly ZipArchive _zip;
    /// <summary>
    /// Slide size in EMU, the units SlideSize returns; AddSlide fits pictures into it and Save
    /// writes it as sldSz.
    /// </summary>
    private readonly long _width, _height;
    /// <summary>
    /// Index i is slide i + 1, so Count also numbers the next slide.
    /// </summary>
    private readonly List<bool> _slides = [];   // whether each slide has notes

    public PictureDeckWriter(string path, long slideWidth, long slideHeight)
    {
        _zip = ZipFile.Open(path, ZipArchiveMode.Create);
        _width = slideWidth;
        _height = slideHeight;
    }

    /// <summary>The slide size, in EMU, for a first page of <paramref name="width"/>×<paramref name="height"/> points: the page's own, within PowerPoint's bounds.</summary>
    public static (long Width, long Height) SlideSize(double width, double height)
    {
        // Shrinks so that neither side passes MaxSide, and never enlarges. A 612×792 point page is
        // 7,772,400×10,058,400 EMU, so the scale stays 1.
        var scale = Math.Min(1, Math.Min(MaxSide / (width * EmuPerPoint), MaxSide / (height * EmuPerPoint)));
        // Then enlarges so that neither side falls below MinSide, which wins over the shrink. A
        // 10×5000 point page gets a shrink of about 0.806 but an enlargement of 7.2.
        scale = Math.Max(scale, Math.Max(MinSide / (width * EmuPerPoint), MinSide / (height * EmuPerPoint)));
        // Each side is clamped on its own, which also covers truncation by the long cast. The
        // aspect ratio then gives way: the 10×5000 page ends as 914,400×51,206,400.
        return (Math.Clamp((long)(width * EmuPerPoint * scale), MinSide, MaxSide),
                Math.Clamp((long)(height * EmuPerPoint * scale), MinSide, MaxSide));
    }

    /// <summary>Adds a slide showing <paramref name="jpeg"/>, a picture of a <paramref name="width"/>×<paramref name="height"/> point page.</summary>
    public void AddSlide(ReadOnlySpan<byte> jpeg, double width, double height, string title, string? notes)
    {
        var number = _slides.Count + 1;
        // JPEG data is already compressed, so it is stored as is. The using block closes the entry
        // before the next one is created.
        using (var media = _zip.CreateEntry($"ppt/media/image{number}.jpeg", CompressionLevel.NoCompression).Open())
            media.Write(jpeg);

        // Converts points to EMU and fits the page without distortion; the smaller ratio decides
        // which side touches the slide edges. A 792×612 page on a 7,772,400×10,058,400 slide gives
        // min(9813.6, 16435.3).
        var scale = Math.Min(_width / width, _height / height);
        var (cx, cy) = ((long)(width * scale), (long)(height * scale));
        // Centres the picture. In that example cx = 7,772,400 and cy = 6,005,945, so x = 0 and y =
        // 2,026,227, because integer division rounds down.
        var (x, y) = ((_width - cx) / 2, (_height - cy) / 2);
        // Null or whitespace-only notes count as none, so no notes slide and no notes relationship
        // is written.
        var hasNotes = !string.IsNullOrWhiteSpace(notes);
        // The title becomes the slide name and the picture's name and alt text. r:embed="rId2"
        // must match the image relationship written next.
        Write($"ppt/slides/slide{number}.xml",
            $"<p:sld xmlns:a=\"{A}\" xmlns:r=\"{R}\" xmlns:p=\"{P}\"><p:cSld name=\"{Xml(title)}\"><p:spTree>" +
            "<p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>" +
            $"<p:pic><p:nvPicPr><p:cNvPr id=\"2\" name=\"{Xml(title)}\" descr=\"{Xml(title)}\"/><p:cNvPicPr><a:picLocks noChangeAspect=\"1\"/></p:cNvPicPr><p:nvPr/></p:nvPicPr>" +
            "<p:blipFill><a:blip r:embed=\"rId2\"/><a:stretch><a:fillRect/></a:stretch></p:blipFill>" +
            $"<p:spPr><a:xfrm><a:off x=\"{x}\" y=\"{y}\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr></p:pic>" +
            "</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>");
        // Without notes, the third item is a default tuple whose null Id makes Relationships leave
        // it out.
        Write($"ppt/slides/_rels/slide{number}.xml.rels", Relationships(
            ("rId1", "slideLayout", "../slideLayouts/slideLayout1.xml"),
            ("rId2", "image", $"../media/image{number}.jpeg"),
            hasNotes ? ("rId3", "notesSlide", $"../notesSlides/notesSlide{number}.xml") : default));
        if (hasNotes)
        {
            // Each line becomes its own paragraph, blank lines included. CRLF is folded first, and
            // Xml drops any lone carriage return left inside a line.
            var paragraphs = string.Concat(notes!.Replace("\r\n", "\n").Split('\n')
                .Select(line => $"<a:p><a:r><a:rPr lang=\"en-US\"/><a:t>{Xml(line)}</a:t></a:r></a:p>"));
            // The text sits in the body placeholder with idx 1. The notes master it needs is
            // written by Save, because this slide's flag is set.
            Write($"ppt/notesSlides/notesSlide{number}.xml",
                $"<p:notes xmlns:a=\"{A}\" xmlns:r=\"{R}\" xmlns:p=\"{P}\"><p:cSld><p:spTree>" +
                "<p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>" +
                "<p:sp><p:nvSpPr><p:cNvPr id=\"2\" name=\"Notes\"/><p:cNvSpPr><a:spLocks noGrp=\"1\"/></p:cNvSpPr><p:nvPr><p:ph type=\"body\" idx=\"1\"/></p:nvPr></p:nvSpPr>" +
                $"<p:spPr/><p:txBody><a:bodyPr/><a:lstStyle/>{paragraphs}</p:txBody></p:sp>" +
                "</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:notes>");
            Write($"ppt/notesSlides/_rels/notesSlide{number}.xml.rels", Relationships(
                ("rId1", "notesMaster", "../notesMasters/notesMaster1.xml"),
                ("rId2", "slide", $"../slides/slide{number}.xml")));
        }
        // Recorded only after all of the slide's parts are written.
        _slides.Add(hasNotes);
    }

    /// <summary>Writes the presentation, master, layout and theme parts that tie the slides together.</summary>
    public void Save()
    {
        var anyNotes = _slides.Any(n => n);
        // Slide ids start at 256, the lowest value the schema allows. Relationship ids start at
        // rId3 because rId1 is the master and rId2 stays reserved for the notes master even when
        // there is none, so slide i always maps to rId(i + 3).
        var slideIds = string.Concat(_slides.Select((_, i) => $"<p:sldId id=\"{256 + i}\" r:id=\"rId{i + 3}\"/>"));
        // 2147483648 is 2^31, the schema's floor for master and layout ids; the layout takes
        // 2147483649. notesSz is 7.5×10 inches.
        Write("ppt/presentation.xml",
            $"<p:presentation xmlns:a=\"{A}\" xmlns:r=\"{R}\" xmlns:p=\"{P}\">" +
            "<p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst>" +
            (anyNotes ? "<p:notesMasterIdLst><p:notesMasterId r:id=\"rId2\"/></p:notesMasterIdLst>" : "") +
            $"<p:sldIdLst>{slideIds}</p:sldIdLst><p:sldSz cx=\"{_width}\" cy=\"{_height}\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/>" +
            "</p:presentation>");
        // These ids must match presentation.xml. The theme takes the first id after the last
        // slide, for example rId5 with two slides.
        Write("ppt/_rels/presentation.xml.rels", Relationships([
            ("rId1", "slideMaster", "slideMasters/slideMaster1.xml"),
            anyNotes ? ("rId2", "notesMaster", "notesMasters/notesMaster1.xml") : default,
            .. _slides.Select((_, i) => ($"rId{i + 3}", "slide", $"slides/slide{i + 1}.xml")),
            ($"rId{_slides.Count + 3}", "theme", "theme/theme1.xml")]));
        // A shape tree holding only the required group properties, shared by the master, the
        // layout and the notes master.
        const string emptyTree = "<p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/></p:spTree></p:cSld>";
        // Masters must map background and text slots to theme colours; the layout and the slides
        // inherit this mapping through masterClrMapping.
        const string colourMap = "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>";
        Write("ppt/slideMasters/slideMaster1.xml",
            $"<p:sldMaster xmlns:a=\"{A}\" xmlns:r=\"{R}\" xmlns:p=\"{P}\">{emptyTree}{colourMap}" +
            "<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst></p:sldMaster>");
        Write("ppt/slideMasters/_rels/slideMaster1.xml.rels", Relationships(
            ("rId1", "slideLayout", "../slideLayouts/slideLayout1.xml"), ("rId2", "theme", "../theme/theme1.xml")));
        Write("ppt/slideLayouts/slideLayout1.xml",
            $"<p:sldLayout xmlns:a=\"{A}\" xmlns:r=\"{R}\" xmlns:p=\"{P}\" type=\"blank\">{emptyTree}" +
            "<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");
        Write("ppt/slideLayouts/_rels/slideLayout1.xml.rels", Relationships(("rId1", "slideMaster", "../slideMasters/slideMaster1.xml")));
        Write("ppt/theme/theme1.xml", Theme);
        if (anyNotes)
        {
            Write("ppt/notesMasters/notesMaster1.xml", $"<p:notesMaster xmlns:a=\"{A}\" xmlns:r=\"{R}\" xmlns:p=\"{P}\">{emptyTree}{colourMap}</p:notesMaster>");
            // The notes master gets its own copy of the theme, theme2.xml, and does not share
            // theme1.xml.
            Write("ppt/notesMasters/_rels/notesMaster1.xml.rels", Relationships(("rId1", "theme", "../theme/theme2.xml")));
            Write("ppt/theme/theme2.xml", Theme);
        }
        // Each part below gets an Override. Relationship, other .xml and .jpeg parts fall back to
        // the Defaults, so images need no override.
        const string ct = "application/vnd.openxmlformats-officedocument.presentationml.";
        var overrides = new StringBuilder()
            .Append(Override("/ppt/presentation.xml", ct + "presentation.main+xml"))
            .Append(Override("/ppt/slideMasters/slideMaster1.xml", ct + "slideMaster+xml"))
            .Append(Override("/ppt/slideLayouts/slideLayout1.xml", ct + "slideLayout+xml"))
            .Append(Override("/ppt/theme/theme1.xml", "application/vnd.openxmlformats-officedocument.theme+xml"));
        if (anyNotes)
            overrides.Append(Override("/ppt/notesMasters/notesMaster1.xml", ct + "notesMaster+xml"))
                .Append(Override("/ppt/theme/theme2.xml", "application/vnd.openxmlformats-officedocument.theme+xml"));
        for (var i = 0; i < _slides.Count; i++)
        {
            overrides.Append(Override($"/ppt/slides/slide{i + 1}.xml", ct + "slide+xml"));
            // Follows the numbering AddSlide used and adds a notes override only where that
            // slide's flag is set.
            if (_slides[i]) overrides.Append(Override($"/ppt/notesSlides/notesSlide{i + 1}.xml", ct + "notesSlide+xml"));
        }
        Write("[Content_Types].xml",
            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/>" +
            overrides + "</Types>");
        Write("_rels/.rels", Relationships(("rId1", "officeDocument", "ppt/presentation.xml")));
    }

    /// <summary>
    /// Disposing the archive finishes the zip file. Save must run first, or the package lacks its
    /// presentation parts.
    /// </summary>
    public void Dispose() => _zip.Dispose();

    private void Write(string name, string xml)
    {
        // UTF-8 without a byte order mark, to match the declaration. Disposing the writer flushes
        // it and closes the entry so the next one can be created.
        using var writer = new StreamWriter(_zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false));
        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n");
        writer.Write(xml);
    }

    /// <summary>
    /// Items with a null Id, such as default tuples, are skipped, so callers can leave a
    /// relationship out inline.
    /// </summary>
    private static string Relationships(params (string Id, string Type, string Target)[] items) =>
        "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
        string.Concat(items.Where(i => i.Id is not null)
            .Select(i => $"<Relationship Id=\"{i.Id}\" Type=\"{Rel}{i.Type}\" Target=\"{i.Target}\"/>")) +
        "</Relationships>";

    private static string Override(string part, string type) => $"<Override PartName=\"{part}\" ContentType=\"{type}\"/>";

    /// <summary>
    /// Drops every character below space except tab and newline, since XML 1.0 disallows most of
    /// them. It then escapes &lt;, &gt;, &amp; and both quote marks, so the result works in text
    /// and in attributes.
    /// </summary>
    private static string Xml(string text) =>
        WebUtility.HtmlEncode(new string([.. text.Where(c => c is '\t' or '\n' || c >= ' ')]));

    /// <summary>
    /// A minimal theme whose fill, line, effect and background lists each hold three entries. Line
    /// widths 6350, 12700 and 19050 EMU are 0.5, 1 and 1.5 points.
    /// </summary>
    private const string Theme =
        $"<a:theme xmlns:a=\"{A}\" name=\"Pictures\"><a:themeElements>" +
        "<a:clrScheme name=\"Pictures\"><a:dk1><a:srgbClr val=\"000000\"/></a:dk1><a:lt1><a:srgbClr val=\"FFFFFF\"/></a:lt1>" +
        "<a:dk2><a:srgbClr val=\"44546A\"/></a:dk2><a:lt2><a:srgbClr val=\"E7E6E6\"/></a:lt2>" +
        "<a:accent1><a:srgbClr val=\"4472C4\"/></a:accent1><a:accent2><a:srgbClr val=\"ED7D31\"/></a:accent2>" +
        "<a:accent3><a:srgbClr val=\"A5A5A5\"/></a:accent3><a:accent4><a:srgbClr val=\"FFC000\"/></a:accent4>" +
        "<a:accent5><a:srgbClr val=\"5B9BD5\"/></a:accent5><a:accent6><a:srgbClr val=\"70AD47\"/></a:accent6>" +
        "<a:hlink><a:srgbClr val=\"0563C1\"/></a:hlink><a:folHlink><a:srgbClr val=\"954F72\"/></a:folHlink></a:clrScheme>" +
        "<a:fontScheme name=\"Pictures\"><a:majorFont><a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:majorFont>" +
        "<a:minorFont><a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:minorFont></a:fontScheme>" +
        "<a:fmtScheme name=\"Pictures\">" +
        "<a:fillStyleLst><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:fillStyleLst>" +
        "<a:lnStyleLst><a:ln w=\"6350\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln><a:ln w=\"12700\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln><a:ln w=\"19050\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln></a:lnStyleLst>" +
        "<a:effectStyleLst><a:effectStyle><a:effectLst/></a:effectStyle><a:effectStyle><a:effectLst/></a:effectStyle><a:effectStyle><a:effectLst/></a:effectStyle></a:effectStyleLst>" +
        "<a:bgFillStyleLst><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:bgFillStyleLst>" +
        "</a:fmtScheme></a:themeElements></a:theme>";
}
