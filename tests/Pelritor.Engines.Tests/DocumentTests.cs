/*
 * Runs the document, archive, metadata and route-planning engines end to end on real files built
 * in a temporary folder that belongs to one test instance. Most tests make their input there with
 * PdfSharp, Magick.NET or raw zip and tar writers, send it through one converter with the private
 * Convert helper, and then reopen the output with a separate reader such as PdfPig, PdfSharp's
 * import mode, DiscUtils or ExifTool. Convert gives every call its own output folder but a shared
 * "work" folder. Refusal tests expect ConversionRefusedException and check only its ErrorKey.
 * Dispose deletes the whole folder.
 */
using System.IO.Compression;
using System.Text;
using DiscUtils.Iso9660;
using ImageMagick;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Engines.Archives;
using Pelritor.Engines.Email;
using Pelritor.Engines.Metadata;
using Pelritor.Engines.Office;
using Pelritor.Engines.Pdf;
using Pelritor.Engines.Text;

namespace Pelritor.Engines.Tests;

public sealed class DocumentTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own folder with a
    /// random suffix after the prefix.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pelritor-documents-").FullName;

    /// <summary>
    /// The delete has to be recursive because tests leave nested out-*, work, engine and extracted
    /// folders behind.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task MergingTwoPdfsKeepsEveryPage()
    {
        var first = BlankPdf("first.pdf", 2);
        var second = BlankPdf("second.pdf", 3);
        var merged = Path.Combine(_folder, "merged.pdf");
        var preset = new Preset { TargetFormat = "pdf" };
        // With SourceBookmarks on, the outline count asserted below is one entry per source file
        // (2), not one per page (5).
        preset.Pdf.MergeIntoSingle = true;
        preset.Pdf.SourceBookmarks = true;

        // Merging takes a list of inputs and an explicit output path, so it calls CombineAsync
        // directly instead of going through Convert.
        await new PdfSharpConverter().CombineAsync([first, second], merged, "pdf", preset, _folder, null, CancellationToken.None);

        using var document = PdfReader.Open(merged, PdfDocumentOpenMode.Import);
        // 2 pages from the first file plus 3 from the second gives 5.
        Assert.Equal(5, document.PageCount);
        Assert.Equal(2, document.Outlines.Count);
    }

    [Fact]
    public async Task CompressingAPdfWithPicturesShrinksIt()
    {
        var input = Path.Combine(_folder, "pictures.pdf");
        using (var document = new PdfDocument())
        {
            // The "plasma:" pseudo-image is noisy and compresses poorly, so the embedded picture
            // is large and any real shrink can be measured.
            using var picture = new MagickImage("plasma:", 1600, 1600);
            // Png24 is lossless, so the source PDF keeps the full 1600×1600 pixel data even though
            // the picture is drawn only 144 points (2 inches) wide.
            using var png = new MemoryStream(picture.ToByteArray(MagickFormat.Png24));
            using var image = XImage.FromStream(png);
            var page = document.AddPage();
            using (var graphics = XGraphics.FromPdfPage(page))
                graphics.DrawImage(image, 72, 72, 144, 144);
            document.Save(input);
        }
        var preset = new Preset { TargetFormat = "pdf" };
        preset.Pdf.Compression = PdfCompression.Strong;

        var outputs = await Convert(new PdfSharpConverter(), input, "pdf", "pdf", preset);

        // The output must be under a quarter of the input size: for example, a 4 MB input must
        // come out below 1 MB.
        Assert.True(new FileInfo(outputs.Single()).Length < new FileInfo(input).Length / 4);
        using var result = PdfReader.Open(outputs.Single(), PdfDocumentOpenMode.Import);
        // The page count confirms that compression kept the single page.
        Assert.Equal(1, result.PageCount);
    }

    [Fact]
    public async Task SplittingByAPageRangeWritesOneFilePerPage()
    {
        var input = BlankPdf("five.pdf", 5);
        var preset = new Preset { TargetFormat = "pdf" };
        // Page numbers start at 1, so "2-3" picks the second and third of the five pages.
        preset.Pdf.PageRange = "2-3";
        preset.Pdf.SplitPages = true;

        var outputs = await Convert(new PdfSharpConverter(), input, "pdf", "pdf", preset);

        // Each page file is named by FolderOutput as the source stem plus the "_p<n>" suffix the
        // converter asks for.
        Assert.Equal(["five_p2.pdf", "five_p3.pdf"], outputs.Select(Path.GetFileName));
        Assert.All(outputs, output => Assert.Equal(1, PdfPageTools.PageCount(output)));
    }

    [Fact]
    public async Task EveryPdfPageBecomesASlide()
    {
        var input = BlankPdf("deck.pdf", 2);

        var outputs = await Convert(new PdfSlidesConverter(), input, "pdf", "pptx", new Preset { TargetFormat = "pptx" });

        using var deck = ZipFile.OpenRead(outputs.Single());
        // The prefix matches slide1.xml and slide2.xml but not their relationship parts, which sit
        // under ppt/slides/_rels; with two media entries as well, this checks one picture per page
        // on its own slide.
        Assert.Equal(2, deck.Entries.Count(e => e.FullName.StartsWith("ppt/slides/slide", StringComparison.Ordinal)));
        Assert.Equal(2, deck.Entries.Count(e => e.FullName.StartsWith("ppt/media/", StringComparison.Ordinal)));
    }

    [Fact]
    public async Task ADocxBecomesAPdfThroughLibreOffice()
    {
        var input = Path.Combine(_folder, "letter.docx");
        // Builds the smallest package a reader accepts as a Word document: content types, a
        // package relationship to the main part, and a body with one paragraph.
        using (var zip = ZipFile.Open(input, ZipArchiveMode.Create))
        {
            // The content types part declares defaults for the rels and xml extensions and
            // overrides the main part's type; without it the zip is not recognised as a Word
            // document.
            Entry(zip, "[Content_Types].xml", """<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types"><Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/><Default Extension="xml" ContentType="application/xml"/><Override PartName="/word/document.xml" ContentType="application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"/></Types>""");
            Entry(zip, "_rels/.rels", """<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships"><Relationship Id="rId1" Type="http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/></Relationships>""");
            Entry(zip, "word/document.xml", """<w:document xmlns:w="http://schemas.openxmlformats.org/wordprocessingml/2006/main"><w:body><w:p><w:r><w:t>Quarterly letter</w:t></w:r></w:p></w:body></w:document>""");
        }

        // This depends on the office suite behind LibreOfficeConverter being installed on the
        // machine.
        var outputs = await Convert(new LibreOfficeConverter(), input, "docx", "pdf", new Preset { TargetFormat = "pdf" });

        Assert.Contains("Quarterly letter", PdfText(outputs.Single()));
    }

    [Fact]
    public async Task ATableInAPdfBecomesCsv()
    {
        // PDF coordinates start at the bottom left, so the title at Y 720 sits above the rows at
        // 680, 660 and 640, and the two columns line up at X 72 and 250.
        var input = TextPdf("table.pdf",
            (72, 720, "Invoice overview"),
            (72, 680, "Item"), (250, 680, "Amount"),
            (72, 660, "Paper"), (250, 660, "12.50"),
            (72, 640, "Ink"), (250, 640, "3"));

        var outputs = await Convert(new PdfTablesConverter(), input, "pdf", "csv", new Preset { TargetFormat = "csv" });

        // The expected CSV has no title line, so only the aligned two-column rows count as the
        // table; rows end in CRLF and values such as "3" stay as written, and TrimStart drops a
        // UTF-8 byte order mark if the writer added one.
        Assert.Equal("Item,Amount\r\nPaper,12.50\r\nInk,3\r\n", File.ReadAllText(outputs.Single()).TrimStart('\uFEFF'));
    }

    [Fact]
    public async Task ATableInAWebPageBecomesASheet()
    {
        var input = Path.Combine(_folder, "prices.html");
        File.WriteAllText(input, "<html><body><p>Prices</p><table><tr><th>Item</th><th>Price</th></tr>" +
            "<tr><td>Tea</td><td>2.50</td></tr></table></body></html>");

        var outputs = await Convert(new DocumentTablesConverter(), input, "html", "csv", new Preset { TargetFormat = "csv" });

        // The "Prices" paragraph outside the table must not appear; the th header row becomes the
        // first CSV line.
        Assert.Equal("Item,Price\r\nTea,2.50\r\n", File.ReadAllText(outputs.Single()).TrimStart('\uFEFF'));
    }

    [Fact]
    public async Task AnEmlBecomesAPdf()
    {
        var input = Path.Combine(_folder, "note.eml");
        // The HTML body carries both an onclick handler and a script that writes text, so the
        // output can show whether active content was rendered.
        File.WriteAllText(input, "From: Ann <ann@example.org>\r\nTo: Bob <bob@example.org>\r\nSubject: Lunch plans\r\n" +
            "MIME-Version: 1.0\r\nContent-Type: text/html; charset=utf-8\r\n\r\n" +
            "<p onclick=\"alert(1)\">Meet at noon<script>document.write('hidden')</script></p>\r\n");

        // The planner chooses among the three converters given; the expected route is eml to html,
        // then html to pdf, which makes the From values "eml" and "html".
        var route = new RoutePlanner([new PdfSharpConverter(), new EmlConverter(), new WeasyPrintConverter()]).Plan("eml", "pdf");
        Assert.Equal(["eml", "html"], route!.Steps.Select(step => step.From));
        var pdf = input;
        // Each step's single output becomes the input of the next step, so pdf ends up as the last
        // step's file.
        foreach (var step in route.Steps)
            pdf = (await Convert(step.Converter, pdf, step.From, step.To, new Preset { TargetFormat = "pdf" })).Single();

        var text = PdfText(pdf);
        Assert.Contains("Lunch plans", text);
        Assert.Contains("Meet at noon", text);
        // The subject header must appear in the PDF, but the text written by the script must not.
        Assert.DoesNotContain("hidden", text);
    }

    [Fact]
    public async Task PlainTextBecomesAPdfHoldingItsText()
    {
        var input = Path.Combine(_folder, "notes.txt");
        File.WriteAllText(input, "Ferry leaves at nine\nBring the tickets\n");

        // No converter is named here; the route from "txt" to the preset's target is planned and
        // run inside the work folder.
        var pdf = await PlannedRoute.ConvertAsync(input, "txt", new Preset { TargetFormat = "pdf" }, _folder);

        Assert.Contains("Bring the tickets", PdfText(pdf));
    }

    [Fact]
    public async Task APictureOfWordsReadWithOcrBecomesText()
    {
        // English data where a download would have left it: Debian's, recorded as installed.
        var languages = Directory.CreateDirectory(Path.Combine(_folder, "engines", "ocr-languages", "eng")).Parent!.FullName;
        // The language data is laid out as ocr-languages/eng/eng.traineddata under the engine
        // folder, so the test fails if that system file is missing.
        File.Copy("/usr/share/tesseract-ocr/5/tessdata/eng.traineddata", Path.Combine(languages, "eng", "eng.traineddata"));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(languages, ".installed")).FullName, "eng"), "4.1.0");
        var scan = Path.Combine(_folder, "scan.png");
        using (var image = new MagickImage(MagickColors.White, 1400, 300))
        {
            // Black 96-point text on a 1400×300 white canvas, with its baseline at y 190, so the
            // words fit inside the picture.
            new ImageMagick.Drawing.Drawables().FontPointSize(96).FillColor(MagickColors.Black).Text(60, 190, "QUIET HARBOR").Draw(image);
            // Storing 300 DPI in the file gives the OCR step a resolution for the scan.
            image.Density = new Density(300);
            image.Write(scan);
        }
        var preset = new Preset { TargetFormat = "txt" };
        preset.Pdf.Ocr = true;
        preset.Pdf.OcrLanguage = "eng";

        // The ocr flag opts the route into OCR; the language comes from preset.Pdf.OcrLanguage.
        var text = await PlannedRoute.ConvertAsync(scan, "png", preset, _folder, ocr: true);

        // The check is on one word after uppercasing, so a misread of "QUIET" or a change of case
        // does not fail the test.
        Assert.Contains("HARBOR", File.ReadAllText(text).ToUpperInvariant());
    }

    [Fact]
    public async Task AFolderBecomesAnIso()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_folder, "disc")).FullName;
        Directory.CreateDirectory(Path.Combine(folder, "docs"));
        File.WriteAllText(Path.Combine(folder, "docs", "readme.txt"), "hello disc");

        var outputs = await Convert(new FolderIsoConverter(), folder, "folder", "iso", new Preset { TargetFormat = "iso" });

        using var stream = File.OpenRead(outputs.Single());
        // Reading the Joliet names keeps the file names as written rather than in the plain ISO
        // 9660 form.
        using var reader = new CDReader(stream, joliet: true);
        // DiscUtils paths use backslash separators whatever the host system.
        using var file = reader.OpenFile(@"docs\readme.txt", FileMode.Open);
        Assert.Equal("hello disc", new StreamReader(file).ReadToEnd());
    }

    [Fact]
    public async Task MetadataIsWrittenAndReadBack()
    {
        var input = Path.Combine(_folder, "photo.jpg");
        using (var picture = new MagickImage(MagickColors.SteelBlue, 32, 32))
            picture.Write(input, MagickFormat.Jpeg);
        var preset = new Preset { TargetFormat = "jpg" };
        preset.Metadata = new MetadataEdits();
        // Set maps a tag name to a list of values; one value is written here.
        preset.Metadata.Set["XMP-dc:Title"] = ["Harbour at dawn"];

        var converter = new ExifToolConverter();
        // The test fails early with a clear assertion if ExifTool cannot be found, instead of
        // failing inside the conversion.
        Assert.True(converter.GetStatus().IsAvailable);
        var outputs = await Convert(converter, input, "jpg", "jpg", preset);

        // The ! is justified because availability was asserted above; the fields are read back
        // from the output file, not from the input.
        var fields = await ExifTool.ReadAsync(ExifTool.Locate()!, outputs.Single());
        Assert.Equal("Harbour at dawn", fields.Single(f => f.Key == "XMP-dc:Title").Value);
    }

    [Fact]
    public async Task AnIptcCaptionBeyondLatin1IsWrittenWhenAllElseGoes()
    {
        var input = Path.Combine(_folder, "harbour.jpg");
        using (var picture = new MagickImage(MagickColors.SteelBlue, 32, 32))
            picture.Write(input, MagickFormat.Jpeg);
        // RemoveAll strips existing metadata while Set still writes the caption, so the new value
        // has to survive the removal.
        var preset = new Preset { TargetFormat = "jpg", Metadata = new MetadataEdits { RemoveAll = true } };
        // "Ō" lies outside Latin-1, so the caption only reads back unchanged if it is stored in an
        // encoding that can hold it.
        preset.Metadata.Set["IPTC:Caption-Abstract"] = ["Ōsaka harbour"];

        var outputs = await Convert(new ExifToolConverter(), input, "jpg", "jpg", preset);

        var fields = await ExifTool.ReadAsync(ExifTool.Locate()!, outputs.Single());
        Assert.Equal("Ōsaka harbour", fields.Single(f => f.Key == "IPTC:Caption-Abstract").Value);
    }

    [Fact]
    public async Task APdfOpenedOnlyByPasswordIsRefused()
    {
        var preset = new Preset { TargetFormat = "pdf" };
        preset.Pdf.Password = "secret";
        // The first conversion produces the password-protected copy that the second call then has
        // to open.
        var locked = (await Convert(new PdfSharpConverter(), BlankPdf("locked.pdf", 2), "pdf", "pdf", preset)).Single();

        // Opening the locked file without a password in the preset must be refused, not passed
        // through or left to fail some other way.
        var refused = await Assert.ThrowsAsync<ConversionRefusedException>(
            () => Convert(new PdfSharpConverter(), locked, "pdf", "pdf", new Preset { TargetFormat = "pdf" }));
        Assert.Equal("error.pdf_password", refused.ErrorKey);
    }

    [Fact]
    public async Task APdfWithoutTablesIsRefused()
    {
        // A single line of prose gives the table extractor nothing to find.
        var input = TextPdf("prose.pdf", (72, 720, "Just one line of prose"));

        var refused = await Assert.ThrowsAsync<ConversionRefusedException>(
            () => Convert(new PdfTablesConverter(), input, "pdf", "csv", new Preset { TargetFormat = "csv" }));
        Assert.Equal("error.pdf_no_tables", refused.ErrorKey);
    }

    [Fact]
    public async Task AFolderPackedAndUnpackedComesBackWhole()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_folder, "pack")).FullName;
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "kept");

        var zip = (await Convert(new SevenZipConverter(), folder, "folder", "zip", new Preset { TargetFormat = "zip" })).Single();
        // Unpacking to "folder" returns the folder's path as the single output, which the check
        // below opens.
        var unpacked = (await Convert(new SevenZipConverter(), zip, "zip", "folder", new Preset { TargetFormat = "folder" })).Single();

        Assert.Equal("kept", File.ReadAllText(Path.Combine(unpacked, "notes.txt")));
    }

    [Fact]
    public async Task AnArchiveHoldingALinkIsRefused()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_folder, "linked")).FullName;
        // The link points at an absolute path outside the folder being archived.
        File.CreateSymbolicLink(Path.Combine(folder, "passwd"), "/etc/passwd");
        var tar = Path.Combine(_folder, "linked.tar");
        using (var stream = File.Create(tar))
            System.Formats.Tar.TarFile.CreateFromDirectory(folder, stream, includeBaseDirectory: false);

        var refused = await Assert.ThrowsAsync<ConversionRefusedException>(
            () => Convert(new SevenZipConverter(), tar, "tar", "folder", new Preset { TargetFormat = "folder" }));
        Assert.Equal("error.archive_link", refused.ErrorKey);
    }

    private async Task<IReadOnlyList<string>> Convert(IConverter converter, string input, string from, string to, Preset preset)
    {
        // The first six hex digits of a GUID in "N" form name a fresh output folder per call, so
        // outputs from different calls never collide.
        var output = Directory.CreateDirectory(Path.Combine(_folder, "out-" + Guid.NewGuid().ToString("N")[..6])).FullName;
        // Outputs are named after the input's stem; CreateDirectory on "work" does nothing if it
        // already exists, so every call shares that folder.
        var step = new ConversionStep(input, from, to, preset, new FolderOutput(output, Path.GetFileNameWithoutExtension(input)),
            Directory.CreateDirectory(Path.Combine(_folder, "work")).FullName);
        // A Progress with no handler simply ignores the converter's reports.
        return await converter.ConvertAsync(step, new Progress<double>(), CancellationToken.None);
    }

    private string BlankPdf(string name, int pages)
    {
        var path = Path.Combine(_folder, name);
        using var document = new PdfDocument();
        for (var i = 0; i < pages; i++)
            document.AddPage();
        document.Save(path);
        return path;
    }

    /// <summary>A one-page PDF with each text drawn at its place in Helvetica, which needs no font file.</summary>
    private string TextPdf(string name, params (int X, int Y, string Text)[] texts)
    {
        var path = Path.Combine(_folder, name);
        using var document = new PdfDocument();
        var page = document.AddPage();
        // Helvetica is one of the standard Type 1 fonts, so the dictionary needs no embedded font
        // program; it is added as an indirect object so its reference can be used.
        var font = new PdfDictionary(document);
        font.Elements.SetName("/Type", "/Font");
        font.Elements.SetName("/Subtype", "/Type1");
        font.Elements.SetName("/BaseFont", "/Helvetica");
        document.Internals.AddObject(font);
        var fonts = new PdfDictionary(document);
        fonts.Elements["/F1"] = font.Reference;
        // The page's resources map the name /F1, used in the content stream, to that font.
        page.Resources.Elements["/Font"] = fonts;
        var content = new PdfDictionary(document);
        // Each text becomes BT, Tf selecting /F1 at 12 points, Td moving to X,Y, Tj showing the
        // string, and ET; the strings go in unescaped and as ASCII, so they must not contain
        // parentheses, backslashes or non-ASCII characters.
        content.CreateStream(Encoding.ASCII.GetBytes(string.Concat(texts.Select(t => $"BT /F1 12 Tf {t.X} {t.Y} Td ({t.Text}) Tj ET\n"))));
        document.Internals.AddObject(content);
        // This replaces whatever /Contents the new page had with the stream built above.
        page.Elements["/Contents"] = content.Reference;
        document.Save(path);
        return path;
    }

    private static string PdfText(string path)
    {
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
        // Text from all pages is joined with newlines, so a match can be found on any page.
        return string.Join("\n", pdf.GetPages().Select(p => UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(p, false)));
    }

    private static void Entry(ZipArchive zip, string name, string text)
    {
        // StreamWriter writes UTF-8 without a byte order mark by default; disposing it flushes the
        // text and closes the entry.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }
}
