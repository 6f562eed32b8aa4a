/*
 * Renders Markdown or plain text into a CanvasSvg as wrapped lines of SVG text, moving a vertical
 * cursor down from a top bound and stopping once it reaches a bottom bound. Markdown is first
 * rewritten so wikilinks become ordinary links, then parsed with Markdig and walked from blocks
 * (Blocks, Block) down to inline runs (Inline, Literal), all of which feed a LineBuilder. The
 * LineBuilder measures tokens through CanvasFonts, wraps them greedily within the given width, and
 * on Flush draws backgrounds, text and decorations, then moves the owner's cursor down by one line
 * height. Callers read Y afterwards to learn where the next content can start.
 */
using System.Text;
using System.Text.RegularExpressions;
using Pelritor.Engines.Cad;
using Pelritor.Engines.Hwp.Hwpx;
using HarfBuzzSharp;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Extensions.TaskLists;
using Markdig.Extensions.Yaml;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using SkiaFont = SkiaSharp.SKTypeface;

namespace Pelritor.Engines.Vector.Canvas;

internal sealed partial class CanvasText
{
    /// <summary>
    /// Depth cap for nested blocks and inlines. At this depth a list, quote, other container, link,
    /// emphasis or nested inline no longer matches any switch case, so it is skipped without being
    /// drawn.
    /// </summary>
    private const int MaxDepth = 16;
    private const double LineHeight = 1.5;
    /// <summary>
    /// Prefix of the destination that WikiLinksAsLinks gives embeds; Inline checks for it to draw
    /// those links as muted italics rather than as links.
    /// </summary>
    private const string EmbedScheme = "pelritor-embed:";

    /// <summary>
    /// Font-size multipliers indexed by heading level minus one: level 1 is drawn at 1.802 times
    /// the body size, and level 6 at the body size itself.
    /// </summary>
    private static readonly double[] HeadingSizes = [1.802, 1.602, 1.424, 1.266, 1.125, 1.0];
    private static readonly string[] MonospaceFamilies =
        ["Consolas", "Menlo", "JetBrains Mono", "DejaVu Sans Mono", "Liberation Mono", "Courier New"];
    /// <summary>
    /// Resolved once, on first use: the first family that the default font manager matches with at
    /// least one glyph, or else the regular default face from CadFonts.
    /// </summary>
    private static readonly Lazy<SkiaFont> Monospace = new(() =>
        MonospaceFamilies.Select(SkiaSharp.SKFontManager.Default.MatchFamily)
                         .FirstOrDefault(t => t is not null && t.GlyphCount > 0) ?? CadFonts.Resolve(null, false, false));

    private readonly CanvasSvg _svg;
    /// <summary>
    /// _size is the body font size; _bottom is the cursor position at which Full turns true.
    /// </summary>
    private readonly double _size, _bottom;
    private readonly string _color;
    /// <summary>
    /// Top of the next line to draw. LineBuilder.Flush and the spacing between blocks move it down,
    /// and callers read it through Y.
    /// </summary>
    private double _y;

    public CanvasText(CanvasSvg svg, double top, double bottom, double size = 16, string color = "#222222")
    {
        _svg = svg; _y = top; _bottom = bottom; _size = size; _color = color;
    }

    public double Y => _y;

    /// <summary>
    /// Checked before each line is drawn, so a line that starts above _bottom is drawn whole and
    /// may extend below it; after that, every layout method returns early.
    /// </summary>
    private bool Full => _y >= _bottom;

    public void Markdown(string markdown, double left, double width)
    {
        // Wikilinks are rewritten before parsing so that they reach Inline as ordinary LinkInline
        // nodes.
        var document = Markdig.Markdown.Parse(WikiLinksAsLinks(markdown), MarkdownReader.Pipeline);
        Blocks(document, left, width, 0);
    }

