using System.Xml.Linq;
using Pelritor.Engines.Hwp.Hwpx;

namespace Pelritor.Engines.Ofd;

/// <summary>
/// Reads an OFD (GB/T 33190) into the document model. OFD is fixed layout - every glyph placed on the page in
/// millimetres - so the reader gathers each page's text fragments, rules, shades and pictures (templates and
/// seals included) and rebuilds paragraphs, ruled tables and placed pictures from where they sit.
/// </summary>
internal sealed partial class OfdReader
{
    /// <summary>HWP units (1/7200 inch) per millimetre.</summary>
    private const double MmToUnit = 7200 / 25.4;

    private const int MaxPages = 2000;
    private const int MaxPictures = 500;
    private const long MaxPicturePixels = 100_000_000;
    private const int MaxStamps = 100_000;
    private const int MaxSignatures = 32;
    private const long MaxSignedValueBytes = 16L << 20;
    private const long MaxSealPackageBytes = 16L << 20;
    private const int MaxSealObjects = 20_000;
    private const int MaxFragmentsPerPage = 200_000;
    private const int MaxSegments = 200_000;
    private const int MaxDepth = 32;
    private const double MaxMargin = 60;

    /// <summary>Baselines closer than this many font sizes are no new line of a paragraph (they overprint).</summary>
    private const double RuleGap = 0.8;

    /// <summary>The size of text whose object names none: 10.5 pt in millimetres.</summary>
    private const double DefaultSize = 3.7042;

    /// <summary>Pixels per millimetre a seal is drawn at.</summary>
    private const float SealScale = 8;

    private readonly OfdPackage _package;
    private readonly bool _ownsPackage;
    private readonly string _mediaFolder;
    private readonly Dictionary<string, string?> _extracted = [];

    public OfdReader(string path, string mediaFolder)
        : this(new OfdPackage(path), mediaFolder) => _ownsPackage = true;

    public OfdReader(OfdPackage package, string mediaFolder)
    {
        _package = package;
        _mediaFolder = mediaFolder;
    }

    /// <summary>Reads the first document of the package.</summary>
    public HDocument Read()
    {
        try
        {
            var ofd = _package.LoadXml("OFD.xml")?.Root ?? throw new InvalidDataException("The OFD has no OFD.xml.");
            var docRoot = OfdPackage.Resolve("", Child(Child(ofd, "DocBody"), "DocRoot")?.Value);
            var document = docRoot is null ? null : _package.LoadXml(docRoot)?.Root;
            if (document is null) throw new InvalidDataException("The OFD names no document.");

            var documentDir = OfdPackage.DirName(docRoot!);
            var common = Child(document, "CommonData");
            var resources = new Resources(null);
            foreach (var path in Children(common, "PublicRes").Concat(Children(common, "DocumentRes")))
                LoadRes(resources, OfdPackage.Resolve(documentDir, path.Value), documentDir);

            var templates = Children(common, "TemplatePage")
                .Where(t => Attr(t, "ID") is not null && Attr(t, "BaseLoc") is not null)
                .GroupBy(t => Attr(t, "ID")!)
                .ToDictionary(g => g.Key, g => PagePath(documentDir, Attr(g.First(), "BaseLoc")));
            var defaultArea = PageArea(Child(common, "PageArea")) ?? (210, 297);

            var pages = new List<PageContent>();
            foreach (var pageRef in Children(Child(document, "Pages"), "Page").Take(MaxPages))
            {
                var pagePath = PagePath(documentDir, Attr(pageRef, "BaseLoc"));
                if (pagePath is null || _package.LoadXml(pagePath)?.Root is not { } pageXml) continue;
                var pageRes = PageResources(pageXml, pagePath, documentDir, resources);
                var (width, height) = PageArea(Child(pageXml, "Area")) ?? defaultArea;
                var page = new PageContent { Id = Attr(pageRef, "ID"), Width = width, Height = height };

                // Background templates first, as the page draws them.
                foreach (var use in Children(pageXml, "Template"))
                {
                    if (Attr(use, "TemplateID") is not { } id || !templates.TryGetValue(id, out var templatePath)
                        || templatePath is null || _package.LoadXml(templatePath)?.Root is not { } templateXml) continue;
                    var templateRes = PageResources(templateXml, templatePath, documentDir, resources);
                    Content(Child(templateXml, "Content"), templateRes, page, null, 0, true, (0, 0));
                }
                Content(Child(pageXml, "Content"), pageRes, page, null, 0, false, (0, 0));
                pages.Add(page);
            }

            AddSeals(ofd, pages);
            return Build(pages);
        }
        finally
        {
            if (_ownsPackage) _package.Dispose();
        }
    }

