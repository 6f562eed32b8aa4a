/*
 * Rewrites automatic footnote numbers as literal text in a temporary copy of a Word package.
 * Prepare reads the main document, footnotes and settings parts through OpcPackage. It gives up
 * unless some note has text before its mark and the numbering is one it can follow. It then
 * numbers the references in document order, turns each into a custom mark followed by a run
 * holding the number, and puts the same number in place of the matching note's automatic mark. The
 * edited trees are serialized and passed to PackageRepacker, which writes the copy with those two
 * parts replaced; every declined case returns null.
 */
using Pelritor.Engines.Office.Ooxml;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Pelritor.Engines.Office;

/// <summary>Writes footnote reference numbers as fixed text into a copy of a Word package before it is converted.</summary>
/// <remarks>
/// Only the input copy changes; the original is never saved.
/// </remarks>
internal static class DocxNoteMarks
{
    private const string InvisibleMark = "\u200B";

    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace Mc = "http://schemas.openxmlformats.org/markup-compatibility/2006";

    /// <summary>
    /// The string pattern compares exactly and with case, so "DOCX" gives false.
    /// </summary>
    public static bool Reads(string format) => format is "docx" or "docm" or "dotx" or "dotm";

    /// <summary>Returns a repacked copy of the input whose notes and references carry fixed numbers, or <c>null</c>.</summary>
    public static string? Prepare(string path, string workDirectory)
    {
        try
        {
            string mainPartPath;
            XDocument? document;
            string? notesPath;
            XDocument? notes;
            using (var opc = new OpcPackage(path))
            {
                // When the package names no main part, the conventional path is tried; if that
                // part is missing, the method returns null below.
                mainPartPath = opc.MainPartPath ?? "word/document.xml";
                document = opc.Part(mainPartPath);
                notesPath = document is null ? null : opc.TargetOfType(mainPartPath, "/footnotes");
                notes = notesPath is null ? null : opc.Part(notesPath);
                if (document is null || notes is null || notesPath is null)
                {
                    return null;
                }
                var settings = opc.TargetOfType(mainPartPath, "/settings") is { } settingsPath
                    ? opc.Part(settingsPath)
                    : null;
                // Unless at least one note has visible text before its automatic mark in the same
                // paragraph, nothing is rewritten.
                if (!(notes.Root?.Elements(W + "footnote").Any(TextBeforeMark) ?? false))
                {
                    return null;
                }
                if (Numbering(document, settings) is not var (start, text))
                {
                    return null;
                }
                // Only the in-memory trees change here; the package is closed before the copy is
                // built from the original path.
                WriteNumbers(document, notes, start, text);
            }
            // Each call gets its own folder, named by eight hex digits of a fresh GUID, so the
            // copy can keep the input's file name without clashing with other calls.
            var directory = Path.Combine(workDirectory, "lo-notes-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.CreateDirectory(directory);
            var copy = Path.Combine(directory, Path.GetFileName(path));
            // Only the main document and footnotes parts are replaced, with keys compared without
            // case; the settings part was read but is not written back.
            PackageRepacker.Repack(path, copy, new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
            {
                [mainPartPath] = Bytes(document),
                [notesPath] = Bytes(notes)
            });
            return copy;
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// Walks the paragraph holding the note's first footnoteRef in document order, stopping at the
    /// mark, and reports whether any earlier w:t has non-whitespace text; a note with no mark gives
    /// false.
    /// </summary>
    private static bool TextBeforeMark(XElement note)
    {
        var mark = note.Descendants(W + "footnoteRef").FirstOrDefault();
        if (mark is null)
        {
            return false;
        }
        var paragraph = mark.Ancestors(W + "p").FirstOrDefault();
        return paragraph is not null && paragraph.Descendants()
            .TakeWhile(element => element != mark)
            .Any(element => element.Name == W + "t" && !string.IsNullOrWhiteSpace(element.Value));
    }

    /// <summary>
    /// Numbers are assigned in document order from start, so with start 1 and references to notes
    /// 2, 5 and 3, those notes print 1, 2 and 3. If two references share an id, the later number
    /// wins. A note with no counted reference keeps its automatic mark.
    /// </summary>
    private static void WriteNumbers(XDocument document, XDocument notes, int start, Func<int, string> text)
    {
        var numberByNote = new Dictionary<string, string>();
        var number = start;
        // The references are collected first because ToCustomMark moves and inserts nodes, which
        // would disturb a live Descendants walk.
        foreach (var reference in References(document).ToList())
        {
            var value = text(number++);
            numberByNote[(string?)reference.Attribute(W + "id") ?? ""] = value;
            ToCustomMark(reference, value);
        }
        foreach (var note in notes.Root!.Elements(W + "footnote"))
        {
            if ((string?)note.Attribute(W + "id") is { } id && numberByNote.TryGetValue(id, out var value) &&
                note.Descendants(W + "footnoteRef").FirstOrDefault() is { } automaticMark)
            {
                automaticMark.ReplaceWith(Text(value));
            }
        }
    }

    /// <summary>
    /// Skips references already followed by a custom mark and those inside deleted text, moved-from
    /// text or a Fallback branch, so they neither get a number nor use one up.
    /// </summary>
    private static IEnumerable<XElement> References(XDocument document) =>
        document.Descendants(W + "footnoteReference").Where(reference =>
        {
            var customMark = (string?)reference.Attribute(W + "customMarkFollows");
            return customMark is not ("1" or "true" or "on") &&
                   !reference.Ancestors().Any(ancestor =>
                       ancestor.Name == W + "del" || ancestor.Name == W + "moveFrom" || ancestor.Name == Mc + "Fallback");
        });

    /// <summary>
    /// Splits the element holding the reference. That element keeps the nodes up to the reference,
    /// plus a zero-width text right after it. A new sibling receives a copy of the element's rPr,
    /// the number text, then the nodes that followed the reference.
    /// </summary>
    private static void ToCustomMark(XElement reference, string number)
    {
        reference.SetAttributeValue(W + "customMarkFollows", "1");
        var paragraph = reference.Parent!;
        var run = new XElement(W + "r", new object?[] { paragraph.Element(W + "rPr") is { } style ? new XElement(style) : null, Text(number) });
        var after = reference.ElementsAfterSelf().ToList();
        if (after.Count > 0)
        {
            var before = paragraph.Nodes().Except(after).ToList();
            // Clearing the parent first detaches every node, so the Add calls below move the nodes
            // instead of cloning ones that still have a parent.
            paragraph.RemoveNodes();
            paragraph.Add(before);
            run.Add(after);
        }
        reference.AddAfterSelf(Text(InvisibleMark));
        paragraph.AddAfterSelf(run);
    }

    private static XElement Text(string text) => new(W + "t", text);

    /// <summary>The footnote numbering to print, or <c>null</c> when restarts, formats or starts cannot be followed.</summary>
    private static (int Start, Func<int, string> Text)? Numbering(XDocument document, XDocument? settings)
    {
        XName footnoteProperties = W + "footnotePr";
        var properties = (settings?.Root?.Elements(footnoteProperties) ?? Enumerable.Empty<XElement>())
            .Concat(document.Descendants(W + "sectPr").Elements(footnoteProperties))
            .ToList();
        // Footnote properties from settings and from every section are combined; any restart other
        // than continuous declines the whole document.
        if (properties.Elements(W + "numRestart").Any(restart =>
                (string?)restart.Attribute(W + "val") is { } value && value is not ("continuous" or null)))
        {
            return null;
        }
        var formats = properties.Elements(W + "numFmt").Select(format => (string?)format.Attribute(W + "val")).Distinct().ToList();
        var starts = properties.Elements(W + "numStart").Select(start => (string?)start.Attribute(W + "val")).Distinct().ToList();
        // All values must agree; a numFmt or numStart without val counts as a distinct null value.
        if (formats.Count > 1 || starts.Count > 1)
        {
            return null;
        }
        // An absent or unparsable start falls back to 1.
        var start = starts.Count == 1 && int.TryParse(starts[0], CultureInfo.InvariantCulture, out var value) ? value : 1;
        // An absent or decimal format prints invariant digits. hindiNumbers shifts each ASCII
        // digit to U+0660 plus its value, so 12 becomes U+0661 U+0662. Any other format declines.
        return formats.FirstOrDefault() switch
        {
            null or "decimal" => (start, n => n.ToString(CultureInfo.InvariantCulture)),
            "hindiNumbers" => (start, n => new string(n.ToString(CultureInfo.InvariantCulture).Select(d => (char)(0x0660 + d - '0')).ToArray())),
            _ => null
        };
    }

    private static byte[] Bytes(XDocument part)
    {
        using var stream = new MemoryStream();
        // DisableFormatting keeps added indentation whitespace out of the saved part.
        part.Save(stream, SaveOptions.DisableFormatting);
        return stream.ToArray();
    }
}