    public void Plain(string text, double left, double width,
        bool bold = false, double? size = null, string? color = null)
    {
        var style = new Style(Bold: bold, Size: size ?? _size, Color: color ?? _color);
        // Each source line becomes at least one output line; an empty line still takes a full line
        // height because Flush(true) advances even with no pieces.
        foreach (var line in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            if (Full) return;
            var run = new LineBuilder(this, left, width, style.Size);
            run.Add(line, style);
            run.Flush(true);
        }
    }

    /// <summary>
    /// Lays out the children of a container in order, with half the body size of space between any
    /// two rendered blocks.
    /// </summary>
    private void Blocks(ContainerBlock container, double left, double width, int depth)
    {
        var first = true;
        foreach (var block in container)
        {
            if (Full) return;
            // These are skipped before first is cleared, so front matter or link definitions at
            // the top add no leading gap.
            if (block is YamlFrontMatterBlock or LinkReferenceDefinitionGroup) continue;
            if (!first) _y += _size * 0.5;
            first = false;
            Block(block, left, width, depth);
        }
    }

    private void Block(Block block, double left, double width, int depth)
    {
        switch (block)
        {
            case HeadingBlock heading:
                // Clamp keeps the index inside the table; for example, a level-2 heading at body
                // size 16 is drawn at 25.632.
                var size = _size * HeadingSizes[Math.Clamp(heading.Level, 1, 6) - 1];
                Inlines(heading.Inline, left, width,
                    new Style { Bold = true, Size = size, Color = _color });
                break;

            case ParagraphBlock paragraph:
                Inlines(paragraph.Inline, left, width, new Style { Size = _size, Color = _color });
                break;

            case ListBlock list when depth < MaxDepth:
                List(list, left, width, depth);
                break;

            case QuoteBlock quote when depth < MaxDepth:
            {
                // The quote bar is drawn after the children because its height is only known once
                // they have been laid out.
                var top = _y;
                // Quoted content is indented by one body size and counts one level deeper toward
                // MaxDepth.
                Blocks(quote, left + _size, width - _size, depth + 1);
                // Math.Min stops the bar at _bottom even when the last quoted line ran past it.
                _svg.Rect(left + 1, top, 2, Math.Min(_y, _bottom) - top, 0, "#7852EE");
                break;
            }

            case CodeBlock code:
                Code(code, left, width);
                break;

            case ThematicBreakBlock:
                // Half a body size of space above and below the rule.
                _y += _size * 0.5;
                _svg.Line(left, _y, left + width, _y, "#D6D6D6");
                _y += _size * 0.5;
                break;

            case Table table:
                TableBlock(table, left, width);
                break;

            case HtmlBlock html:
                // Raw HTML is shown as its source text, tags included, in a muted colour.
                Plain(html.Lines.ToString(), left, width, color: "#5C5C5C");
                break;

            case ContainerBlock container when depth < MaxDepth:
                Blocks(container, left, width, depth + 1);
                break;

            case LeafBlock leaf when leaf.Inline is not null:
                Inlines(leaf.Inline, left, width, new Style { Size = _size, Color = _color });
                break;

            // Leaf blocks without parsed inlines fall back to their raw source lines.
            case LeafBlock leaf:
                Plain(leaf.Lines.ToString(), left, width);
                break;
        }
    }

