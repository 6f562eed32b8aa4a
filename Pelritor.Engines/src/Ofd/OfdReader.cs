using System.Globalization;
using System.Xml.Linq;
using Pelritor.Engines.Hwp.Hwpx;
using ImageMagick;

namespace Pelritor.Engines.Ofd;

internal sealed partial class OfdReader
{
    // ---- pictures ----

    private static void ImageObject(XElement element, Resources res, PageContent page, (double, double) origin)
    {
        if (Attr(element, "ResourceID") is not { } id || res.Media(id) is not { } part) return;
        if (Box(Attr(element, "Boundary")) is not { } bound) return;

        var ctm = Matrix.Parse(Attr(element, "CTM"));
        var (left, top, width, height) = ctm == Matrix.Identity ? bound : ctm.Bounds(bound.Item1, bound.Item2);

        if (width is >= 0.5 and < 10_000 && height is >= 0.5 and < 10_000)
            page.Pictures.Add(new Picture(part, null,
                origin.Item1 + left, origin.Item2 + top, width, height));
    }

    private string? Extract(string part)
    {
        if (_extracted.TryGetValue(part, out var made)) return made;

        string? stored = null;
        if (_extracted.Count < MaxPictures && _package.Read(part, 32L * 1024 * 1024) is { } bytes)
            stored = Save(bytes);

        return _extracted[part] = stored;
    }

    /// <summary>Saves a picture part as a file the writer can place: a PNG, JPEG, GIF or BMP as it is, a TIFF or
    /// JPEG 2000 transcoded to PNG. Null for a part that is none of these.</summary>
    private string? Save(byte[] bytes)
    {
        var native = bytes is { Length: >= 4 } && bytes[0] == 0x89 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G' ? "png"
            : bytes is { Length: >= 3 } && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF ? "jpg"
            : bytes is { Length: >= 4 } && bytes[0] == 'G' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == '8' ? "gif"
            : bytes is { Length: >= 2 } && bytes[0] == 'B' && bytes[1] == 'M' ? "bmp"
            : bytes is { Length: >= 4 } && bytes[0] == 'I' && bytes[1] == 'I' && bytes[2] == 42 && bytes[3] == 0 ? "tiff"
            : bytes is { Length: >= 4 } && bytes[0] == 'M' && bytes[1] == 'M' && bytes[2] == 0 && bytes[3] == 42 ? "tiff"
            : bytes is { Length: >= 8 } && bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 0 && bytes[3] == 12
                && bytes[4] == 0x6A && bytes[5] == 0x50 && bytes[6] == 0x20 && bytes[7] == 0x20 ? "jp2"
            : bytes is { Length: >= 4 } && bytes[0] == 0xFF && bytes[1] == 0x4F && bytes[2] == 0xFF && bytes[3] == 0x51 ? "j2k"
            : null;
        if (native is null)
            return null;

        Directory.CreateDirectory(_mediaFolder);
        var stem = Path.Combine(_mediaFolder, "ofd-" + Guid.NewGuid().ToString("N"));
        if (native is "png" or "jpg" or "gif" or "bmp")
        {
            File.WriteAllBytes(stem + "." + native, bytes);
            return stem + "." + native;
        }

        try
        {
            // The declared size caps the decode (a crafted header's pixel bomb is no picture).
            var settings = new MagickReadSettings { Format = native == "tiff" ? MagickFormat.Tiff : native == "jp2" ? MagickFormat.Jp2 : MagickFormat.J2k };
            var info = new MagickImageInfo(bytes, settings); // the declared size only; the decode happens once
            if ((long)info.Width * info.Height > MaxPicturePixels)
                return null;

            using var image = new MagickImage(bytes, settings);
            image.Write(stem + ".png", MagickFormat.Png24);
            return stem + ".png";
        }
        catch (MagickException)
        {
            return null;
        }
    }

