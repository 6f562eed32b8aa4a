/*
 * Builds an SVG document as text by appending elements to one StringBuilder, which ToString
 * returns at the end. Numbers are written with invariant culture, text is filtered and escaped,
 * and each picture is embedded once as a base64 image definition that later placements reference
 * with a translate and scale. After appending, every drawing call except EndClip checks the
 * running length against MaxLength and throws once it is exceeded. BeginClip opens a group that
 * only EndClip closes, so the two must be called in nested pairs.
 */
using System.Globalization;
using System.Text;
using SkiaSharp;
using Pelritor.Core.Conversion;

namespace Pelritor.Engines.Vector.Canvas;

// The drawing language of the board: vector shapes, and the site's pictures embedded inside the svg.
// One picture per define, however many boxes draw it.
internal sealed class CanvasSvg
{
    public const int MaxLength = 96 * 1024 * 1024;   // a board this large is giving up on, not working

    /// <summary>
    /// Rounds to two decimals and drops trailing zeros, so 3.14159 gives "3.14", 1.5 gives "1.5"
    /// and 2.0 gives "2", with a dot whatever the current culture.
    /// </summary>
    public static string FormatNumber(double value) =>
        Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// The text is appended verbatim, with no escaping.
    /// </summary>
    public void Raw(string text)
    { _svg.Append(text); Check(); }

    public void Rect(double x, double y, double width, double height, double radius, string fill,
        string? stroke = null, double strokeWidth = 0, string? extra = null)
    {
        // A negative width or height is written as 0.
        _svg.Append($"<rect x=\"{FormatNumber(x)}\" y=\"{FormatNumber(y)}\" width=\"{FormatNumber(Math.Max(0, width))}\" height=\"{FormatNumber(Math.Max(0, height))}\" ");
        if (radius > 0) _svg.Append($"rx=\"{FormatNumber(radius)}\" ry=\"{FormatNumber(radius)}\" ");
        _svg.Append($"fill=\"{fill ?? "none"}\" ");
        // A stroke is written only when both a colour and a positive width are given.
        if (stroke != null && strokeWidth > 0)
            _svg.Append($"stroke=\"{stroke}\" stroke-width=\"{FormatNumber(strokeWidth)}\" ");
        // Extra attributes are inserted verbatim before the element is closed.
        if (extra != null) _svg.Append(extra).Append(' ');
        _svg.Append("/>");
        Check();
    }

    public void Line(double x1, double y1, double x2, double y2, string stroke, double width = 1)
    {
        _svg.Append($"<line x1=\"{FormatNumber(x1)}\" y1=\"{FormatNumber(y1)}\" x2=\"{FormatNumber(x2)}\" y2=\"{FormatNumber(y2)}\" stroke=\"{stroke}\" stroke-width=\"{FormatNumber(width)}\" stroke-linecap=\"round\"/>");
        Check();
    }

    public void Path(string data, string fill, string? stroke = null, double strokeWidth = 0)
    {
        _svg.Append($"<path d=\"{data}\" fill=\"{fill ?? "none"}\" ");
        // Unlike Rect, the stroke is written whenever a colour is given, even with a width of 0.
        if (stroke != null)
            _svg.Append($"stroke=\"{stroke}\" stroke-width=\"{FormatNumber(strokeWidth)}\" stroke-linecap=\"round\" stroke-linejoin=\"round\" ");
        _svg.Append("/>");
        Check();
    }

    public void Text(double x, double y, string text, SKTypeface face, double size, bool bold = false, bool italic = false, string color = "#222222")
    {
        var clean = Clean(text);
        // Text that is empty after cleaning writes no element at all.
        if (clean.Length == 0) return;

        _svg.Append($"<text x=\"{FormatNumber(x)}\" y=\"{FormatNumber(y)}\" font-family=\"{Attribute(FamilyList(face))}\" font-size=\"{FormatNumber(size)}\" ");
        if (bold) _svg.Append("font-weight=\"bold\" ");
        if (italic) _svg.Append("font-style=\"italic\" ");
        // Because of xml:space, Escape's spaces that stand in for tabs and line breaks are kept as
        // written.
        _svg.Append($"fill=\"{color}\" xml:space=\"preserve\">");
        Escape(clean);
        _svg.Append("</text>");
        Check();
    }

    // A picture is embedded once; every box that shows it uses it.
    private readonly Dictionary<CanvasPicture, string> _pictures = new(ReferenceEqualityComparer.Instance);