    /// <summary>
    /// Draws each item's marker in a gutter 1.5 times the body size wide, then lays out the item's
    /// blocks one level deeper and indented by that gutter.
    /// </summary>
    private void List(ListBlock list, double left, double width, int depth)
    {
        // Unordered lists and starts that do not parse begin at 1; next increments for every item,
        // task items included.
        var next = int.TryParse(list.OrderedStart, out var start) ? start : 1;
        var lineHeight = _size * 1.5;
        var first = true;

        foreach (var item in list.OfType<ListItemBlock>())
        {
            if (Full) return;
            // Loose lists get half a body size between items, tight lists none.
            if (!first) _y += list.IsLoose ? _size * 0.5 : 0;
            first = false;

            var top = _y;
            // An item is a task when its first block is a paragraph whose first inline is a
            // TaskList; Inline ignores that node, so the checkbox takes the marker's place.
            var task = item.FirstOrDefault() is ParagraphBlock { Inline.FirstChild: TaskList found }
                ? found
                : null;
            var height = _size * 1.5;
            // The marker row is one body line tall, and this midpoint is where the marker is
            // centred vertically.
            var baseline = top + height / 2;

            if (task is not null)
            {
                var box = _size * 0.8;
                // The box ends 0.35 of the body size before the content. At size 16: gutter 24 and
                // box 12.8, so x = left + 24 − 12.8 − 5.6 = left + 5.6.
                var x = left + lineHeight - box - _size * 0.35;
                _svg.Rect(x, baseline - box / 2, box, box, 3, task.Checked ? "#7852EE" : "#FFFFFF",
                    task.Checked ? null : "#ABABAB", 1.2);
                // The check mark is a three-point polyline placed at fixed fractions of the box.
                if (task.Checked)
                    _svg.Path($"M{CanvasSvg.FormatNumber(x + box * 0.22)} {CanvasSvg.FormatNumber(baseline - box / 2 + box * 0.52)} "
                        + $"L{CanvasSvg.FormatNumber(x + box * 0.42)} {CanvasSvg.FormatNumber(baseline - box / 2 + box * 0.72)} "
                        + $"L{CanvasSvg.FormatNumber(x + box * 0.78)} {CanvasSvg.FormatNumber(baseline - box / 2 + box * 0.30)}", null, "#FFFFFF", 1.6);
            }
            else if (list.IsOrdered)
            {
                var marker = $"{next}.";
                var typeface = CadFonts.Resolve(null, false, false);
                // The marker is right-aligned to the same edge as the checkbox; its width is the
                // sum of the glyph advances scaled by the font size, as in Measure.
                var width2 = CanvasFonts.Layout(marker, typeface).Sum(r => r.Advance) * _size;
                _svg.Text(left + lineHeight - width2 - _size * 0.35,
                    Baseline(top, _size, height), marker, typeface, _size, color: "#5C5C5C");
            }
            else
            {
                // The bullet's radius is 0.16 of the body size, and its centre sits 0.65 of the
                // body size left of the content.
                var radius = _size * 0.16;
                _svg.Raw($"<circle cx=\"{CanvasSvg.FormatNumber(left + lineHeight - _size * 0.65)}\" " +
                         $"cy=\"{CanvasSvg.FormatNumber(baseline)}\" r=\"{CanvasSvg.FormatNumber(radius)}\" fill=\"#5C5C5C\"/>");
            }

            next++;
            Blocks(item, left + lineHeight, width - lineHeight, depth + 1);
            // Every item takes at least one line, so markers of empty or short items never
            // overlap.
            if (_y < top + height) _y = top + height;
        }
    }

    /// <summary>
    /// Draws a code block in a monospace face at 0.875 of the body size, with half a body size of
    /// padding on every side, over a rounded background.
    /// </summary>
    private void Code(CodeBlock code, double left, double width)
    {
        var size = _size * 0.875;
        var padding = _size * 0.5;
        var top = _y;
        _y += padding;
        var style = new Style { Code = true, Size = size, Color = _color };
        var inner = _y;
        // Trailing newlines are dropped, so the block does not end with an empty line.
        var lines = code.Lines.ToString().Replace("\r\n", "\n", StringComparison.Ordinal)
            .TrimEnd('\n').Split('\n');
        // Lay out the body first so the background can be drawn behind it.
        var body = new CanvasSvg();
        // A second writer on a scratch CanvasSvg shares _bottom, so it stops at the same limit;
        // its output is added after the background rect is emitted.
        var writer = new CanvasText(body, inner, _bottom, _size, _color);
        foreach (var line in lines)
        {
            if (writer.Full) break;
            var run = new LineBuilder(writer, left + padding, width - 2 * padding, size);
            run.Add(line, style);
            run.Flush(true);
        }
        // The cursor continues from where the scratch writer stopped, plus the bottom padding.
        _y = writer._y + padding;
        // The background height is capped at _bottom plus padding.
        _svg.Rect(left, top, width, Math.Min(_y, _bottom + padding) - top, 4, "#F5F5F5");
        _svg.Raw(body.ToString());
    }