    /// <summary>The page's own resources over the document's.</summary>
    private Resources PageResources(XElement pageXml, string pagePath, string documentDir, Resources parent)
    {
        var resources = new Resources(parent);
        foreach (var path in Children(pageXml, "PageRes"))
            LoadRes(resources, OfdPackage.Resolve(OfdPackage.DirName(pagePath), path.Value) is { } part && _package.Has(part)
                ? part : OfdPackage.Resolve(documentDir, path.Value), documentDir);
        return resources;
    }

    /// <summary>A page's part: a page folder (holding Content.xml) or the part itself.</summary>
    private string? PagePath(string documentDir, string? baseLoc)
    {
        var path = OfdPackage.Resolve(documentDir, baseLoc);
        if (path is null) return null;
        return _package.Has(path) ? path : _package.Has(path + "/Content.xml") ? path + "/Content.xml" : path;
    }

    /// <summary>The page size from an area's physical box.</summary>
    private static (double Width, double Height)? PageArea(XElement? area) =>
        Box(Child(area, "PhysicalBox")?.Value) is { } box && box.Item3 >= 1 && box.Item4 >= 1 ? (box.Item3, box.Item4) : null;

    /// <summary>The font family to draw a face with: a Chinese device name as its usual Latin name.</summary>
    private static string FontFamily(string? name) =>
        name is null ? "SimSun" : ChineseFonts.GetValueOrDefault(name, name);

    /// <summary>The reading pass: every visible object of a content container, layers and blocks walked down.</summary>
    private void Content(XElement? container, Resources res, PageContent page, string? layerDraw, int depth, bool template,
        (double, double) origin)
    {
        if (container is null || depth > MaxDepth) return;
        foreach (var element in container.Elements())
        {
            if (Attr(element, "Visible") == "false") continue;
            switch (element.Name.LocalName)
            {
                case "Layer":
                    Content(element, res, page, Attr(element, "DrawParam") ?? layerDraw, depth + 1, template, origin);
                    break;
                case "PageBlock":
                    Content(element, res, page, layerDraw, depth + 1, template, origin);
                    break;
                case "TextObject":
                    TextObject(element, res, page, template, origin);
                    break;
                case "PathObject":
                    PathObject(element, res, page, layerDraw);
                    break;
                case "ImageObject":
                    ImageObject(element, res, page, origin);
                    break;
            }
        }
    }

    /// <summary>A text object's codes as fragments: one per text code, a later code of the same object on a new line
    /// marked as the producer's own line wrap.</summary>
    private static void TextObject(XElement element, Resources res, PageContent page, bool template, (double, double) origin)
    {
        var size = Number(Attr(element, "Size")) is { } given && given is > 0 and < 1000 ? given : DefaultSize;
        var font = Attr(element, "Font") is { } id ? res.Font(id) : null;
        var weight = Number(Attr(element, "Weight"));
        var ctm = Matrix.Parse(Attr(element, "CTM"));
        var state = new TextState
        {
            page = page,
            ctm = ctm,
            box = Box(Attr(element, "Boundary")) ?? default,
            origin = origin,
            template = template,
            fontSize = size * ctm.ScaleY,
            scaleX = ctm.ScaleX,
            format = new HCharFormat(
                Font: FontFamily(font?.Name),
                Bold: weight >= 600 || font?.Bold == true ? true : null,
                Italic: Attr(element, "Italic") == "true" || font?.Italic == true ? true : null,
                Size: (int)Math.Round(size * ctm.ScaleY * 72 / 25.4 * 100),
                Color: Color(Attr(element, "FillColor")) ?? ColorOf(Child(element, "FillColor"))),
        };

        double advanceX = 0, advanceY = 0;
        double? lastBaseline = null;
        foreach (var code in Children(element, "TextCode"))
        {
            if (Glyphs(code, size, ref advanceX, ref advanceY) is not var (text, x, y, width) || text.Trim().Length == 0) continue;
            var vertical = x.Length > 1 && x.All(v => Math.Abs(v - x[0]) < 0.01) && y[^1] > y[0];
            var continued = lastBaseline is { } previous && y[0] > previous + 0.01;
            AddTextFragment(text, x[0], y[0], vertical ? size : x[^1] - x[0] + width, vertical ? y[^1] - y[0] : 0, continued, ref state);
            lastBaseline = y[0];
        }
    }

