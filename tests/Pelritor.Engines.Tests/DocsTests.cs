/*
 * Runs the document engines (OCR, upscaling, HWPX, translation, OFD) on inputs built inside the
 * tests: PNGs drawn with ImageMagick, and DOCX, EPUB and OFD packages written entry by entry into
 * zip files. Engines that need downloaded data get a data folder where Install leaves files and
 * version records as an installer would. The upscaler's program is put first on PATH from the
 * stubs folder. Translation goes to an Ollama-compatible server that OllamaStandIn starts once for
 * the class. Convert gives each step its own work folder and expects exactly one output.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Sockets;
using ImageMagick;
using ImageMagick.Drawing;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Engines.Hwp;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Ocr;
using Pelritor.Engines.Ofd;
using Pelritor.Engines.Translation;
using Pelritor.Engines.Upscale;
using UglyToad.PdfPig;

// The engines keep process-wide state (EngineEnvironment's data folder, PATH, OLLAMA_HOST) that
// these tests set: the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelritor.Engines.Tests;

/// <summary>Starts the Ollama stand-in (stubs/ollama) once, on a free loopback port named by OLLAMA_HOST, with one model pulled.</summary>
public sealed class OllamaStandIn : IDisposable
{
    private readonly Process _server;

    /// <summary>OllamaEndpoint reads OLLAMA_HOST once per process, and any test may be first to ask: set it before all of them.</summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void ChoosePort()
    {
        // Binding to port 0 lets the system pick a free loopback port; the listener is stopped so
        // the server can take that port.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Environment.SetEnvironmentVariable("OLLAMA_HOST", "127.0.0.1:" + port);
    }

    public OllamaStandIn()
    {
        // The port used for the pull comes from OllamaEndpoint.Base, where the engines will send
        // requests; start.Environment begins as a copy of this process's variables, OLLAMA_HOST
        // included.
        var port = OllamaEndpoint.Base.Port;
        var start = new ProcessStartInfo("python3", [Path.Combine(DocsTests.Stubs, "ollama", "ollama"), "serve"]);
        start.Environment["OLLAMA_MODELS"] = Directory.CreateTempSubdirectory("pelritor-ollama-").FullName;
        _server = Process.Start(start)!;
        using var http = new HttpClient();
        // Retries the pull every 100 ms while the server starts. Error statuses are retried too,
        // because EnsureSuccessStatusCode throws the same exception. The first 50 failures, about
        // five seconds, are swallowed; the next one escapes and the fixture fails.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                http.PostAsJsonAsync($"http://127.0.0.1:{port}/api/pull", new { name = "stand-in", stream = false }).GetAwaiter().GetResult().EnsureSuccessStatusCode();
                return;
            }
            catch (HttpRequestException) when (attempt < 50)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }
}

public sealed class DocsTests : IDisposable, IClassFixture<OllamaStandIn>
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pelritor-docs-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    internal static string Stubs { get; } = FindStubs();

    private static string FindStubs([System.Runtime.CompilerServices.CallerFilePath] string source = "")
    {
        // Walks up from the folder of this source file, filled in by CallerFilePath, to the first
        // ancestor holding stubs/ollama, and returns that ancestor's stubs folder.
        for (var folder = new DirectoryInfo(Path.GetDirectoryName(source)!); folder is not null; folder = folder.Parent)
            if (Directory.Exists(Path.Combine(folder.FullName, "stubs", "ollama"))) return Path.Combine(folder.FullName, "stubs");
        // Reached when no ancestor has the folder, which happens when the tests run outside a tree
        // that contains stubs.
        throw new DirectoryNotFoundException("stubs");
    }

    [Fact]
    public async Task PrintedTextBecomesASearchablePdf()
    {
        // The language data is where a download would have left it: Debian's English data, recorded as installed.
        var data = UseDataFolder();
        Install(Path.Combine(data, "engines", "ocr-languages"), "eng", "4.1.0",
            ("eng/eng.traineddata", "/usr/share/tesseract-ocr/5/tessdata/eng.traineddata"));
        var png = Path.Combine(_folder, "scan.png");
        using (var image = new MagickImage(MagickColors.White, 1400, 300))
        {
            // Large black capitals at 96 points on white, marked as 300 DPI, give the OCR clean
            // print to read.
            new Drawables().FontPointSize(96).FillColor(MagickColors.Black).Text(60, 190, "QUIET HARBOR").Draw(image);
            image.Density = new Density(300);
            image.Write(png);
        }

        var pdf = await Convert(new TesseractConverter(), png, "png", "pdf");

        using var document = PdfDocument.Open(pdf);
        // Text from all pages is joined and upper-cased, so the word counts whatever case the
        // recognised layer uses.
        Assert.Contains("HARBOR", string.Join(" ", document.GetPages().Select(p => p.Text)).ToUpperInvariant());
    }

    [Fact]
    public async Task UpscalerEnlargesThroughItsProgram()
    {
        var data = UseDataFolder();
        var model = UpscaleModels.Default;
        // The model's .param and .bin files are installed as two components, each with its own
        // version record.
        Install(Path.Combine(data, "engines", "upscale-models"), model + "-param", "main",
            ($"{model}/{model}.param", Path.Combine(Stubs, "upscayl-bin", "models", model + ".param")));
        Install(Path.Combine(data, "engines", "upscale-models"), model + "-bin", "main",
            ($"{model}/{model}.bin", Path.Combine(Stubs, "upscayl-bin", "models", model + ".bin")));
        // Prepends the stubs' upscayl-bin folder to PATH, so a program there is found before any
        // other copy.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Stubs, "upscayl-bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        EngineEnvironment.ForgetSystemCopies();
        var png = Path.Combine(_folder, "small.png");
        // An 8 by 6 image saved as a PNG with 16 bits per channel.
        using (var image = new MagickImage(MagickColors.Orange, 8, 6)) image.Write(png, MagickFormat.Png48);

        var output = await Convert(new UpscalerConverter(), png, "png", "png", preset => preset.Upscale = new UpscaleOptions { Enabled = true, Scale = 2 });

        using var upscaled = new MagickImage(output);
        // Scale 2 doubles both sides: 8 by 6 becomes 16 by 12.
        Assert.Equal((16u, 12u), (upscaled.Width, upscaled.Height));
    }

    [Fact]
    public async Task WordEquationBecomesAnHwpScript()
    {
        var docx = Docx("<w:p><m:oMath><m:f><m:num><m:r><m:t>a</m:t></m:r></m:num><m:den><m:r><m:t>b</m:t></m:r></m:den></m:f></m:oMath></w:p>");

        var hwpx = await Convert(new HwpxConverter(), docx, "docx", "hwpx");

        using var zip = ZipFile.OpenRead(hwpx);
        using var section = new StreamReader(zip.GetEntry("Contents/section0.xml")!.Open());
        // The Word fraction with numerator a and denominator b is stored in the HWPX section as
        // equation script text.
        Assert.Contains("<hp:script>{{a} over {b}}</hp:script>", section.ReadToEnd());
    }

    [Fact]
    public async Task WordDocumentIsTranslatedKeepingItsTable()
    {
        var docx = Docx("<w:p><w:pPr><w:pStyle w:val=\"Heading1\"/></w:pPr><w:r><w:t>Harbor report</w:t></w:r></w:p>" +
            "<w:tbl><w:tr><w:tc><w:p><w:r><w:t>quiet</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>boats</w:t></w:r></w:p></w:tc></w:tr></w:tbl>");

        var output = await Convert(new TranslatorConverter(), docx, "docx", "docx", Spanish);

        var body = Entry(output, "word/document.xml");
        Assert.Contains("Heading1", body);
        // The server used here answers with the letters of each word reversed, so Harbor report
        // comes back as robraH troper, and the Heading1 style survives.
        Assert.Contains(">robraH troper<", body);
        // Both cells are translated and stay inside the table, in their order.
        Assert.Matches("<w:tbl>.*>teiuq<.*>staob<.*</w:tbl>", body);
    }

    [Fact]
    public async Task SubtitlesAreTranslatedKeepingTheirTimes()
    {
        var srt = Path.Combine(_folder, "talk.srt");
        File.WriteAllText(srt, "1\r\n00:00:01,000 --> 00:00:02,500\r\nGood morning\r\n\r\n2\r\n00:00:03,000 --> 00:00:04,000\r\nSee you\r\n");

        var output = File.ReadAllText(await Convert(new TranslatorConverter(), srt, "srt", "srt", Spanish));

        Assert.Contains("00:00:01,000 --> 00:00:02,500", output);
        Assert.Contains("dooG gninrom", output);
        Assert.Contains("00:00:03,000 --> 00:00:04,000", output);
        Assert.Contains("eeS uoy", output);
    }

    [Fact]
    public async Task EpubStaysAnEpubWithItsChapters()
    {
        var epub = Path.Combine(_folder, "book.epub");
        using (var zip = ZipFile.Open(epub, ZipArchiveMode.Create))
        {
            // The mimetype entry is written first, as the EPUB container format requires.
            Add(zip, "mimetype", "application/epub+zip");
            Add(zip, "META-INF/container.xml", "<?xml version=\"1.0\"?><container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"OPS/book.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles></container>");
            Add(zip, "OPS/book.opf", "<?xml version=\"1.0\"?><package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\"><metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\"><dc:title>Sea tales</dc:title><dc:language>en</dc:language></metadata>" +
                "<manifest><item id=\"a\" href=\"one.xhtml\" media-type=\"application/xhtml+xml\"/><item id=\"b\" href=\"two.xhtml\" media-type=\"application/xhtml+xml\"/></manifest><spine><itemref idref=\"a\"/><itemref idref=\"b\"/></spine></package>");
            Add(zip, "OPS/one.xhtml", "<html xmlns=\"http://www.w3.org/1999/xhtml\"><body><h1>First tide</h1><p>Calm water</p></body></html>");
            Add(zip, "OPS/two.xhtml", "<html xmlns=\"http://www.w3.org/1999/xhtml\"><body><h1>Second tide</h1><p>Rough water</p></body></html>");
        }

        var output = await Convert(new TranslatorConverter(), epub, "epub", "epub", Spanish);

        using var book = ZipFile.OpenRead(output);
        // The output has its own layout: chapters under OEBPS with names starting ch, and the
        // package at OEBPS/content.opf instead of the source's OPS/book.opf.
        var chapters = book.Entries.Where(e => e.FullName.StartsWith("OEBPS/ch", StringComparison.Ordinal)).Select(e => Entry(output, e.FullName)).ToList();
        Assert.Equal(2, chapters.Count);
        Assert.Contains("tsriF edit", chapters[0]);
        Assert.Contains("hguoR retaw", chapters[1]);
        Assert.Contains("<dc:title>aeS selat</dc:title>", Entry(output, "OEBPS/content.opf"));
    }

    [Fact]
    public async Task MarkdownBecomesAWordDocument()
    {
        var md = Path.Combine(_folder, "notes.md");
        File.WriteAllText(md, "# Tide notes\n\nThe *calm* hour.\n");

        var output = await Convert(new TranslatorConverter(), md, "md", "docx", Spanish);

        var body = Entry(output, "word/document.xml");
        // The # heading becomes the Heading1 style, and *calm* becomes italic text translated to
        // mlac.
        Assert.Contains("<w:pStyle w:val=\"Heading1\"/>", body);
        Assert.Contains("<w:i/>", body);
        Assert.Contains("mlac", body);
    }

    [Fact]
    public async Task OfdPageBecomesAWordDocument()
    {
        var ofd = Path.Combine(_folder, "invoice.ofd");
        using (var zip = ZipFile.Open(ofd, ZipArchiveMode.Create))
        {
            // OFD.xml points to the document, which gives one page with a 210 by 297 physical box
            // and a public font resource.
            Add(zip, "OFD.xml", "<ofd:OFD xmlns:ofd=\"http://www.ofdspec.org/2016\" Version=\"1.0\"><ofd:DocBody><ofd:DocInfo><ofd:DocID>1</ofd:DocID></ofd:DocInfo><ofd:DocRoot>Doc_0/Document.xml</ofd:DocRoot></ofd:DocBody></ofd:OFD>");
            Add(zip, "Doc_0/Document.xml", "<ofd:Document xmlns:ofd=\"http://www.ofdspec.org/2016\"><ofd:CommonData><ofd:MaxUnitID>10</ofd:MaxUnitID><ofd:PageArea><ofd:PhysicalBox>0 0 210 297</ofd:PhysicalBox></ofd:PageArea><ofd:PublicRes>PublicRes.xml</ofd:PublicRes></ofd:CommonData>" +
                "<ofd:Pages><ofd:Page ID=\"1\" BaseLoc=\"Pages/Page_0/Content.xml\"/></ofd:Pages></ofd:Document>");
            Add(zip, "Doc_0/PublicRes.xml", "<ofd:Res xmlns:ofd=\"http://www.ofdspec.org/2016\" BaseLoc=\"Res\"><ofd:Fonts><ofd:Font ID=\"2\" FontName=\"SimSun\"/></ofd:Fonts></ofd:Res>");
            Add(zip, "Doc_0/Pages/Page_0/Content.xml", "<ofd:Page xmlns:ofd=\"http://www.ofdspec.org/2016\"><ofd:Content><ofd:Layer ID=\"3\">" +
                "<ofd:TextObject ID=\"4\" Boundary=\"20 20 100 10\" Font=\"2\" Size=\"5\"><ofd:TextCode X=\"0\" Y=\"5\" DeltaX=\"g 7 2.5\">Harbour</ofd:TextCode></ofd:TextObject>" +
                "<ofd:TextObject ID=\"5\" Boundary=\"20 40 100 10\" Font=\"2\" Size=\"5\"><ofd:TextCode X=\"0\" Y=\"5\" DeltaX=\"g 3 2.5\">dues</ofd:TextCode></ofd:TextObject>" +
                "</ofd:Layer></ofd:Content></ofd:Page>");
        }

        var docx = await Convert(new OfdConverter(), ofd, "ofd", "docx");

        var body = Entry(docx, "word/document.xml");
        // The two text objects, at y 20 and 40, end up in separate paragraphs in page order.
        Assert.Matches("Harbour</w:t>.*</w:p>.*dues</w:t>", body);
    }

    [Fact]
    public async Task OfdSealInsideASignatureIsKept()
    {
        const string ns = "xmlns:ofd=\"http://www.ofdspec.org/2016\"";
        using var red = new MagickImage(MagickColors.Red, 8, 8);
        // Der puts a tag, then 0x82 and a two-byte length, high byte first, in front of the body,
        // so bodies of up to 65535 bytes fit.
        static byte[] Der(byte tag, byte[] body) => [tag, 0x82, (byte)(body.Length >> 8), (byte)body.Length, .. body];
        var ofd = Path.Combine(_folder, "sealed.ofd");
        using (var zip = ZipFile.Open(ofd, ZipArchiveMode.Create))
        {
            Add(zip, "OFD.xml", $"<ofd:OFD {ns}><ofd:DocBody><ofd:DocRoot>Doc_0/Document.xml</ofd:DocRoot><ofd:Signatures>Doc_0/Signs/Signatures.xml</ofd:Signatures></ofd:DocBody></ofd:OFD>");
            Add(zip, "Doc_0/Document.xml", $"<ofd:Document {ns}><ofd:CommonData><ofd:PageArea><ofd:PhysicalBox>0 0 210 297</ofd:PhysicalBox></ofd:PageArea></ofd:CommonData><ofd:Pages><ofd:Page ID=\"1\" BaseLoc=\"Pages/Page_0/Content.xml\"/></ofd:Pages></ofd:Document>");
            Add(zip, "Doc_0/Pages/Page_0/Content.xml", $"<ofd:Page {ns}><ofd:Content/></ofd:Page>");
            Add(zip, "Doc_0/Signs/Signatures.xml", $"<ofd:Signatures {ns}><ofd:Signature ID=\"1\" BaseLoc=\"Sign_0/Signature.xml\"/></ofd:Signatures>");
            Add(zip, "Doc_0/Signs/Sign_0/Signature.xml", $"<ofd:Signature {ns}><ofd:SignedInfo><ofd:StampAnnot ID=\"1\" PageRef=\"1\" Boundary=\"100 100 40 40\"/></ofd:SignedInfo><ofd:SignedValue>SignedValue.dat</ofd:SignedValue></ofd:Signature>");
            using var value = zip.CreateEntry("Doc_0/Signs/Sign_0/SignedValue.dat").Open();
            // The seal's 8 by 8 red PNG, nested three layers deep, becomes the signed value of the
            // stamp annotation on page 1.
            value.Write(Der(0x30, Der(0xA0, Der(0x04, red.ToByteArray(MagickFormat.Png)))));
        }

        var docx = await Convert(new OfdConverter(), ofd, "ofd", "docx");

        using var archive = ZipFile.OpenRead(docx);
        // The seal picture is carried into the Word file as a media part.
        Assert.Contains(archive.Entries, entry => entry.FullName.StartsWith("word/media/", StringComparison.Ordinal));
    }

    private static void Spanish(Preset preset) => preset.Translate = new TranslateOptions { Enabled = true, TargetLanguage = "es" };

    private string UseDataFolder()
    {
        var data = Path.Combine(_folder, "data");
        // Only the constructor's effect is wanted: it sets the engines' process-wide data folder.
        _ = new EngineEnvironment(data);
        return data;
    }

    /// <summary>Leaves a component as the engine installer would after a download: the file and its version record.</summary>
    private static void Install(string root, string component, string version, (string Target, string Source) file)
    {
        // The copy overwrites an existing file, so the same component can be installed again in a
        // later test.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, file.Target))!);
        File.Copy(file.Source, Path.Combine(root, file.Target), true);
        Directory.CreateDirectory(Path.Combine(root, ".installed"));
        File.WriteAllText(Path.Combine(root, ".installed", component), version);
    }

    private string Docx(string body)
    {
        var path = Path.Combine(_folder, "source.docx");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        Add(zip, "[Content_Types].xml", "<?xml version=\"1.0\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
        // Wraps the body in a minimal package: content types and a document.xml that declares the
        // w and m namespaces.
        Add(zip, "word/document.xml", "<?xml version=\"1.0\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:m=\"http://schemas.openxmlformats.org/officeDocument/2006/math\"><w:body>" + body + "</w:body></w:document>");
        return path;
    }

    private static void Add(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }

    private static string Entry(string zip, string name)
    {
        using var archive = ZipFile.OpenRead(zip);
        using var reader = new StreamReader(archive.GetEntry(name)!.Open());
        return reader.ReadToEnd();
    }

    private async Task<string> Convert(IConverter converter, string input, string from, string to, Action<Preset>? setup = null)
    {
        var preset = new Preset { TargetFormat = to };
        setup?.Invoke(preset);
        // Each conversion gets a new work folder under a six-character random name, even when one
        // test runs several steps.
        var work = Path.Combine(_folder, "work-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(work);
        var step = new ConversionStep(input, from, to, preset,
            new FolderOutput(_folder, Path.GetFileNameWithoutExtension(input) + "-" + from), work);
        var outputs = await converter.ConvertAsync(step, new Progress<double>(), CancellationToken.None);
        return Assert.Single(outputs);
    }
}