    /// <summary>
    /// Lays out rows top to bottom in equal-width columns sized by the widest row; each cell starts
    /// at the row's top, the row ends below its tallest cell, and a rule is drawn under it.
    /// </summary>
    private void TableBlock(Table table, double left, double width)
    {
        var rows = table.OfType<TableRow>().ToList();
        // For example, width 600 with three columns gives 200 per column; at size 16 the inset is
        // 6.4, so cell text wraps at 187.2.
        var columns = Math.Max(1, rows.Max(r => r.Count));
        var column = width / columns;
        var inner = _size * 0.4;

        foreach (var row in rows)
        {
            if (Full) return;
            var top = _y;
            var bottom = top;
            var index = 0;
            foreach (var cell in row.OfType<TableCell>())
            {
                // Each cell starts again from the row's top, so cells lay out side by side instead
                // of stacking.
                _y = top + inner;
                var x = left + index * column;
                foreach (var block in cell)
                    if (block is ParagraphBlock paragraph)
                        Inlines(paragraph.Inline, x + inner, column - 2 * inner,
                            new Style { Bold = row.IsHeader, Size = _size, Color = _color });
                // Row bottom: the lowest cell end plus the inset.
                bottom = Math.Max(bottom, _y + inner);
                index++;
            }
            _y = bottom;
            _svg.Line(left, _y, left + width, _y, "#D6D6D6");
        }
    }

    /// <summary>
    /// Uses a fresh builder for each block; the closing forced flush means even a block with no
    /// inlines takes one line.
    /// </summary>
    private void Inlines(ContainerInline? inlines, double left, double width, Style style)
    {
        var run = new LineBuilder(this, left, width, style.Size);
        if (inlines is not null) Inline(inlines, run, style, 0);
        run.Flush(true);
    }

    /// <summary>
    /// Walks sibling inlines into one shared builder. Nested containers recurse with a derived
    /// style, so emphasis inside a link keeps both effects.
    /// </summary>
    private void Inline(ContainerInline container, LineBuilder builder, Style style, int depth)
    {
        for (var item = container.FirstChild; item is not null && !Full; item = item.NextSibling)
        {
            switch (item)
            {
                case LiteralInline literal:
                    Literal(literal.Content.ToString(), builder, style);
                    break;
                case CodeInline code:
                    // The Code flag selects the monospace face in FaceOf and a shaded background
                    // in Flush.
                    builder.Add(code.Content, style with { Code = true, Size = style.Size * 0.875 });
                    break;
                case LineBreakInline:
                    // Any line break inline forces a new output line.
                    builder.Flush(true);
                    break;
                case HtmlEntityInline entity:
                    builder.Add(entity.Transcoded.ToString(), style);
                    break;
                case AutolinkInline link:
                    builder.Add(link.Url, style with { Link = true });
                    break;
                case TaskList:
                    // Skipped because List has already drawn the checkbox.
                    break;
                case LinkInline { IsImage: true } image:
                    // Images appear as their alt text, or file name, in muted italics.
                    builder.Add(PictureName(image), style with { Italic = true, Color = "#5C5C5C" });
                    break;
                // This case must come before the general link case, which would also match
                // sentinel embed links.
                case LinkInline { Url: { } url } link when url.StartsWith(EmbedScheme, StringComparison.Ordinal)
                                                          && depth < MaxDepth:
                    Inline(link, builder, style with { Italic = true, Color = "#5C5C5C" }, depth + 1);
                    break;
                case LinkInline link when depth < MaxDepth:
                    Inline(link, builder, style with { Link = true }, depth + 1);
                    break;
                case EmphasisInline emphasis when depth < MaxDepth:
                    Inline(emphasis, builder, Emphasis(emphasis, style), depth + 1);
                    break;
                case HtmlInline:
                    // Inline HTML tags are dropped; the text between them still arrives as
                    // literals.
                    break;
                case ContainerInline nested when depth < MaxDepth:
                    Inline(nested, builder, style, depth + 1);
                    break;
            }
        }
    }

