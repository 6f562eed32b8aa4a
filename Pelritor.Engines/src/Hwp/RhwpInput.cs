/*
 * Prepares an HWPX archive for a viewer by loading its header and section XML into memory, running
 * a fixed series of rewrites on those documents, and writing only the parts that changed into a
 * new copy of the archive. Prepare is the entry point: it substitutes font faces, splits runs so
 * wide punctuation and unmeasured letters get their own spaced character shapes, expands equation
 * scripts, pins relative shape sizes, wraps floating header pictures, anchors tables in cells for
 * HWP5-origin files, spaces equation lines and turns centred or bottom text boxes into top-aligned
 * ones. Several steps append charPr or paraPr entries to the one shared header document, so the
 * header is rewritten whenever any of them reports a change. PdfOptions separately picks fallback
 * font arguments through the same font lookup.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Hwp;

/// <summary>
/// 뷰어가 문서를 읽기 전에 HWPX 원천을 손보는 단계.
///
/// 글꼴 대체, 문장 부호·글자의 자간, 수식 스크립트, 그림·표·글상자 배치를 고쳐
/// 바뀐 부분만 새 HWPX 사본에 다시 쓴다.
/// </summary>
internal static partial class RhwpInput
{
    /// <summary>
    /// Archive entry whose presence alone marks the document as converted from HWP5; Prepare runs
    /// AnchorTablesInCells only when it exists.
    /// </summary>
    internal const string Hwp5OriginMarker = "META-INF/rhwp-hwp5-origin";

    /// <summary>표에 없는 글자의 넓이를 0.5글자로 어림한다.</summary>
    private const double UnmeasuredLetterGuess = 0.5;

    /// <summary>자간을 이 단위로 반올림해 중복 글자 모양을 줄인다.</summary>
    private const int LetterSpacingStep = 5;

    /// <summary>
    /// Uppercase equation commands that Split may peel off the front of a longer identifier; the
    /// longest matching prefix wins, so "INFx" yields "INF" rather than "IN".
    /// </summary>
    private static readonly string[] UpperCommands =
    [
        "CIRC", "SMALLINTER", "SMALLUNION", "SUBSET", "SUPERSET", "IN", "NOTIN", "OWNS", "INTER", "UNION",
        "APPROX", "EQUIV", "CONG", "DIV", "PLUSMINUS", "MINUSPLUS", "CDOT", "BULLET", "OPLUS", "FORALL",
        "EXIST", "THEREFORE", "BECAUSE", "DEG", "INF", "PARTIAL", "RARROW", "LARROW", "LRARROW",
        "EMPTYSET", "PROPTO"
    ];

    /// <summary>
    /// Lowercase commands are split off more cautiously, only when the remainder is one or two
    /// characters or all ASCII digits, so "sqrt2" becomes "sqrt 2" while "index" stays whole.
    /// </summary>
    private static readonly string[] LowerCommands =
    [
        "le", "ge", "root", "sqrt", "circ", "subset", "superset", "in", "notin", "approx", "equiv", "div",
        "pm", "mp", "cdot"
    ];

    /// <summary>
    /// Identifiers kept intact: an exact match ends splitting, and an entry longer than the matched
    /// command that prefixes the identifier vetoes the split, so "INFTYx" is not cut at "INF".
    /// </summary>
    private static readonly HashSet<string> Whole = new(StringComparer.Ordinal)
    {
        "left", "leq", "geq", "int", "inf", "inter", "cdots", "CDOTS", "SUBSETEQ", "SUPSETEQ", "INTER",
        "INF", "NOTIN", "notin", "pmatrix", "LEFT", "RIGHT", "LEQ", "GEQ", "INT", "INFTY", "infty", "DIVIDE"
    };

    /// <summary>
    /// Plain ASCII operators are replaced with spaced keywords after identifier splitting, e.g.
    /// "a&lt;=b" becomes "a LEQ b".
    /// </summary>
    private static readonly (string Op, string Replace)[] Operators =
    [
        ("!=", " NEQ "), ("<=", " LEQ "), (">=", " GEQ "), ("+-", " PLUSMINUS "), ("-+", " MINUSPLUS ")
    ];

    /// <summary>
    /// Local names of drawing objects whose sz FixShapeSizes may pin to their curSz.
    /// </summary>
    private static readonly string[] SizedObjects =
    [
        "rect", "ellipse", "arc", "polygon", "curve", "line", "connectLine", "container", "pic", "ole", "textart"
    ];

    /// <summary>
    /// Built once when the type initialises; maps each listed punctuation character to the header
    /// fontface language used to find its font and to the width WidenPunctuation compares the
    /// font's measured advance against.
    /// </summary>
    private static readonly Dictionary<char, (string Slot, double Width)> GuessedWidths = BuildGuesses();

    /// <summary>
    /// Spacing attributes written on every cloned charPr, so all slots carry the same value.
    /// </summary>
    private static readonly string[] Slots = ["hangul", "latin", "hanja", "japanese", "other", "symbol", "user"];

    /// <summary>
    /// Returns flat option/value pairs: each fallback option is emitted with the first family in
    /// its list that the lookup reports usable, and is left out when none is. For example, if only
    /// Arial and Menlo are usable, the result is --fallback-sans Arial --fallback-mono Menlo.
    /// </summary>
    public static IReadOnlyList<string> PdfOptions(Func<string, InstalledFont?>? lookup = null)
    {
        // A caller can inject a lookup; otherwise fonts are queried through RhwpFonts.Find.
        lookup ??= RhwpFonts.Find;
        var options = new List<string>();
        bool HasUsableFont(string f) => lookup(f) is { Usable: true };
        void AddFallbackOption(string option, IReadOnlyList<string> families)
        {
            var family = families.FirstOrDefault(f => lookup(f) is { Usable: true });
            if (family is null)
            {
                return;
            }
            options.Add(option);
            options.Add(family);
        }

        AddFallbackOption("--fallback-serif", ["Times New Roman", "Noto Serif", "DejaVu Serif", "Georgia", "Liberation Serif"]);
        AddFallbackOption("--fallback-sans", ["Segoe UI", "Tahoma", "Arial", "Noto Sans", "DejaVu Sans", "Helvetica", "Liberation Sans"]);

        AddFallbackOption("--fallback-mono", ["Cascadia Mono", "Consolas", "SF Mono", "Menlo", "Noto Sans Mono", "DejaVu Sans Mono", "Liberation Mono"]);

        // 쓸 수 있는 수식 글꼴이 하나도 없을 때만 Cambria Math를 수식 글꼴로 준다.
        if (!new[] { "Latin Modern Math", "STIX Two Math", "Arial Unicode MS" }.Any(HasUsableFont))
        {
            // Cambria Math must itself be usable; otherwise no equation option is added at all.
            var cambria = lookup("Cambria Math");
            if (cambria is { Usable: true })
            {
                options.Add("--equation-font");
                options.Add("Cambria Math");
            }
        }
        return options;
    }

    /// <summary>
    /// Returns the path of a new archive in workDirectory, or null when the input has no
    /// Contents/header.xml, when no step changed anything, or when the archive or its XML is
    /// malformed. The input file is only read and copied; all edits go to the copy. Other
    /// exceptions, such as I/O failures, propagate to the caller.
    /// </summary>
    public static string? Prepare(string hwpx, string workDirectory,
        Func<string, InstalledFont?>? lookup = null)
    {
        try
        {
            // Maps archive entry names to the documents to rewrite; steps add entries as they
            // report changes, and re-adding a name is harmless because the value is the same
            // document object.
            var parts = new Dictionary<string, XDocument>(StringComparer.Ordinal);
            XDocument? header = null;
            var sections = new List<(string Name, XDocument Xml)>();
            var hwp5 = false;
            // All XML is loaded inside this block, so the read-only archive is released before the
            // copy is made and reopened for update.
            using (var zip = ZipFile.OpenRead(hwpx))
            {
                var headerEntry = zip.GetEntry("Contents/header.xml");
                if (headerEntry is null)
                {
                    return null;
                }
                // One BoundedXml instance loads the header and every section.
                var xml = new BoundedXml();
                header = Load(xml, headerEntry);
                hwp5 = zip.GetEntry(Hwp5OriginMarker) is not null;
                // Sections are collected in archive order by name prefix and suffix; a document
                // with none still proceeds with an empty text sample, so header-only steps can
                // apply.
                foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("Contents/section", StringComparison.Ordinal)
                                                           && e.FullName.EndsWith(".xml", StringComparison.Ordinal)))
                {
                    sections.Add((entry.FullName, Load(xml, entry)));
                }
            }
            // 글꼴 대체는 문서가 쓴 글자를 보고 정한다.
            var text = new StringBuilder();
            foreach (var (_, section) in sections)
            {
                foreach (var node in section.Descendants().Where(e => e.Name.LocalName == "t"))
                {
                    // Sampling stops once the buffer reaches 200,000 characters; the check comes
                    // before each append, so the last node may carry it past that.
                    if (text.Length < 200_000)
                    {
                        text.Append(node.Value);
                    }
                }
            }
            // The default is applied here too so every helper below receives the same non-null
            // lookup.
            lookup ??= RhwpFonts.Find;
            // ApplyFonts runs before WidenPunctuation so punctuation widths are measured in the
            // substituted faces rather than the original ones.
            var fonts = ApplyFonts(header, text.ToString(), lookup);
            if (fonts)
            {
                parts["Contents/header.xml"] = header;
            }
            // Widening can edit runs in any section and adds charPr entries to the header, so on
            // any change the header and every section are scheduled for rewriting.
            var widened = WidenPunctuation(header, sections.Select(s => s.Xml).ToList(), lookup);
            if (widened)
            {
                parts["Contents/header.xml"] = header;
                foreach (var (name, xml) in sections)
                {
                    parts[name] = xml;
                }
            }
            foreach (var (name, section) in sections)
            {
                // The non-short-circuiting | runs each step on every section, left to right,
                // whatever the earlier ones returned, while && limits table anchoring to
                // HWP5-origin documents.
                var changed = FixShapeSizes(section) | NormaliseEquations(section)
                              | GroupFloatingHeaderPictures(section)
                              | ShowHeaderPictures(section)
                              | (hwp5 && AnchorTablesInCells(section));
                // SpaceEquationLines adds paraPr entries to the header, so it marks the header as
                // well; AlignTextBoxes only edits the section and runs afterwards, so its
                // TextMetrics sees any paragraph shapes just added.
                if (SpaceEquationLines(section, header))
                {
                    parts[name] = section;
                    parts["Contents/header.xml"] = header;
                }
                if (AlignTextBoxes(section, header, lookup))
                {
                    parts[name] = section;
                }
                if (changed)
                {
                    parts[name] = section;
                }
            }
            if (parts.Count == 0)
            {
                return null;
            }
            // A GUID-based name keeps repeated or concurrent calls in the same work directory from
            // colliding.
            var output = Path.Combine(workDirectory, $"rhwp-{Guid.NewGuid():N}.hwpx");
            File.Copy(hwpx, output);
            using var archive = ZipFile.Open(output, ZipArchiveMode.Update);
            foreach (var (name, xml) in parts)
            {
                // Every name in parts was read from the original archive, so the entry exists;
                // deleting and recreating it under the same name replaces its content entirely.
                archive.GetEntry(name)!.Delete();
                using var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
                // DisableFormatting writes the trees without added indentation, keeping the
                // whitespace preserved at load time.
                xml.Save(stream, SaveOptions.DisableFormatting);
            }
            return output;
        }
        catch (Exception ex) when (ex is InvalidDataException or XmlException)
        {
            // Only corrupt archives and malformed XML are mapped to null here.
            return null;
        }
    }

    /// <summary>
    /// Whitespace is preserved because the text inside t elements is document content.
    /// </summary>
    private static XDocument Load(BoundedXml parts, ZipArchiveEntry entry) =>
        parts.Load(entry, LoadOptions.PreserveWhitespace);

    /// <summary>
    /// Collects every font element that has a face and sits directly in a fontface, paired with
    /// that fontface's lang (empty when missing), asks RhwpFonts.Plan for replacements keyed by
    /// (lang, face) given the sampled text, and rewrites each matching face. Returns true whenever
    /// the plan has any entries.
    /// </summary>
    private static bool ApplyFonts(XDocument header, string text, Func<string, InstalledFont?> lookup)
    {
        var ids = header.Descendants()
            .Where(e => e.Name.LocalName == "font" && e.Attribute("face") is not null
                        && e.Parent?.Name.LocalName == "fontface")
            .Select(e => (Element: e, Lang: (string?)e.Parent!.Attribute("lang") ?? "",
                Face: (string)e.Attribute("face")!))
            .ToList();
        var plan = RhwpFonts.Plan(ids.Select(f => (f.Lang, f.Face)).ToList(), text, lookup);
        foreach (var (element, lang, face) in ids)
        {
            if (plan.TryGetValue((lang, face), out var replacement))
            {
                element.SetAttributeValue("face", replacement);
            }
        }
        return plan.Count > 0;
    }

    /// <summary>
    /// For each listed drawing object with both sz and curSz children, a relative sz (either
    /// dimension not ABSOLUTE) takes the curSz width and height and both dimensions become
    /// ABSOLUTE. Example: sz with widthRelTo="PAPER" and curSz 12000×8000 becomes sz 12000×8000,
    /// absolute. Objects already absolute in both directions, or whose curSz lacks a positive
    /// integer width or height, are left as they are.
    /// </summary>
    internal static bool FixShapeSizes(XDocument section)
    {
        var changed = false;
        foreach (var shape in section.Descendants().Where(e => SizedObjects.Contains(e.Name.LocalName)))
        {
            var size = shape.Elements().FirstOrDefault(e => e.Name.LocalName == "sz");
            var current = shape.Elements().FirstOrDefault(e => e.Name.LocalName == "curSz");
            if (size is null || current is null)
            {
                continue;
            }
            // A missing relTo attribute counts as absolute.
            var absolute = (string?)size.Attribute("widthRelTo") is null or "ABSOLUTE"
                           && (string?)size.Attribute("heightRelTo") is null or "ABSOLUTE";
            if (absolute || !int.TryParse((string?)current.Attribute("width"), out var width) || width <= 0
                || !int.TryParse((string?)current.Attribute("height"), out var height) || height <= 0)
            {
                continue;
            }
            size.SetAttributeValue("width", width);
            size.SetAttributeValue("height", height);
            size.SetAttributeValue("widthRelTo", "ABSOLUTE");
            size.SetAttributeValue("heightRelTo", "ABSOLUTE");
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// 머리말·꼬리말에서 글 없이 그림만 든 문단에 빈칸 글자를 넣어 그림이 보이게 한다.
    /// </summary>
    internal static bool ShowHeaderPictures(XDocument section)
    {
        var changed = false;
        // Paragraphs are found at any depth under a header or footer, so those nested in objects
        // inside them are visited too.
        foreach (var paragraph in section.Descendants().Where(e => e.Name.LocalName is "header" or "footer")
                     .SelectMany(e => e.Descendants().Where(p => p.Name.LocalName == "p")))
        {
            var runs = paragraph.Elements().Where(e => e.Name.LocalName == "run").ToList();
            var children = runs.SelectMany(r => r.Elements()).ToList();
            // Only direct run children are inspected: a paragraph qualifies when some run holds a
            // pic and every t in its runs is empty or absent.
            if (!children.Any(e => e.Name.LocalName == "pic")
                || children.Any(e => e.Name.LocalName == "t" && e.Value.Length > 0))
            {
                continue;
            }
            var text = children.FirstOrDefault(e => e.Name.LocalName == "t");
            if (text is not null)
            {
                // An existing empty t is reused; otherwise a t is appended to the last run, which
                // exists because a pic was found in some run.
                text.Value = " ";
            }
            else
            {
                runs[^1].Add(new XElement(runs[^1].Name.Namespace + "t", " "));
            }
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// 머리말·꼬리말에서 글자처럼 취급하지 않는 그림을 묶음 개체로 감싸고,
    /// 글이 없는 문단에는 빈칸 글자를 넣는다.
    /// </summary>
    internal static bool GroupFloatingHeaderPictures(XDocument section)
    {
        var changed = false;
        // Only paragraphs directly under a header or footer subList and not yet laid out (no
        // linesegarray) are considered; ToList snapshots them because pictures are replaced while
        // iterating.
        foreach (var paragraph in section.Descendants().Where(e => e.Name.LocalName is "header" or "footer")
                     .Elements().Where(e => e.Name.LocalName == "subList")
                     .Elements().Where(e => e.Name.LocalName == "p" && Child(e, "linesegarray") is null)
                     .ToList())
        {
            var runs = paragraph.Elements().Where(e => e.Name.LocalName == "run").ToList();
            // Targets are pictures directly inside runs whose pos has treatAsChar="0"; the list is
            // materialised before ReplaceWith detaches them.
            var targets = runs.Elements()
                .Where(e => e.Name.LocalName == "pic" && (string?)Child(e, "pos")?.Attribute("treatAsChar") == "0")
                .ToList();
            foreach (var picture in targets)
            {
                // Deep-copies those named direct children of the picture that exist, in the order
                // given, skipping missing ones.
                IEnumerable<XElement> CopyChildren(params string[] names) =>
                    names.Select(name => Child(picture, name))
                        .OfType<XElement>()
                        .Select(child => new XElement(child));

                // The container takes the picture's attributes, copies of its layout children
                // before a full copy of the picture and copies of its size and placement children
                // after, so it carries the same attributes, size and placement elements as the
                // picture it replaces.
                var container = new XElement(picture.Name.Namespace + "container", picture.Attributes());
                container.Add(CopyChildren("offset", "orgSz", "curSz", "flip", "rotationInfo",
                    "renderingInfo"));
                container.Add(new XElement(picture));
                container.Add(CopyChildren("sz", "pos", "outMargin"));
                picture.ReplaceWith(container);
            }
            // Paragraphs without floating pictures skip the text step and do not count as changed.
            if (targets.Count == 0)
            {
                continue;
            }
            // Children are re-read after replacement; the containers now stand as direct run
            // children where the pictures were.
            var children = runs.SelectMany(e => e.Elements()).ToList();
            var texts = children.Where(e => e.Name.LocalName == "t").ToList();
            // As in ShowHeaderPictures, a blank t is filled with a space, or a new t is appended
            // to the last run, so the paragraph ends up with some text.
            if (!texts.Any(e => e.Value.Length > 0))
            {
                var first = texts.FirstOrDefault();
                if (first is not null)
                {
                    first.Value = " ";
                }
                else
                {
                    runs[^1].Add(new XElement(runs[^1].Name.Namespace + "t", " "));
                }
            }
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// 표 칸 안에서 위아래 배치 표 하나만 든 문단의 줄 위치를 표 위쪽으로 당긴다.
    /// </summary>
    internal static bool AnchorTablesInCells(XDocument section)
    {
        var changed = false;
        // Only paragraphs directly inside a table cell's subList are considered.
        foreach (var paragraph in section.Descendants().Where(e => e.Name.LocalName == "p"
                     && e.Parent?.Name.LocalName == "subList"
                     && e.Parent.Parent?.Name.LocalName == "tc"))
        {
            var children = paragraph.Elements().Where(e => e.Name.LocalName == "run")
                .SelectMany(r => r.Elements()).ToList();
            // Everything under the runs that is not a t counts as an object, so the paragraph must
            // hold exactly one such element, a tbl, alongside only blank text.
            var objects = children.Where(e => e.Name.LocalName != "t").ToList();
            if (objects.Count != 1 || objects[0].Name.LocalName != "tbl"
                || children.Any(e => e.Name.LocalName == "t" && !string.IsNullOrWhiteSpace(e.Value)))
            {
                continue;
            }
            var table = objects[0];
            var segments = Child(paragraph, "linesegarray")?.Elements().ToList();
            var pos = Child(table, "pos");
            var size = Child(table, "sz");
            // The table must float (not treated as a character), wrap top and bottom, be
            // positioned relative to this paragraph with top or default vertical alignment, and
            // the paragraph must have exactly one laid-out line.
            if (segments is not { Count: 1 } || pos is null || size is null
                || (string?)table.Attribute("textWrap") != "TOP_AND_BOTTOM"
                || (string?)pos.Attribute("treatAsChar") != "0"
                || (string?)pos.Attribute("vertRelTo") != "PARA"
                || (string?)pos.Attribute("vertAlign") is not (null or "TOP"))
            {
                continue;
            }
            var segment = segments[0];
            if (Number(segment, "vertpos") is not { } vertpos || Number(pos, "vertOffset") is not { } offset
                || Number(size, "height") is not { } height)
            {
                continue;
            }
            var margin = Child(table, "outMargin");
            // The new line position backs out the table's vertical offset, its height and both
            // outer margins. Example: vertpos 3000, vertOffset 200, height 2000 and margins of 100
            // and 100 give top 600.
            var top = vertpos - offset - height - (Number(margin, "top") ?? 0) - (Number(margin, "bottom") ?? 0);
            // The floor is the bottom of the last line of the nearest earlier sibling paragraph,
            // or 0 when there is none, so the moved line does not start above the previous line's
            // bottom.
            var previous = Child(paragraph.ElementsBeforeSelf().LastOrDefault(e => e.Name.LocalName == "p"),
                "linesegarray")?.Elements().LastOrDefault();
            var floor = previous is null
                ? 0
                : (Number(previous, "vertpos") ?? 0) + (Number(previous, "vertsize") ?? 0);
            // The line only ever moves upward, and only when the result stays at or below the
            // floor; with the example above and a floor of 500, vertpos becomes 600.
            if (top >= floor && top < vertpos)
            {
                segment.SetAttributeValue("vertpos", top);
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// First direct child with the given local name, ignoring namespace; a null element yields
    /// null, which lets callers chain lookups.
    /// </summary>
    private static XElement? Child(XElement? element, string name) =>
        element?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    /// <summary>
    /// Parses an integer attribute, giving null when the element or attribute is missing or not an
    /// integer.
    /// </summary>
    private static int? Number(XElement? element, string attribute) =>
        int.TryParse((string?)element?.Attribute(attribute), out var value) ? value : null;

    /// <summary>
    /// Rewrites each equation script whose normalised form differs and reports whether any did.
    /// </summary>
    private static bool NormaliseEquations(XDocument section)
    {
        var changed = false;
        foreach (var node in section.Descendants().Where(e => e.Name.LocalName == "script"
                                                             && e.Parent?.Name.LocalName == "equation"))
        {
            var updated = NormaliseEquation(node.Value);
            if (updated != node.Value)
            {
                node.Value = updated;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Splitting on double quotes leaves unquoted text at even indexes, so only those segments are
    /// rewritten and quoted literals pass through; with an unbalanced quote, everything after it is
    /// left untouched. Within a segment identifiers are split first, then operators replaced.
    /// Example: sqrt2&lt;=x"a&lt;=b" becomes sqrt 2 LEQ x"a&lt;=b".
    /// </summary>
    internal static string NormaliseEquation(string script)
    {
        var quoted = script.Split('"');
        for (var i = 0; i < quoted.Length; i += 2)
        {
            var segment = Identifier().Replace(quoted[i], match => Split(match.Value));
            foreach (var (op, replace) in Operators)
            {
                segment = segment.Replace(op, replace, StringComparison.Ordinal);
            }
            quoted[i] = segment;
        }
        return string.Join('"', quoted);
    }

    /// <summary>
    /// Repeatedly peels the longest acceptable command off the front and continues with the
    /// remainder, until an exact Whole match, no acceptable command, a command equal to the whole
    /// remainder, or a vetoing Whole prefix ends it; the pieces are joined with single spaces.
    /// Examples: "CDOTx" gives "CDOT x" and "lex" gives "le x".
    /// </summary>
    private static string Split(string identifier)
    {
        var parts = new List<string>();
        while (true)
        {
            if (Whole.Contains(identifier))
            {
                parts.Add(identifier);
                break;
            }
            var command = UpperCommands.Where(c => identifier.StartsWith(c, StringComparison.Ordinal))
                .MaxBy(c => c.Length);
            if (command is null)
            {
                var lower = LowerCommands.Where(c => identifier.StartsWith(c, StringComparison.Ordinal))
                    .MaxBy(c => c.Length);
                var rest = lower is null ? "" : identifier[lower.Length..];
                // A lowercase match is kept only when something follows it and that remainder is
                // at most two characters or all digits; otherwise the identifier is added whole
                // below.
                command = rest.Length > 0 && (rest.Length <= 2 || rest.All(char.IsAsciiDigit)) ? lower : null;
            }
            if (command is null || command.Length == identifier.Length
                || Whole.Any(w => identifier.StartsWith(w, StringComparison.Ordinal) && w.Length > command.Length))
            {
                parts.Add(identifier);
                break;
            }
            parts.Add(command);
            identifier = identifier[command.Length..];
        }
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Identifiers start with an ASCII letter and continue with ASCII letters or digits, so
    /// non-ASCII text is never split.
    /// </summary>
    [GeneratedRegex("[A-Za-z][A-Za-z0-9]*")]
    private static partial Regex Identifier();

    /// <summary>로마자 확장 글자는 라틴 자리부터, 나머지는 한글 자리부터 본다.</summary>
    private static string[] LetterSlots(char c)
    {
        // These ranges are the Latin Extended-A, Latin Extended-B and Latin Extended Additional
        // blocks.
        if (c is >= '\u0100' and <= '\u024f' or >= '\u1e00' and <= '\u1eff')
        {
            return ["LATIN", "HANGUL"];
        }
        return ["HANGUL", "LATIN"];
    }

    /// <summary>넓이를 어림하는 문장 부호와 그 글꼴 자리.</summary>
    private static Dictionary<char, (string Slot, double Width)> BuildGuesses()
    {
        // Curly single quotes get a narrower assumed width than the other punctuation, which all
        // use UnmeasuredLetterGuess.
        var guesses = new Dictionary<char, (string, double)> { ['‘'] = ("HANGUL", 0.3), ['’'] = ("HANGUL", 0.3) };
        const double half = RhwpInput.UnmeasuredLetterGuess;
        foreach (var c in "“”—―–‥…•※‰′℃")
        {
            guesses[c] = ("HANGUL", half);
        }
        // These characters are looked up through the SYMBOL fontface rather than HANGUL.
        foreach (var c in "、。〃々〇〈〉《》「」『』【】〔〕〖〗〝〞")
        {
            guesses[c] = ("SYMBOL", half);
        }
        return guesses;
    }

    /// <summary>
    /// Walks every run of every section and, where a character needs spacing different from its
    /// run's charPr, clones that charPr with the new spacing and splits the run so those characters
    /// point at the clone. Two memos bound the work: spacings caches the result per (charPr id,
    /// character), including nulls, and widened reuses one clone per (charPr id, spacing). Without
    /// a charProperties element nothing is changed.
    /// </summary>
    internal static bool WidenPunctuation(XDocument header, IReadOnlyList<XDocument> sections,
        Func<string, InstalledFont?> lookup)
    {
        var charProperties = header.Descendants().FirstOrDefault(e => e.Name.LocalName == "charProperties");
        if (charProperties is null)
        {
            return false;
        }
        // charPr elements are indexed by id, a missing id keyed as empty; duplicate ids make
        // ToDictionary throw.
        var shapes = charProperties.Elements().Where(e => e.Name.LocalName == "charPr")
            .ToDictionary(e => (string?)e.Attribute("id") ?? "", e => e);
        // Font ids resolve per fontface lang: a fontRef hangul="3" is looked up as
        // faces["HANGUL"]["3"].
        var faces = header.Descendants().Where(e => e.Name.LocalName == "fontface")
            .ToDictionary(e => (string?)e.Attribute("lang") ?? "", e => e.Elements()
                .Where(f => f.Name.LocalName == "font")
                .ToDictionary(f => (string?)f.Attribute("id") ?? "", f => (string?)f.Attribute("face") ?? ""));
        // New ids continue after the largest numeric id; non-numeric ids count as 0, and with no
        // charPr at all the first new id is 0.
        int nextId = shapes.Keys.Select(k => int.TryParse(k, out var id) ? id : 0).DefaultIfEmpty(-1).Max() + 1;
        // 글자 모양과 글자마다 한 번만 잰다.
        var spacings = new Dictionary<(string Shape, char C), int?>();
        var widened = new Dictionary<(string Shape, int Spacing), string>();

        int? SpacingFor(string id, char c)
        {
            if (spacings.TryGetValue((id, c), out var cached))
            {
                return cached;
            }
            int? gap = null;
            // Listed punctuation is measured in its slot's font and widened only when that font
            // looks Chinese or Japanese and its advance exceeds the guess by more than 0.05.
            if (GuessedWidths.TryGetValue(c, out var guess) && shapes.TryGetValue(id, out var shape))
            {
                var slot = guess.Slot.ToLowerInvariant();
                var face = (string?)Child(shape, "fontRef")?.Attribute(slot);
                var family = face is not null && faces.TryGetValue(guess.Slot, out var ids)
                    ? ids.GetValueOrDefault(face) : null;
                if (family is { Length: > 0 } && lookup(family) is { Usable: true, Advance: { } advance } font
                    && Guesses(family, font)
                    && advance((int)c) is { } width && width > guess.Width + 0.05)
                {
                    var existing = Number(Child(shape, "spacing"), slot) ?? 0;
                    // The new spacing scales the existing spaced width by measured over guessed
                    // width. Example: guess 0.5, measured 1.0 and existing spacing 0 give 200 −
                    // 100 = 100; existing −10 gives 180 − 100 = 80; results are clamped to
                    // −50..500.
                    gap = Math.Clamp((int)Math.Round(width / guess.Width * (100 + existing)) - 100, -50, 500);
                }
            }
            else if (char.IsLetter(c) && ComplexScripts.IsUnmeasuredLetter(c)
                     && shapes.TryGetValue(id, out var letterShape))
            {
                // Other letters use LetterSpacing only when ComplexScripts marks them unmeasured
                // and the run's charPr exists.
                gap = LetterSpacing(letterShape, c);
            }

            // Null results are cached too, so a character that needs no change is not measured
            // again for the same shape.
            spacings[(id, c)] = gap;
            return gap;
        }

        // 표에 없는 글자는 실제 글꼴로 재어 0.5글자에서 어긋난 만큼 자간을 준다.
        int? LetterSpacing(XElement shape, char c)
        {
            const double key = UnmeasuredLetterGuess;
            // Slots are tried in LetterSlots order, and the first with a usable font reporting a
            // positive advance decides the result; later slots are not consulted.
            foreach (var slot in LetterSlots(c))
            {
                var attribute = slot.ToLowerInvariant();
                var face = (string?)Child(shape, "fontRef")?.Attribute(attribute);
                var family = face is not null && faces.TryGetValue(slot, out var ids) ? ids.GetValueOrDefault(face) : null;
                var font = family is { Length: > 0 } ? lookup(family) : null;
                if (font is not { Usable: true, Advance: { } measure } || measure((int)c) is not { } advance || advance <= 0)
                {
                    continue;
                }
                var existing = Number(Child(shape, "spacing"), attribute) ?? 0;
                // Spacing is rounded to multiples of LetterSpacingStep and clamped to −50..200.
                // Example: advance 0.6 with existing 0 gives 0.6 / 0.5 × 100 − 100 = 20; advance
                // 0.51 gives 2, which rounds to 0.
                var gap = Math.Clamp((int)Math.Round((advance / key * (100 + existing) - 100) / LetterSpacingStep) * LetterSpacingStep, -50, 200);
                // A result less than one step from the existing spacing returns null, so the
                // letter keeps its run's shape.
                return Math.Abs(gap - existing) >= LetterSpacingStep ? gap : null;
            }
            return null;
        }

        // Returns the id of a charPr equal to the given one except for spacing, creating and
        // appending it only the first time a (shape, spacing) pair is seen. The id must exist in
        // shapes, which holds because SpacingFor returns a value only for known ids.
        string CloneWithSpacing(string id, int spacing)
        {
            if (widened.TryGetValue((id, spacing), out var replacement))
            {
                return replacement;
            }
            var copy = new XElement(shapes[id]); // 굵게·기울림을 보존한다
            var identifier = (nextId++).ToString(CultureInfo.InvariantCulture);
            copy.SetAttributeValue("id", identifier);
            var spacingElement = Child(copy, "spacing");
            // A missing spacing element is inserted after ratio, else after fontRef, else as the
            // first child.
            if (spacingElement is null)
            {
                spacingElement = new XElement(copy.Name.Namespace + "spacing");
                var anchor = Child(copy, "ratio") ?? Child(copy, "fontRef");
                if (anchor is not null)
                {
                    anchor.AddAfterSelf(spacingElement);
                }
                if (spacingElement.Parent is null)
                {
                    copy.AddFirst(spacingElement);
                }
            }
            // Every slot gets the same value, overwriting any per-slot spacing the original had.
            foreach (var slot in Slots)
            {
                spacingElement.SetAttributeValue(slot, spacing);
            }
            charProperties.Add(copy);
            return widened[(id, spacing)] = identifier;
        }

        var changed = false;
        foreach (var section in sections)
        {
            // Runs are snapshotted with ToList because matching runs are replaced while iterating.
            foreach (var node in section.Descendants().Where(e => e.Name.LocalName == "run").ToList())
            {
                var id = (string?)node.Attribute("charPrIDRef") ?? "";
                // A t needs work when it holds any listed punctuation, even if its spacing later
                // proves null, or an unmeasured letter whose spacing is non-null.
                bool NeedsWidening(XElement e) =>
                    e.Name.LocalName == "t" && e.Value.Any(c => GuessedWidths.ContainsKey(c)
                        || (char.IsLetter(c) && ComplexScripts.IsUnmeasuredLetter(c) && SpacingFor(id, c) is not null));
                string? ShapeFor(char c) => SpacingFor(id, c) is { } spacing ? CloneWithSpacing(id, spacing) : null;
                if (!node.Elements().Any(NeedsWidening))
                {
                    continue;
                }
                // The run is replaced by one or more runs; when no character gets a different
                // shape the result is a single equivalent run, and the document still counts as
                // changed.
                node.ReplaceWith(SplitRun(node, ShapeFor));
                changed = true;
            }
        }
        if (changed)
        {
            // itemCnt is recounted so the declared count matches the charPr elements once clones
            // are added.
            charProperties.SetAttributeValue("itemCnt", charProperties.Elements()
                .Count(e => e.Name.LocalName == "charPr"));
        }
        return changed;
    }

    /// <summary>중국어·일본어 글꼴인지를 스크립트나, 한자는 있고 한글은 없는 글리프 표로 가린다.</summary>
    private static bool Guesses(string face, InstalledFont font) =>
        RhwpFonts.Script(face) is "zh-Hans" or "zh-Hant" or "ja"
        || font.Has(0x4e00) && !font.Has(0xac00);

    /// <summary>글자마다 고른 글자 모양에 따라 글줄을 여러 조각으로 나눈다.</summary>
    private static List<XElement> SplitRun(XElement run, Func<char, string?> shapeOf)
    {
        // Walks the run's nodes in order, grouping consecutive characters with the same chosen id
        // into one output run; each output run copies the original attributes except charPrIDRef,
        // which it sets to its own id, and characters with no chosen shape keep the run's id.
        // Example: run 7 with text A“B, where only “ maps to 12, becomes run 7 t"A", run 12 t"“",
        // run 7 t"B".
        var runId = (string?)run.Attribute("charPrIDRef") ?? "";
        var pieces = new List<XElement>();
        XElement? current = null;
        string? currentId = null;
        XElement? text = null;
        // Starts a new output run only when the id differs from the current one, resetting text so
        // the next characters open a fresh t there.
        XElement Piece(string id)
        {
            if (current is null || currentId != id)
            {
                current = new XElement(run.Name,
                    run.Attributes().Where(q => q.Name.LocalName != "charPrIDRef"));
                current.SetAttributeValue("charPrIDRef", id);
                currentId = id;
                pieces.Add(current);
                text = null;
            }
            return current;
        }
        foreach (var node in run.Nodes())
        {
            if (node is XElement element && element.Name.LocalName == "t")
            {
                // Opens an attribute-only copy of the source t in the current piece on first use
                // and reuses it until the piece changes or this t ends.
                XElement Text(string id)
                {
                    var piece = Piece(id);
                    if (text is null)
                    {
                        text = new XElement(element.Name, element.Attributes());
                        piece.Add(text);
                    }
                    return text;
                }
                foreach (var part in element.Nodes())
                {
                    if (part is XText charData)
                    {
                        var value = charData.Value;
                        for (var i = 0; i < value.Length;)
                        {
                            // Each maximal stretch of characters sharing an id is added as one
                            // text node.
                            var id = shapeOf(value[i]) ?? runId;
                            var j = i + 1;
                            while (j < value.Length && (shapeOf(value[j]) ?? runId) == id)
                            {
                                j++;
                            }
                            Text(id).Add(value[i..j]);
                            i = j;
                        }
                    }
                    else
                    {
                        // Elements inside t keep the run's original shape.
                        Text(runId).Add(part is XElement child ? new XElement(child) : part);
                    }
                }
                if (!element.Nodes().Any())
                {
                    Text(runId); // 빈 t도 남긴다
                }
                // Resetting text makes each source t map to its own t elements in the output, even
                // when consecutive t's share an id.
                text = null;
            }
            else
            {
                // Nodes other than t are copied into a piece with the original id, which also
                // closes any open t.
                Piece(runId).Add(node is XElement child ? new XElement(child) : node);
                text = null;
            }
        }
        return pieces;
    }

    /// <summary>
    /// 가운데·아래 맞춤 글상자의 글 높이를 어림해 남는 높이를 위쪽 여백으로 옮기고 위 맞춤으로 바꾼다.
    /// </summary>
    internal static bool AlignTextBoxes(XDocument section, XDocument header, Func<string, InstalledFont?> lookup)
    {
        // Targets subList children of drawText that are aligned CENTER or BOTTOM.
        var boxes = section.Descendants()
            .Where(e => e.Name.LocalName == "subList"
                        && e.Parent?.Name.LocalName == "drawText"
                        && (string?)e.Attribute("vertAlign") is "CENTER" or "BOTTOM")
            .ToList();
        if (boxes.Count == 0)
        {
            return false;
        }
        var metrics = new TextMetrics(header, lookup);
        var changed = false;
        foreach (var box in boxes)
        {
            var paragraphs = box.Elements().Where(e => e.Name.LocalName == "p").ToList();
            // Boxes already laid out (a linesegarray present) or whose runs hold anything other
            // than t and ctrl are skipped, since the height estimate only handles text.
            if (paragraphs.Count == 0
                || paragraphs.Any(p => Child(p, "linesegarray") is not null)
                || paragraphs.Any(p => p.Elements().Where(e => e.Name.LocalName == "run")
                    .Elements().Any(e => e.Name.LocalName is not ("t" or "ctrl"))))
            {
                continue;
            }
            // textMargin sits in drawText beside the subList, and sz in the object that contains
            // drawText.
            var margin = Child(box.Parent, "textMargin");
            var size = Child(box.Parent?.Parent, "sz");
            if (margin is null || Number(size, "width") is not { } width || Number(size, "height") is not { } height)
            {
                continue;
            }
            var top = Number(margin, "top") ?? 0;
            // inner is the usable height and columnWidth the wrapping width passed to the metrics.
            var inner = height - top - (Number(margin, "bottom") ?? 0);
            var columnWidth = width - (Number(margin, "left") ?? 0) - (Number(margin, "right") ?? 0);
            if (inner <= 0 || columnWidth <= 0)
            {
                continue;
            }

            // The slack goes into the top margin: all of it for BOTTOM, half (integer division)
            // for CENTER. Example: height 5000, top and bottom margins of 100 and estimated text
            // 1800 give slack 3000, so a centred box gets top margin 1600. Text taller than the
            // box gives zero slack, but the alignment still becomes TOP.
            var bottom = Math.Max(0, inner - metrics.Height(paragraphs, columnWidth));
            margin.SetAttributeValue("top", top + ((string?)box.Attribute("vertAlign") == "BOTTOM" ? bottom : bottom / 2));
            box.SetAttributeValue("vertAlign", "TOP");
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// 글자처럼 놓인 수식이 줄 높이를 넘는 문단에 문단 위아래 간격을 더한 문단 모양을 준다.
    /// </summary>
    internal static bool SpaceEquationLines(XDocument section, XDocument header)
    {
        // Without a paraProperties element nothing is changed.
        var paragraphs = header.Descendants().FirstOrDefault(e => e.Name.LocalName == "paraProperties");
        if (paragraphs is null)
        {
            return false;
        }
        var byShape = paragraphs.Elements().Where(e => e.Name.LocalName == "paraPr")
            .ToDictionary(e => (string?)e.Attribute("id") ?? "", e => e);
        // New paraPr ids follow the same rule as charPr ids in WidenPunctuation, and duplicate
        // paraPr ids make ToDictionary throw.
        int nextId = byShape.Keys.Select(k => int.TryParse(k, out var id) ? id : 0).DefaultIfEmpty(-1).Max() + 1;
        // 같은 모양과 간격에는 문단 모양을 한 번만 짓는다.
        var derived = new Dictionary<(string Shape, int Top, int Bottom), string>();
        var changed = false;
        // Only paragraphs without a linesegarray, not yet laid out, are adjusted.
        foreach (var paragraph in section.Descendants().Where(e => e.Name.LocalName == "p"
                                                                   && Child(e, "linesegarray") is null))
        {
            var children = paragraph.Elements().Where(e => e.Name.LocalName == "run").Elements();
            // Inline equations (treatAsChar="1") with positive height contribute their height and
            // baseline percentage, which defaults to 85.
            var equations = children.Where(e => e.Name.LocalName == "equation"
                                                && (string?)Child(e, "pos")?.Attribute("treatAsChar") == "1")
                .Select(e => (Height: Number(Child(e, "sz"), "height") ?? 0,
                    Baseline: Number(e, "baseLine") ?? 85))
                .Where(e => e.Height > 0).ToList();
            if (equations.Count == 0)
            {
                continue;
            }
            var line = equations.Max(e => e.Height);
            var lineBaseline = line * 0.85;
            var top = (int)Math.Ceiling(equations.Max(e => Math.Max(0, e.Height * e.Baseline / 100.0 - lineBaseline)));
            var bottom = (int)Math.Ceiling(equations.Max(
                e => Math.Max(0, lineBaseline - e.Height * e.Baseline / 100.0 + e.Height - line)));
            // Amounts under 100 are dropped.
            top = top < 100 ? 0 : top;
            bottom = bottom < 100 ? 0 : bottom;
            var shape = (string?)paragraph.Attribute("paraPrIDRef") ?? "";
            // Paragraphs needing no extra space, or whose paraPr id is unknown, keep their shape.
            if ((top == 0 && bottom == 0) || !byShape.TryGetValue(shape, out var original))
            {
                continue;
            }
            // One derived paraPr is built per (shape, top, bottom), so paragraphs with equal needs
            // share it.
            if (!derived.TryGetValue((shape, top, bottom), out var derivedShape))
            {
                var copy = new XElement(original);
                var identifier = (nextId++).ToString(CultureInfo.InvariantCulture);
                copy.SetAttributeValue("id", identifier);
                // Every prev and next value in the copy is raised, prev by top and next by bottom;
                // values nested in a default element get twice the step.
                foreach (var value in copy.Descendants().Where(e => e.Name.LocalName is "prev" or "next"))
                {
                    var step = value.Name.LocalName == "prev" ? top : bottom;
                    if (value.Ancestors().Any(a => a.Name.LocalName == "default"))
                    {
                        step *= 2;
                    }
                    value.SetAttributeValue("value", (Number(value, "value") ?? 0) + step);
                }
                paragraphs.Add(copy);
                derived[(shape, top, bottom)] = derivedShape = identifier;
            }
            paragraph.SetAttributeValue("paraPrIDRef", derivedShape);
            changed = true;
        }
        if (changed)
        {
            // itemCnt is recounted to match the paraPr elements after additions.
            paragraphs.SetAttributeValue("itemCnt", paragraphs.Elements().Count(e => e.Name.LocalName == "paraPr"));
        }
        return changed;
    }

    /// <summary>
    /// 글상자 안 문단의 높이를 글꼴 넓이와 줄 간격으로 어림한다.
    /// </summary>
    private sealed class TextMetrics
    {
        /// <summary>
        /// charPr and paraPr by id, and for each lowercased fontface lang the map from font id to
        /// face, all read once from the header.
        /// </summary>
        private readonly Dictionary<string, XElement> _characters;
        private readonly Dictionary<string, XElement> _paragraphs;
        private readonly Dictionary<string, Dictionary<string, string>> _faces;
        private readonly Func<string, InstalledFont?> _lookup;

        public TextMetrics(XDocument header, Func<string, InstalledFont?> lookup)
        {
            _lookup = lookup;
            _characters = Shapes(header, "charPr");
            _paragraphs = Shapes(header, "paraPr");
            // Languages are lowercased to match the lowercase slot names used by Advance; repeated
            // languages or ids keep their first occurrence instead of throwing.
            _faces = header.Descendants().Where(e => e.Name.LocalName == "fontface")
                .GroupBy(e => ((string?)e.Attribute("lang") ?? "").ToLowerInvariant())
                .ToDictionary(g => g.Key, g => g.First().Elements().Where(f => f.Name.LocalName == "font")
                    .GroupBy(f => (string?)f.Attribute("id") ?? "")
                    .ToDictionary(f => f.Key, f => (string?)f.First().Attribute("face") ?? ""));
        }

        private static Dictionary<string, XElement> Shapes(XDocument header, string name) =>
            header.Descendants().Where(e => e.Name.LocalName == name)
                .GroupBy(e => (string?)e.Attribute("id") ?? "")
                .ToDictionary(g => g.Key, g => g.First());

        /// <summary>
        /// Lays out each paragraph's lines in turn and returns the bottom of the last line, so
        /// spacing after that line and the final next margin do not count. Example: two 1000-high
        /// lines at PERCENT 160 with no margins give 1000, then 1600 + 1000 = 2600.
        /// </summary>
        public int Height(IReadOnlyList<XElement> paragraphs, int width)
        {
            double y = 0;
            double content = 0;
            foreach (var paragraph in paragraphs)
            {
                var shape = _paragraphs.GetValueOrDefault((string?)paragraph.Attribute("paraPrIDRef") ?? "");
                var margin = Own(shape, "margin");
                // A missing margin element or value reads as 0.
                int Margin(string side) => Number(Child(margin, side), "value") ?? 0;
                var line = Own(shape, "lineSpacing");
                // Without a lineSpacing element the spacing defaults to 160 percent.
                var type = (string?)line?.Attribute("type") ?? "PERCENT";
                var value = Number(line, "value") ?? 160;
                y += Margin("prev");
                foreach (var lineHeight in Lines(paragraph, width - Margin("left") - Margin("right"),
                             Margin("intent")))
                {
                    content = y + lineHeight;
                    var start = y;
                    // The type decides the step to the next line: FIXED uses the value,
                    // BETWEEN_LINES adds it to the line height, AT_LEAST takes the larger, and
                    // anything else treats it as a percentage.
                    y = start + type switch
                    {
                        "FIXED" => value,
                        "BETWEEN_LINES" => lineHeight + value,
                        "AT_LEAST" => Math.Max(lineHeight, value),
                        _ => lineHeight * value / 100.0
                    };
                }
                y += Margin("next");
            }
            return (int)Math.Ceiling(content);
        }

        /// <summary>기본값(default) 밖에 있는 모양의 첫 요소.</summary>
        private static XElement? Own(XElement? shape, string name) =>
            shape?.Descendants().FirstOrDefault(e => e.Name.LocalName == name
                                                     && !e.Ancestors().Any(a => a.Name.LocalName == "default"));

        /// <summary>문단을 줄로 나누어 줄마다 높이를 돌려준다.</summary>
        private List<double> Lines(XElement paragraph, int width, int indent)
        {
            var lines = new List<double>();
            var word = new List<(double Advance, double Top)>();
            double lineWidth = 0, lineHeight = 0, font = 0;
            bool filled = false;
            // The first line loses a positive indent and later lines a negative one, so a hanging
            // indent narrows the following lines instead.
            double Limit() => width - Math.Max(0, lines.Count == 0 ? indent : -indent);

            void Place(double advance, double top)
            {
                lineWidth += advance;
                lineHeight = Math.Max(lineHeight, top);
                filled = true;
            }
            // An empty line takes the supplied height, so an explicit line break still yields a
            // line of the run's height; wrapping breaks pass 0 and happen only after the line has
            // content.
            void Break(double bottom)
            {
                lines.Add(lineHeight > 0 ? lineHeight : bottom);
                lineWidth = 0;
                lineHeight = 0;
                filled = false;
            }
            // A word moves whole to a new line when it does not fit after existing content; a word
            // wider than a full line is then broken character by character.
            void PlaceWord()
            {
                if (word.Count == 0)
                {
                    return;
                }
                var wordWidth = word.Sum(v => v.Advance);
                if (filled && lineWidth + wordWidth > Limit())
                {
                    Break(0);
                }
                if (wordWidth <= Limit())
                {
                    Place(wordWidth, word.Max(v => v.Top));
                }
                else
                {
                    foreach (var (advance, top) in word)
                    {
                        if (filled && lineWidth + advance > Limit())
                        {
                            Break(0);
                        }
                        Place(advance, top);
                    }
                }
                word.Clear();
            }

            foreach (var run in paragraph.Elements().Where(e => e.Name.LocalName == "run"))
            {
                var shape = _characters.GetValueOrDefault((string?)run.Attribute("charPrIDRef") ?? "");
                // A missing charPr or height defaults to 1000, and the first run's height becomes
                // the height of the final line when it is empty.
                var height = Number(shape, "height") ?? 1000;
                if (font == 0)
                {
                    font = height;
                }
                foreach (var node in run.Elements().Where(e => e.Name.LocalName == "t")
                             .SelectMany(e => e.Nodes()))
                {
                    // Elements inside t end the current word: lineBreak forces a line, tab takes
                    // twice the font height, and any other element takes a space's width.
                    if (node is XElement control)
                    {
                        PlaceWord();
                        if (control.Name.LocalName == "lineBreak")
                        {
                            Break(height);
                        }
                        else
                        {
                            Place(control.Name.LocalName == "tab" ? height * 2.0 : Advance(' ', shape, height),
                                height);
                        }
                    }
                    else if (node is XText text)
                    {
                        foreach (var c in text.Value)
                        {
                            // Whitespace ends the word and is placed even past the limit, so
                            // trailing spaces never cause a wrap.
                            if (char.IsWhiteSpace(c))
                            {
                                PlaceWord();
                                Place(Advance(c, shape, height), height);
                            }
                            else if (Wide(c))
                            {
                                // 전각 글자는 한 글자씩 줄을 바꿀 수 있다.
                                PlaceWord();
                                word.Add((Advance(c, shape, height), height));
                                PlaceWord();
                            }
                            else
                            {
                                word.Add((Advance(c, shape, height), height));
                            }
                        }
                    }
                }
            }
            PlaceWord();
            // A line is always closed at the end, so an empty paragraph still counts one line of
            // the first run's height, or 1000.
            Break(font > 0 ? font : 1000);
            return lines;
        }

        /// <summary>글자 하나의 넓이를 글꼴과 글자 모양의 크기·장평·자간으로 잰다.</summary>
        private double Advance(char c, XElement? shape, int height)
        {
            // A measured advance, or else 1 for wide and 0.5 for other characters, is treated as a
            // fraction of the font size and scaled by height, relSz, ratio and spacing for the
            // character's slot. Example: fallback 0.5, height 1000, relSz 100, ratio 100 and
            // spacing 20 give 0.5 × 1000 × 1.2 = 600.
            var slot = Slot(c);
            int Value(string element, int fallback) => Number(Child(shape, element), slot) ?? fallback;
            // The slot's fontRef attribute names a font id, resolved through the fontface of the
            // same lowercased language.
            var family = (string?)Child(shape, "fontRef")?.Attribute(slot) is { } id
                         && _faces.TryGetValue(slot, out var faces) ? faces.GetValueOrDefault(id) : null;
            var measured = family is { Length: > 0 } ? _lookup(family)?.Advance?.Invoke((int)c) : null;
            var base_ = measured ?? (Wide(c) ? 1 : 0.5);
            var relative = height * Value("relSz", 100) / 100.0;
            return base_ * relative * Value("ratio", 100) / 100.0 * (100 + Value("spacing", 0)) / 100.0;
        }

        /// <summary>글자가 쓰는 글꼴 자리.</summary>
        private static string Slot(char c) => c switch
        {
            >= '\uac00' and <= '\ud7af' or >= '\u3130' and <= '\u318f' or >= '\u1100' and <= '\u11ff' => "hangul",
            >= '\u3400' and <= '\u4dbf' or >= '\u4e00' and <= '\u9fff' or >= '\uf900' and <= '\ufaff' => "hanja",
            >= '\u3040' and <= '\u30ff' => "japanese",
            < '\u0250' or >= '\u2000' and <= '\u206f' or >= '\u1e00' and <= '\u1eff' => "latin",
            _ => "hangul"
        };

        /// <summary>전각 글자인가.</summary>
        private static bool Wide(char c) => c is >= '\u1100' and <= '\u11ff' or >= '\u2e80' and <= '\ua4cf'
            or >= '\uac00' and <= '\ud7af' or >= '\uf900' and <= '\ufaff' or >= '\uff00' and <= '\uff60';
    }
}