    /// <summary>
    /// A text code's characters and where each sits: X/Y start the code (or carry on from the previous one), DeltaX and
    /// DeltaY step from glyph to glyph ("g n d" repeats d n times). The last value is the last glyph's advance.
    /// </summary>
    private static (string Text, double[] X, double[] Y, double Width)? Glyphs(XElement code, double size, ref double advanceX, ref double advanceY)
    {
        var text = code.Value;
        if (text.Length == 0 || text.Length > 10_000) return null;
        var x = Number(Attr(code, "X")) ?? advanceX;
        var y = Number(Attr(code, "Y")) ?? advanceY;
        var dx = Deltas(Attr(code, "DeltaX"), text.Length - 1);
        var dy = Deltas(Attr(code, "DeltaY"), text.Length - 1);
        var xs = new double[text.Length];
        var ys = new double[text.Length];
        for (var i = 0; i < text.Length; i++)
        {
            xs[i] = x;
            ys[i] = y;
            if (i < text.Length - 1)
            {
                x += i < dx.Count ? dx[i] : dy.Count > 0 ? 0 : size * (IsWide(text[i]) ? 1 : 0.5);
                y += i < dy.Count ? dy[i] : 0;
            }
        }
        var last = size * (IsWide(text[^1]) ? 1 : 0.5);
        advanceX = x + last;
        advanceY = y;
        return (text, xs, ys, last);
    }

    private static List<double> Deltas(string? value, int count)
    {
        var deltas = new List<double>();
        if (value is null) return deltas;
        var parts = value.Split([' ', '\t', '\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length && deltas.Count < count; i++)
        {
            if (parts[i] == "g" && i + 2 < parts.Length && int.TryParse(parts[i + 1], out var repeat) && Number(parts[i + 2]) is { } step)
            {
                for (var k = 0; k < repeat && deltas.Count < count; k++) deltas.Add(step);
                i += 2;
            }
            else if (Number(parts[i]) is { } delta) deltas.Add(delta);
        }
        return deltas;
    }

    /// <summary>A character that takes a full em: CJK ideographs, kana, Hangul and full-width forms.</summary>
    private static bool IsWide(char c) =>
        c is >= '\u1100' and <= '\u11ff' or >= '\u2e80' and <= '\ua4cf' or >= '\uac00' and <= '\ud7a3'
            or >= '\uf900' and <= '\ufaff' or >= '\ufe30' and <= '\ufe4f' or >= '\uff00' and <= '\uff60' or >= '\uffe0' and <= '\uffe6';

    /// <summary>What a text object's fragments share while they are added.</summary>
    private struct TextState
    {
        public PageContent page;
        public Matrix ctm;
        public (double, double, double, double) box;
        public (double, double) origin;
        public HCharFormat format;
        public double fontSize;
        public double scaleX;
        public bool template;
    }

    /// <summary>What a path object's segments share while they are turned into rules.</summary>
    private struct PageState
    {
        public PageContent page;
        public Matrix ctm;
        public (double, double, double, double) box;
        public string? stroke;
        public string? fill;
        public double lineWidth;
        public string[] tokens;
        public List<((double X, double Y) From, (double X, double Y) To)> lines;
        public bool curved;
    }

    /// <summary>One DER element: its tag, where its content starts, and where it ends.</summary>
    private readonly record struct DerElement(int Tag, int Content, int End);

    /// <summary>A picture's pixel size, read from its header; null when the bytes are no picture. An OFD seal package
    /// (a ZIP) counts as one pixel, so a real picture beside it wins.</summary>
    private static (int Width, int Height)? DecodeImage(byte[] bytes)
    {
        if (bytes is [0x50, 0x4B, 0x03, 0x04, ..]) return (1, 1);
        if (bytes.Length < 8) return null;
        try
        {
            var info = new ImageMagick.MagickImageInfo(bytes);
            return info.Width is > 0 and < 100_000 && info.Height is > 0 and < 100_000 ? ((int)info.Width, (int)info.Height) : null;
        }
        catch (ImageMagick.MagickException)
        {
            return null;
        }
    }
}