    // `~~text~~` and `==text==` arrive as emphasis with the delimiter chars ~ and =;
    // `<u>` is ordinary inline HTML and is ignored (its text passes through as-is).
    private static Style Emphasis(EmphasisInline emphasis, Style style) => (emphasis.DelimiterChar, emphasis.DelimiterCount) switch
    {
        ('*' or '_', 1) => style with { Italic = true },
        ('*' or '_', 2) => style with { Bold = true },
        ('*' or '_', _) => style with { Bold = true, Italic = true },
        ('~', 2) => style with { Strike = true },
        ('=', 2) => style with { Mark = true },
        _ => style,
    };

    /// <summary>
    /// Joins only the literal children, which form the alt text. With none, it falls back to the
    /// file name of the URL, or to an empty string when the URL is null; for example,
    /// `![](img/a.png)` yields "a.png".
    /// </summary>
    private static string PictureName(LinkInline image)
    {
        var text = new StringBuilder();
        for (var item = image.FirstChild; item is not null; item = item.NextSibling)
            if (item is LiteralInline literal) text.Append(literal.Content);
        return text.Length > 0 ? text.ToString() : Path.GetFileName(image.Url ?? "");
    }

    // Converts Obsidian [[wikilinks]] into Markdown links before parsing. A link becomes a
    // link to a sentinel destination keyed by whether it was an embed. Fenced code blocks
    // are left untouched.
    private static string WikiLinksAsLinks(string markdown)
    {
        // Text without "[[" is returned unchanged.
        if (!markdown.Contains("[[", StringComparison.Ordinal)) return markdown;
        var lines = markdown.Split('\n');
        var fenced = false;
        for (var i = 0; i < lines.Length; i++)
        {
            var trimmed = lines[i].TrimStart();
            // Any line starting with ``` or ~~~ toggles the fenced state, whichever marker opened
            // the fence.
            if (trimmed.StartsWith("```", StringComparison.Ordinal) || trimmed.StartsWith("~~~", StringComparison.Ordinal))
                fenced = !fenced;
            else if (!fenced)
                lines[i] = WikiLink().Replace(lines[i], match =>
                {
                    var target = match.Groups["target"].Value;
                    // Without an alias, the target is shown with a trailing ".md" removed, so
                    // [[Plan.md]] shows as "Plan".
                    var alias = match.Groups["alias"].Success
                        ? match.Groups["alias"].Value
                        : target.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
                            ? target[..^3] : target;
                    // A "#" becomes " > " ([[Plan#Goals]] shows "Plan > Goals"), and
                    // Markdown-special characters are backslash-escaped so the alias stays literal
                    // link text.
                    alias = MarkdownSpecial().Replace(alias.Replace("#", " > ", StringComparison.Ordinal), "\\$0");
                    // The target itself is dropped; the destination only records whether the
                    // wikilink was an embed.
                    return $"[{alias}](<{(match.Groups["embed"].Success ? EmbedScheme : "pelritor-link:")}>)";
                });
        }
        return string.Join('\n', lines);
    }

    /// <summary>
    /// Characters that would otherwise start Markdown syntax inside link text.
    /// </summary>
    [GeneratedRegex(@"[\\`*_\[\]<>!]")]
    private static partial Regex MarkdownSpecial();