    private void LoadRes(Resources into, string name, string docDir)
    {
        if (_package.LoadXml(name)?.Root is not { } root)
            return;

        var baseDir = OfdPackage.DirName(name);
        var baseLoc = OfdPackage.Resolve(baseDir, Attr(root, "BaseLoc")) ?? baseDir;
        foreach (var element in root.Descendants())
        {
            if (Attr(element, "ID") is not { } id)
                continue;

            switch (element.Name.LocalName)
            {
                case "Font":
                    into.Fonts.TryAdd(id, new FontInfo(
                        Attr(element, "FontName") ?? Attr(element, "FamilyName"),
                        Attr(element, "Bold") == "true",
                        Attr(element, "Italic") == "true"));
                    break;

                case "MultiMedia":
                    if (Attr(element, "Type") is { } type && !type.Equals("Image", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var file = Attr(element, "MediaFile") ?? Child(element, "MediaFile")?.Value;
                    foreach (var dir in new[] { baseLoc, baseDir, baseDir.Length == 0 ? "Res" : baseDir + "/Res", docDir, "" })
                        if (OfdPackage.Resolve(dir, file) is { } part && _package.Has(part))
                        {
                            into.MediaParts.TryAdd(id, part);
                            break;
                        }

                    break;

                case "DrawParam":
                    into.DrawParams.TryAdd(id, new DrawParam(
                        Attr(element, "Relative"),
                        Color(Attr(element, "FillColor")) ?? ColorOf(Child(element, "FillColor")),
                        Color(Attr(element, "StrokeColor")) ?? ColorOf(Child(element, "StrokeColor")),
                        Number(Attr(element, "LineWidth"))));
                    break;
            }
        }
    }

    // ---- parsing helpers ----

    private static (double, double, double, double)? Box(string? value)
    {
        if (Numbers(value) is [var left, var top, var width, var height] && width >= 0 && height >= 0)
            return (left, top, width, height);

        return null;
    }

    /// <summary>A coordinate list, or null when it is missing, too long or holds anything but bounded numbers.</summary>
    private static double[]? Numbers(string? value)
    {
        if (value is null)
            return null;

        var parts = value.Split([' ', '\t', '\r', '\n', ','], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length > MaxStamps)
            return null;

        var numbers = new double[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            if (Number(parts[i]) is not { } n)
                return null;

            numbers[i] = n;
        }

        return numbers;
    }

    private static double? Number(string? value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && Math.Abs(n) <= 1_000_000 ? n : null;

    private static string? ColorOf(XElement? element) => Color(Attr(element, "Value"));

    /// <summary>A colour as one, three or four values, or as a hex value.</summary>
    private static string? Color(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var fields = value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (fields is [var hex] && hex.StartsWith('#') && hex.Length >= 7
            && int.TryParse(hex[^6..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var named))
            return $"#{named:X6}";

        var channels = new int[fields.Length];
        for (var i = 0; i < fields.Length; i++)
        {
            if (!(fields[i].StartsWith('#')
                ? int.TryParse(fields[i][1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out channels[i])
                : int.TryParse(fields[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out channels[i])))
                return null;

            channels[i] = Math.Clamp(channels[i], 0, 255);
        }

        // Cyan, magenta, yellow, black: converted to RGB.
        return channels switch
        {
            [var rgb] => $"#{rgb:X2}{rgb:X2}{rgb:X2}",
            [var red, var green, var blue] => $"#{red:X2}{green:X2}{blue:X2}",
            [var cyan, var magenta, var yellow, var black] =>
                $"#{Cmyk(cyan, black):X2}{Cmyk(magenta, black):X2}{Cmyk(yellow, black):X2}",
            _ => null
        };

        int Cmyk(int channel, int black) => (int)Math.Round((255 - channel) * (255 - black) / 255.0);
    }

    private static string? Attr(XElement? element, string name) =>
        element?.Attribute(name)?.Value ?? element?.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;

    private static XElement? Child(XElement? element, string name) =>
        element?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    private static IEnumerable<XElement> Children(XElement? element, string name) =>
        element?.Elements().Where(e => e.Name.LocalName == name) ?? [];

    private static int Hwp(double mm) => (int)Math.Round(Math.Clamp(mm * MmToUnit, -1e9, 1e9));

    // ---- page rebuild ----

    private HDocument Build(List<PageContent> pages)
    {
        var document = new HDocument();

        // Pages of one size share their margins; consecutive pages with the same page setup share one section.
        var layouts = pages.GroupBy(p => (p.Width, p.Height)).ToDictionary(
            g => g.Key, g => Margins(g));

        HSection? section = null;
        foreach (var page in pages)
        {
            var (left, top, right, bottom) = layouts[(page.Width, page.Height)];
            var hwpPage = new HPage(Hwp(page.Width), Hwp(page.Height),
                Hwp(left), Hwp(right), Hwp(top), Hwp(bottom), 0, 0, 0);

            var first = section is null || section.Page != hwpPage;
            if (first)
            {
                section = new HSection { Page = hwpPage };
                document.Sections.Add(section);
            }

            var contentWidth = page.Width - right;
            var blocks = PageBlocks(page, left, contentWidth, top);
            if (blocks.Count == 0 || blocks[0] is HTable)
                blocks.Insert(0, Spacer()); // the writer's anchor paragraph; a picture or page break below rides it

            if (!first && blocks[0] is HParagraph head)
                head.PageBreakBefore = true;

            section!.Blocks.AddRange(blocks);
        }

        if (document.Sections.Count == 0)
        {
            var empty = new HSection();
            empty.Blocks.Add(new HParagraph());
            document.Sections.Add(empty);
        }

        return document;
    }

    /// <summary>Where a page's body starts and ends: the edges nothing (text, stroke or picture) has been observed
    /// outside, in the source's own (mm) units; the bottom margin is half the free space below.</summary>
    private static (double, double, double, double) Margins(IEnumerable<PageContent> pages)
    {
        var left = double.MaxValue;
        var top = double.MaxValue;
        var right = double.MaxValue;
        var bottom = double.MaxValue;

        foreach (var page in pages)
        {
            foreach (var (l, t, r, b) in page.Fragments.Select(f => (f.Left, f.Top, f.Right, f.Bottom))
                .Concat(page.Rules.Select(r => r.Horizontal ? (r.Start, r.Position, r.End, r.Position) : (r.Position, r.Start, r.Position, r.End)))
                .Concat(page.Pictures.Select(p => (p.Left, p.Top, p.Right, p.Bottom))))
            {
                left = Math.Min(left, l);
                top = Math.Min(top, t);
                right = Math.Min(right, page.Width - r);
                bottom = Math.Min(bottom, page.Height - b);
            }
        }

        return (ClampMargin(left), ClampMargin(top), ClampMargin(right), ClampMargin(bottom / 2));
    }

    /// <summary>A page as its vertical blocks in reading order: rule tables, the runs of body text, and the pictures
    /// (floated where text shares their band, between blocks where it doesn't).</summary>
    private List<HBlock> PageBlocks(PageContent page, double containerLeft, double containerRight, double marginTop)
    {
        // Duplicate glyphs are dropped before layout.
        var fragments = Deduplicated(page.Fragments);
        var placed = new List<Placed>();
        foreach (var table in RuledTables(page, fragments))
            placed.Add(new Placed(table.Top, table.Bottom, null, table, null, 0));

        // Body text: lines grouped into paragraphs, each fitted to its line height.
        foreach (var block in FitLineHeights(Paragraphs(Lines(fragments), containerLeft, containerRight, 2.5)))
            placed.Add(new Placed(TextTop(block), TextBottom(block), block, null, null, 0));

        // Pictures float over text that shares their band; one alone in its band joins the flow.
        var pictures = new List<HImage>();
        foreach (var picture in from p in page.Pictures orderby p.Top select p)

        {
            var file = picture.File ?? (picture.Part is { } part ? Extract(part) : null);
            if (file is null)
                continue;

            var image = new HImage(file) { Width = Hwp(picture.Width), Height = Hwp(picture.Height) };
            if (placed.Any(i => i.Top < picture.Bottom - 0.5 && i.Bottom > picture.Top + 0.5))

                // Text shares the picture's band: float it over the text, placed from the paper's top-left corner.
                {
                    image.Anchor = new HAnchor("PAPER", "LEFT", Hwp(picture.Left),
                        "PAPER", "TOP", Hwp(picture.Top), "IN_FRONT_OF_TEXT", true);
                    pictures.Add(image);
                }
                else

                // An image alone in its band joins the flow at its own place.
                    placed.Add(new Placed(picture.Top, picture.Bottom, null, null, image, picture.Left));
        }

        // Tables, text and flowing pictures in top-to-bottom order, each with the gap above it.
        var blocks = new List<HBlock>();
        var at = marginTop;
        foreach (var item in placed.OrderBy(i => i.Top))
        {
            var gap = Math.Clamp(item.Top - at, 0, 100);
            if (item.Table is { } table)
            {
                if (gap > 0.5)
                {
                    // The gap above a table becomes an empty spacer paragraph's space before.
                    var spacer = Spacer();
                    spacer.Format = spacer.Format with { Before = Hwp(gap - 0.35) };
                    blocks.Add(spacer);
                }

                blocks.Add(TableBlock(table, containerLeft));
            }
            else if (item.Image is { } image)
            {
                // A picture alone in its band gets its own paragraph: centred when it sits in the middle of the
                // text column, otherwise indented to where it sits.
                var paragraph = new HParagraph();
                var offset = Hwp(item.Left - containerLeft);
                var centred = Math.Abs(offset + image.Width!.Value / 2 - Hwp(containerRight - containerLeft) / 2) < Hwp(3);
                paragraph.Format = new HParaFormat(
                    centred ? HAlign.Center : HAlign.Left,
                    centred || offset < Hwp(1) ? null : offset,
                    null,
                    null,
                    Hwp(gap),
                    0,
                    new HLineSpacing(HLineSpacingKind.Percent, 100));
                paragraph.Inlines.Add(image);
                blocks.Add(paragraph);
            }
            else
            {
                var rows = item.Lines!;
                var fitted = rows.Max(l => l.Size) <= LineHeight(rows) + 0.01;
                blocks.Add(TextParagraph(rows, containerLeft, containerRight, Hwp(gap), fitted));
            }

            at += gap + (item.Bottom - item.Top);
        }

        // A gap before the page's first paragraph becomes a fixed-height spacer line above it.
        if (blocks.Count > 0 && blocks[0] is HParagraph head
            && head.Format.Before is { } push && push > Hwp(0.5))
        {
            var lift = Spacer();
            lift.Format = lift.Format with { LineSpacing = new HLineSpacing(HLineSpacingKind.Fixed, push) };
            head.Format = head.Format with { Before = 0 };
            blocks.Insert(0, lift);
        }

        // Floating pictures anchor on the page's first paragraph.
        if (pictures.Count > 0)
        {
            if (blocks.Count == 0 || blocks[0] is not HParagraph)
                blocks.Insert(0, Spacer());

            ((HParagraph)blocks[0]).Inlines.InsertRange(0, pictures);
        }

        return blocks;
    }

    private static HParagraph Spacer() => new()
    {
        Format = new HParaFormat(null, null, null, null, 0, 0, new HLineSpacing(HLineSpacingKind.Percent, 100)),
        MarkFormat = new HCharFormat(Size: 100)
    };
}