    private string Define(CanvasPicture picture)
    {
        // The comparer matches by reference, so two distinct objects with the same bytes are
        // embedded twice.
        if (_pictures.TryGetValue(picture, out var id)) return id;

        // base64 is a third more, and the board can only grow so much more
        var size = _svg.Length + picture.Data.Length * 4L / 3 + 256;
        if (size > MaxLength) throw new ConversionRefusedException("error.canvas_too_large", "the pictures of the board are too large together");

        // Ids run p1, p2, and so on, because the count is read before the new entry is added.
        id = $"p{_pictures.Count + 1}";
        _svg.Append($"<defs><image id=\"{id}\" width=\"{FormatNumber(picture.Width)}\" height=\"{FormatNumber(picture.Height)}\" preserveAspectRatio=\"none\" xlink:href=\"data:{picture.MediaType};base64,");
        _svg.Append(Convert.ToBase64String(picture.Data));
        _svg.Append("\"/></defs>");
        Check();

        _pictures[picture] = id;
        return id;
    }

    public enum Fit { Contain, Cover }

    public void Picture(CanvasPicture picture, double x, double y, double width, double height, Fit fit)
    {
        // the picture sits in the middle of the box
        var scale = fit == Fit.Contain
            ? Math.Min(width / picture.Width, height / picture.Height)
            : Math.Max(width / picture.Width, height / picture.Height);
        var shown = picture.Width * scale;
        var shownHeight = picture.Height * scale;

        Place(picture, x + (width - shown) / 2, y + (height - shownHeight) / 2, scale, scale);
    }

    /// <summary>
    /// Stretches the picture to the box with separate horizontal and vertical scales, ignoring its
    /// aspect ratio.
    /// </summary>
    public void Picture(CanvasPicture picture, double x, double y, double width, double height)
        => Place(picture, x, y, width / picture.Width, height / picture.Height);

    private void Place(CanvasPicture picture, double x, double y, double scaleX, double scaleY)
    {
        var id = Define(picture);
        _svg.Append($"<use xlink:href=\"#{id}\" transform=\"translate({FormatNumber(x)} {FormatNumber(y)}) scale({Scale(scaleX)} {Scale(scaleY)})\"/>");
        Check();
    }

    /// <summary>
    /// Scales keep six decimals because they multiply the picture's size. An error of 0.005 on a
    /// 4000-pixel picture would move its edge by 20 pixels.
    /// </summary>
    private static string Scale(double value)
        => Math.Round(value, 6).ToString("0.######", CultureInfo.InvariantCulture);

    private int _clips;

    public void BeginClip(double x, double y, double width, double height, double radius)
    {
        // Ids run c1, c2, and so on, so each clip path is unique within the board.
        var id = $"c{++_clips}";
        _svg.Append($"<clipPath id=\"{id}\"><rect x=\"{FormatNumber(x)}\" y=\"{FormatNumber(y)}\" width=\"{FormatNumber(Math.Max(0, width))}\" height=\"{FormatNumber(Math.Max(0, height))}\" rx=\"{FormatNumber(radius)}\" ry=\"{FormatNumber(radius)}\"/></clipPath>");
        _svg.Append($"<g clip-path=\"url(#{id})\">");
        Check();
    }

    public void EndClip() => _svg.Append("</g>");

    public override string ToString() => _svg.ToString();

    // the font that was asked for, with what is installed here after it
    private static string FamilyList(SKTypeface face)
    {
        var asked = face.FamilyName;
        var generic = face.IsFixedPitch ? "monospace" : "sans-serif";
        return string.IsNullOrEmpty(asked)
            ? generic
            : "'" + asked.Replace("'", "", StringComparison.Ordinal) + "', " + generic;
    }

    private static string Clean(string text)
    {
        StringBuilder? clean = null;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // Tab, line feed and carriage return are kept, as is everything from space up to the
            // surrogates and from U+E000 to U+FFFD. Other control characters, U+FFFE, U+FFFF and
            // lone surrogates are dropped.
            var keep = c is '\t' or '\n' or '\r'
                or >= ' ' and < '\ud800' or >= '\ue000' and <= '\ufffd';
            var length = 1;

            // a valid emoji is a pair, and neither half is anything on its own
            if (!keep && char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            { keep = true; length = 2; }

            if (keep) { clean?.Append(text, i, length); i += length - 1; }
            else { clean ??= new StringBuilder(text, 0, i, text.Length); i += length - 1; }
        }
        return clean?.ToString() ?? text;
    }

    private void Escape(string text)
    {
        foreach (var c in text)
        {
            switch (c)
            {
                case '<': _svg.Append("&lt;"); break;
                case '>': _svg.Append("&gt;"); break;
                case '&': _svg.Append("&amp;"); break;
                // Tabs and line breaks become single spaces.
                case '\t' or '\n' or '\r': _svg.Append(' '); break;
                default: _svg.Append(c); break;
            }
        }
    }

    public static string Attribute(string text)
        => Clean(text).Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal);

    public int Length => _svg.Length;

    private readonly StringBuilder _svg = new();

    private void Check()
    { if (_svg.Length > MaxLength) throw new ConversionRefusedException("error.canvas_too_large", "too much to draw"); }
}