    /// <summary>
    /// Splits literal text around any wikilinks still present in it. Matches are styled as the
    /// rewrite path would style them (embeds as muted italics, others as links), without escaping;
    /// text between matches keeps the incoming style.
    /// </summary>
    private static void Literal(string text, LineBuilder builder, Style style)
    {
        var start = 0;
        foreach (Match match in WikiLink().Matches(text))
        {
            builder.Add(text[start..match.Index], style);
            var target = match.Groups["target"].Value;
            var name = match.Groups["alias"].Success ? match.Groups["alias"].Value
                       : target.EndsWith(".md", StringComparison.OrdinalIgnoreCase) ? target[..^3] : target;
            var piece = name.Replace("#", " > ", StringComparison.Ordinal);
            builder.Add(piece, match.Groups["embed"].Success
                ? style with { Italic = true, Color = "#5C5C5C" }
                : style with { Link = true });
            start = match.Index + match.Length;
        }
        builder.Add(text[start..], style);
    }

    /// <summary>
    /// An optional "!" marks an embed; the target cannot contain brackets or "|", and an optional
    /// alias follows "|".
    /// </summary>
    [GeneratedRegex(@"(?<embed>!)?\[\[(?<target>[^\[\]|]+)(?:\|(?<alias>[^\[\]]+))?\]\]")]
    private static partial Regex WikiLink();

    // --- Line layout ---

    private static double Baseline(double top, double size, double lineHeight)
        => top + (lineHeight - size) / 2 + size * 0.8;

    /// <summary>
    /// Code text always uses the monospace face, whatever its bold or italic flags.
    /// </summary>
    private static SkiaFont FaceOf(Style style)
        => style.Code ? Monospace.Value : CadFonts.Resolve(null, style.Bold, style.Italic);

    /// <summary>
    /// A value record struct, so == compares every field; Merge relies on this to join pieces.
    /// </summary>
    private readonly record struct Style(bool Bold = false, bool Italic = false, bool Code = false,
        bool Link = false, bool Strike = false, bool Mark = false,
        double Size = 16, string Color = "#222222");

    /// <summary>
    /// X is relative to the line's left edge; Width is already scaled by the style's size.
    /// </summary>
    private sealed record Piece(string Text, SkiaFont Face, Style Style, double X, double Width);

    /// <summary>
    /// Lines are wrapped greedily. Spaces between pieces are deferred until the next piece
    /// is known to fit, so a soft wrap never leaves or carries trailing whitespace.
    /// </summary>
    private sealed class LineBuilder(CanvasText owner, double left, double width, double size)
    {
        private readonly List<Piece> _pieces = [];
        /// <summary>
        /// Body size that line height falls back to after each flush.
        /// </summary>
        private readonly double _bodySize = size;
        /// <summary>
        /// _x is the next free position on the line; _pendingSpace is the width of a space that has
        /// not been placed yet.
        /// </summary>
        private double _x, _pendingSpace;
        /// <summary>
        /// A deferred space takes the style of the whitespace token, not of the word that follows.
        /// </summary>
        private Style? _spaceStyle;
        /// <summary>
        /// Largest font size placed on the current line; it sets that line's height.
        /// </summary>
        private double _maxSize = size;

        /// <summary>
        /// Whitespace at the start of a line is dropped, and any whitespace run collapses to one
        /// deferred space measured in the current style; in code, whitespace is placed verbatim.
        /// </summary>
        public void Add(string text, Style style)
        {
            if (owner.Full) return;
            foreach (var token in Tokens(text))
            {
                if (owner.Full) return;
                if (style.Code && char.IsWhiteSpace(token[0]))
                {
                    Place(token, style);
                }
                else if (char.IsWhiteSpace(token[0]))
                {
                    if (_pieces.Count > 0)
                    {
                        _pendingSpace = Measure(" ", style).Width;
                        _spaceStyle = style;
                    }
                }
                else
                {
                    Word(token, style);
                }
            }
        }

