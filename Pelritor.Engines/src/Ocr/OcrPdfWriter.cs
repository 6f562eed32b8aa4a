using System.Globalization;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Pelritor.Engines.Ocr;

/// <summary>
/// Writes recognized pictures as a searchable PDF: each page shows its picture, with the recognized
/// words laid over it as invisible text (render mode 3) where they stand. Line boxes are fractions of
/// the page with their origin at the bottom left, as the recognizers report them.
/// </summary>
internal sealed class OcrPdfWriter : IDisposable
{
    private readonly PdfDocument _document = new();
    private PdfReference? _font;

    public void AddPage(string picture, double width, double height, IReadOnlyList<OcrLine> lines)
    {
        var page = _document.AddPage();
        page.Width = XUnit.FromPoint(width);
        page.Height = XUnit.FromPoint(height);
        using (var graphics = XGraphics.FromPdfPage(page))
        using (var image = XImage.FromFile(picture))
            graphics.DrawImage(image, 0, 0, width, height);

        if (lines.Count == 0) return;
        var fonts = page.Resources.Elements.GetDictionary("/Font");
        if (fonts is null)
        {
            fonts = new PdfDictionary(_document);
            page.Resources.Elements["/Font"] = fonts;
        }
        fonts.Elements["/OcrText"] = Font();

        var text = new StringBuilder("q BT 3 Tr\n");
        foreach (var line in lines)
        {
            var size = Math.Max(1, line.Height * height);
            var baseline = line.Bottom * height + size * 0.2;
            foreach (var word in line.Words)
            {
                var bytes = Encoding.Latin1.GetBytes(word.Text);
                // Helvetica's average advance is about half the size: the horizontal scale stretches the
                // word to its recognized width, so a selection covers the word in the picture.
                var scale = Math.Clamp(word.Width * width / Math.Max(1, bytes.Length * size * 0.5) * 100, 1, 1000);
                text.Append(CultureInfo.InvariantCulture,
                    $"/OcrText {size:0.##} Tf {scale:0.##} Tz 1 0 0 1 {word.Left * width:0.##} {baseline:0.##} Tm <{Convert.ToHexString(bytes)}> Tj\n");
            }
        }
        text.Append("ET Q\n");
        page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(text.ToString()));
    }

    public void Save(string path) => _document.Save(path);

    public void Dispose() => _document.Dispose();

    /// <summary>One standard Helvetica for every page (nothing embedded: the text is never shown).</summary>
    private PdfReference Font()
    {
        if (_font is not null) return _font;
        var font = new PdfDictionary(_document);
        font.Elements["/Type"] = new PdfName("/Font");
        font.Elements["/Subtype"] = new PdfName("/Type1");
        font.Elements["/BaseFont"] = new PdfName("/Helvetica");
        font.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        _document.Internals.AddObject(font);
        return _font = font.Reference!;
    }
}