        /// <summary>
        /// Places one word, wrapping first when it and the pending space would overrun the width.
        /// </summary>
        private void Word(string word, Style style)
        {
            var (runs, wordWidth) = Measure(word, style);
            if (_pieces.Count > 0 && _x + _pendingSpace + wordWidth > width)
                Flush(false);

            // A token wider than a whole line (a long URL or identifier) is broken between
            // characters instead of overflowing the page margin.
            if (wordWidth > width && word.Length > 1)
            {
                var chunk = new StringBuilder();
                foreach (var letter in Letters(word))
                {
                    if (owner.Full) return;
                    // The whole chunk is measured again with the new letter, so shaping across
                    // letters counts toward the width.
                    var candidate = Measure(chunk + letter, style).Width;
                    if (chunk.Length > 0 && _x + candidate > width)
                    {
                        Place(chunk.ToString(), style);
                        Flush(false);
                        chunk.Clear();
                    }
                    chunk.Append(letter);
                }
                if (chunk.Length > 0) Place(chunk.ToString(), style);
                return;
            }

            // The deferred space is placed only now, once the word is known to fit on this line.
            if (_pieces.Count > 0 && _pendingSpace > 0)
            {
                var space = _spaceStyle ?? style;
                _pieces.Add(new Piece(" ", CanvasText.FaceOf(space), space, _x, _pendingSpace));
                _x += _pendingSpace;
            }
            _pendingSpace = 0;
            foreach (var run in runs)
            {
                // A word can yield several runs, each keeping its own typeface from
                // CanvasFonts.Layout.
                _pieces.Add(new Piece(run.Text, run.Typeface, style, _x, run.Advance * style.Size));
                _x += run.Advance * style.Size;
            }
            _maxSize = Math.Max(_maxSize, style.Size);
        }

        /// <summary>
        /// Appends text with no wrap check; used for code whitespace and for the chunks of a broken
        /// word.
        /// </summary>
        private void Place(string text, Style style)
        {
            foreach (var run in Measure(text, style).Runs)
            {
                _pieces.Add(new Piece(run.Text, run.Typeface, style, _x, run.Advance * style.Size));
                _x += run.Advance * style.Size;
            }

            _pendingSpace = 0;
            _maxSize = Math.Max(_maxSize, style.Size);
        }

        /// <summary>
        /// force=false does nothing on an empty line, so wrapping never emits a blank line;
        /// force=true always advances one line.
        /// </summary>
        public void Flush(bool force)
        {
            if (_pieces.Count == 0 && !force) return;
            // Once full, the pending line is discarded undrawn and the cursor stays put.
            if (owner.Full) { _pieces.Clear(); _x = 0; _pendingSpace = 0; return; }

            // Line height is 1.5 times the largest size on the line; body text at 16 gives 24.
            var height = _maxSize * 1.5;
            var top = owner._y;
            var baseline = Baseline(top, _maxSize, height);

            // Backgrounds go in a first pass, so highlight and code shading sit behind all of the
            // line's text.
            foreach (var piece in Merge(_pieces))
            {
                var s = piece.Style;
                if (s.Mark)
                    owner._svg.Rect(left + piece.X, top + (height - s.Size * 1.3) / 2,
                        piece.Width, s.Size * 1.3, 2, "#FFF3A3");
                else if (s.Code)
                    owner._svg.Rect(left + piece.X - 2, top + (height - s.Size * 1.35) / 2,
                        piece.Width + 4, s.Size * 1.35, 3, "#F5F5F5");
            }
            foreach (var piece in Merge(_pieces))
            {
                var s = piece.Style;
                var colour = s.Link ? "#7852EE" : s.Color;
                owner._svg.Text(left + piece.X, baseline, piece.Text, piece.Face, s.Size,
                    s.Bold && !s.Code, s.Italic, colour);
                // Strike-through sits 0.3 of the size above the baseline and the link underline
                // 0.12 below it; a struck link gets only the strike.
                if (s.Strike)
                    owner._svg.Line(left + piece.X, baseline - s.Size * 0.3,
                        left + piece.X + piece.Width, baseline - s.Size * 0.3, colour,
                        Math.Max(1, s.Size / 16));
                else if (s.Link)
                    owner._svg.Line(left + piece.X, baseline + s.Size * 0.12,
                        left + piece.X + piece.Width, baseline + s.Size * 0.12, colour,
                        Math.Max(0.75, s.Size / 20));
            }
            owner._y += height;
            _pieces.Clear();
            _x = 0;
            _pendingSpace = 0;
            _maxSize = _bodySize;
        }

        /// <summary>Coalesces neighbouring pieces that share a face and style into one run.</summary>
        private static IEnumerable<Piece> Merge(List<Piece> pieces)
        {
            // Pieces join only when they share the same face object and an equal style; the merged
            // width runs from the first piece's X to the end of the last.
            Piece? run = null;
            var text = new StringBuilder();
            foreach (var piece in pieces)
            {
                if (run is not null && ReferenceEquals(run.Face, piece.Face) && run.Style == piece.Style)
                {
                    text.Append(piece.Text);
                    run = run with { Width = piece.X + piece.Width - run.X };
                }
                else
                {
                    if (run is not null) yield return run with { Text = text.ToString() };
                    run = piece;
                    text.Clear().Append(piece.Text);
                }
            }
            if (run is not null) yield return run with { Text = text.ToString() };
        }

        private static (List<GlyphRun> Runs, double Width) Measure(string text, Style style)
        {
            // Advances are per unit of font size, so the width is their sum times Style.Size.
            var runs = CanvasFonts.Layout(text, FaceOf(style));
            return (runs, runs.Sum(r => r.Advance) * style.Size);
        }

        /// <summary>
        /// Splits text into words and whitespace runs. Each CJK character is a token of its
        /// own, so such text can wrap between any two characters.
        /// </summary>
        private static IEnumerable<string> Tokens(string text)
        {
            var start = 0;
            var i = 0;
            // For example, "ab 漢字c" yields "ab", " ", "漢", "字", "c".
            while (i < text.Length)
            {
                // A surrogate pair is read as one code point, so characters outside the Basic
                // Multilingual Plane are tested and emitted whole.
                var width = char.IsSurrogatePair(text, i) ? 2 : 1;
                var code = width == 2 ? char.ConvertToUtf32(text[i], text[i + 1]) : text[i];
                // A whitespace run, however long, is emitted as a single token.
                if (char.IsWhiteSpace(text[i]))
                {
                    if (i > start) yield return text[start..i];
                    var end = i;
                    while (end < text.Length && char.IsWhiteSpace(text[end])) end++;
                    yield return text[i..end];
                    i = start = end;
                    continue;
                }
                if (BreaksAnywhere(code))
                {
                    if (i > start) yield return text[start..i];
                    yield return text[i..(i + width)];
                    start = i + width;
                }
                i += width;
            }
            if (start < text.Length) yield return text[start..];
        }

        /// <summary>Individual letters of an oversized token, for breaking a long word.</summary>
        private static IEnumerable<string> Letters(string word)
        {
            // Keeps surrogate pairs together, so a broken word never splits a character in half.
            for (var i = 0; i < word.Length; i += char.IsSurrogatePair(word, i) ? 2 : 1)
                yield return word.Substring(i, char.IsSurrogatePair(word, i) ? 2 : 1);
        }

        /// <summary>True inside the CJK radical/ideograph/Kana, Hangul syllable, compatibility
        /// ideograph, fullwidth and supplementary ideograph ranges.</summary>
        private static bool BreaksAnywhere(int c)
            => c >= 0x2E80 && c <= 0x9FFF || c >= 0xAC00 && c <= 0xD7AF ||
               c >= 0xF900 && c <= 0xFAFF || c >= 0xFF00 && c <= 0xFFEF || c >= 0x20000 && c <= 0x3FFFF;
    }
}
