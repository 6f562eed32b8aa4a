/*
 * Mark streams each section part of the HWPX archive once to find which private-use characters
 * already occur and which parts may hold line breaks. It picks a character absent from all of them
 * and rewrites only those parts, with each line-break element replaced by that character. A null
 * result means nothing changed and the original file should be converted instead. Otherwise the
 * returned path is converted, and the returned character must be passed to Text or Markdown to
 * turn the marks back into breaks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Pelritor.Engines.Ebooks;
using Pelritor.Engines.Office;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Hwp;

// unhwp renders HWPX line-break elements as spaces. Each one is replaced by an unused private-use
// character in a rebuilt copy of the document, and that mark is turned back into a line break afterwards.
internal static partial class UnhwpLineBreaks
{
  private const string HwpmlNamespace = "http://www.hancom.co.kr/hwpml/";
  /// <summary>
  /// 2^28 bytes, 256 MiB, caps one section's decompressed size; both the declared entry length and
  /// the bytes actually read are checked against it.
  /// </summary>
  private const long MaximumSectionSize = 268435456L;
  /// <summary>
  /// Matched as raw UTF-8 bytes, so any occurrence, even in body text, makes a section a candidate;
  /// IsLineBreak does the exact test after parsing.
  /// </summary>
  private static ReadOnlySpan<byte> LineBreakName => "lineBreak"u8;

  /// <summary>
  /// Returns null when the archive or a section is unreadable or too large, when no section holds a
  /// real line break, or when every private-use character is taken.
  /// </summary>
  public static (string HwpxPath, char Mark)? Mark(string hwpx, string workDirectory)
  {
    var replacements = new Dictionary<string, byte[]>(StringComparer.Ordinal);
    char mark;
    try
    {
      using var archive = ZipFile.OpenRead(hwpx);
      var sections = archive.Entries
        .Where(e => e.FullName.StartsWith("Contents/section", StringComparison.OrdinalIgnoreCase)
                 && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)).ToList();
      var used = new HashSet<char>();
      var carriers = new List<ZipArchiveEntry>();
      // One oversized section abandons the whole document, and all sections share one set, so the
      // chosen character appears nowhere in the package.
      foreach (var section in sections)
        if (Scan(section, used) is { } found)
        {
          if (found) carriers.Add(section);
        }
        else return null;
      if (carriers.Count == 0 || Unused(used) is not { } free) return null;
      mark = free;

      var boundedXml = new BoundedXml();
      foreach (var section in carriers)
      {
        var document = boundedXml.Load(section, LoadOptions.PreserveWhitespace);
        // ToList collects the elements first, because replacing nodes while Descendants is still
        // enumerating would disturb the walk.
        var lineBreaks = document.Descendants().Where(IsLineBreak).ToList();
        // A byte-level false hit leaves nothing to replace, and that section then gets no
        // replacement entry.
        if (lineBreaks.Count == 0) continue;
        foreach (var lineBreak in lineBreaks)
        {
          // Inside a <t> the mark is plain text; elsewhere it gets its own <t>.
          XNode replacement = lineBreak.Parent?.Name.LocalName == "t" ? new XText(mark.ToString()) : new XElement(lineBreak.Name.Namespace + "t", mark.ToString());
          lineBreak.ReplaceWith(replacement);
        }
        replacements[section.FullName] = Bytes(document);
      }
    }
    catch (Exception e) when (e is InvalidDataException or XmlException) { return null; }
    // Reached when every candidate section was such a false hit.
    if (replacements.Count == 0) return null;
    var output = Path.Combine(workDirectory.NewFolder("unhwp-line-breaks"), Path.GetFileName(hwpx));
    PackageRepacker.Repack(hwpx, output, replacements);
    return (output, mark);
  }

  private static bool? Scan(ZipArchiveEntry section, HashSet<char> used)
  {
    if (section.Length > MaximumSectionSize) return null;
    using var stream = section.Open();
    const long Limit = MaximumSectionSize;
    var buffer = new byte[81928];
    var carried = 0;
    long total = 0;
    var hasLineBreak = false;
    int read;

    // Each pass rescans the last 8 bytes of the previous read, so a 9-byte name or a 3-byte
    // character split across reads is still seen whole; rescanned bytes only re-add the same flag
    // or set entry.
    while ((read = stream.Read(buffer, carried, buffer.Length - carried)) > 0)
    {
      total += read;
      // total counts only new bytes, so it measures the real decompressed size even if the
      // declared Length is wrong.
      if (total > Limit) return null;
      var bytes = buffer.AsSpan(0, carried + read);

      hasLineBreak |= bytes.IndexOf(LineBreakName) >= 0;
      for (var i = 0; i + 2 < bytes.Length; i++)
      {
        // Lead bytes EE and EF start the three-byte UTF-8 forms of U+E000 to U+FFFF; EF A3 BF
        // gives 0xF000 | 0x23 << 6 | 0x3F = U+F8FF, which is private-use and recorded.
        if (bytes[i] is not (0xEE or 0xEF) || (bytes[i + 1] & 0xC0) != 0x80 ||
            (bytes[i + 2] & 0xC0) != 0x80) continue;
        var c = (char)(((bytes[i] & 0x0F) << 12) | ((bytes[i + 1] & 0x3F) << 6) | (bytes[i + 2] & 0x3F));
        if (c is >= '\uE000' and <= '\uF8FF') used.Add(c);
      }
      carried = Math.Min(8, bytes.Length);
      bytes[^carried..].CopyTo(buffer);
    }
    return hasLineBreak;
  }

  private static char? Unused(HashSet<char> used)
  {
    // Searches downward, so U+F8FF is chosen unless already used; null only when all 6400 are
    // taken.
    for (var c = '\uF8FF'; c >= '\uE000'; c--)
      if (!used.Contains(c)) return c;
    return null;
  }

  private static bool IsLineBreak(XElement element) =>
    element.Name.LocalName == "lineBreak" &&
    element.Name.NamespaceName.StartsWith(HwpmlNamespace, StringComparison.Ordinal) &&
    element.Name.NamespaceName.EndsWith("/paragraph", StringComparison.Ordinal);

  private static byte[] Bytes(XDocument document)
  {
    using var bytes = new MemoryStream();
    // No byte-order mark, and NewLineHandling.None writes line breaks in the content unchanged
    // instead of normalizing or entitizing them.
    var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), NewLineHandling = NewLineHandling.None };
    using (var writer = XmlWriter.Create(bytes, settings)) document.Save(writer);
    return bytes.ToArray();
  }

  public static string Text(string text, char mark) => text.Replace(mark, '\n');

  /// <summary>Turns marks into Markdown hard line breaks, or into &lt;br&gt; on table, HTML and heading lines.</summary>
  public static string Markdown(string markdown, char mark, bool html)
  {
    if (!markdown.Contains(mark)) return markdown;
    var lines = markdown.Split('\n');
    for (var i = 0; i < lines.Length; i++)
      if (lines[i].Contains(mark)) lines[i] = Line(lines[i], mark, html);
    return string.Join('\n', lines);
  }

  private static string Line(string line, char mark, bool html)
  {
    // Table rows, HTML lines and headings end at a newline, so their marks become <br> and the
    // line stays one line.
    var block = line.TrimStart().StartsWith('|') || line.TrimStart().StartsWith('<') ||
                AtxHeading().IsMatch(line.TrimStart());
    var renderedSegments = Emphasis(line, mark).Split(mark);
    var segments = renderedSegments.ToList();
    if (!block)
      while (segments.Count > 1 && string.IsNullOrWhiteSpace(segments[^1])) segments.RemoveAt(segments.Count - 1);
    var result = new StringBuilder(segments[0]);
    foreach (var segment in segments.Skip(1))
    {
      // The leading spaces and tabs of a continuation are kept as indent; with html set they
      // become &nbsp;, four per tab.
      var continuation = segment.TrimStart([' ', '\t']);
      var indent = segment[..^continuation.Length];
      result.Append(block ? "<br>" : "\\\n")
            .Append(html
              ? indent.Replace(" ", "&nbsp;", StringComparison.Ordinal)
                      .Replace("\t", "&nbsp;&nbsp;&nbsp;&nbsp;", StringComparison.Ordinal)
              : indent)
            .Append(block ? continuation : EscapeBlockStart(continuation));
    }
    return result.ToString();
  }

  private static string Emphasis(string line, char mark)
  {
    // Runs of marks get role 1; runs of *, _ or ~ without a preceding backslash get 0, 2 or 3
    // (literal, opener, closer) from Delimiter; other text up to the next mark or delimiter gets
    // 0.
    var tokens = new List<(string Text, int Role)>();
    var open = new Stack<string>();
    for (var i = 0; i < line.Length;)
    {
      var c = line[i]; var start = i++;
      var escaped = c is '*' or '_' or '~' && (start == 0 || line[start - 1] != '\\');
      if (c == mark || escaped)
        while (i < line.Length && line[i] == c) i++;
      else
        while (i < line.Length && line[i] != mark && line[i] is not ('*' or '_' or '~')) i++;
      var text = line[start..i];
      tokens.Add((text,
        c == mark ? 1 : escaped ? Delimiter(line, start, i, open) : 0));
    }
    // Swaps repeat until none is left, moving each closer before an adjacent mark and each opener
    // after it; "**bold<M>**" becomes "**bold**<M>", so each split piece keeps its emphasis
    // balanced.
    var changed = true;
    while (changed)
    {
      changed = false;
      for (var i = 0; i + 1 < tokens.Count; i++)
        if (tokens[i].Role == 1 && tokens[i + 1].Role == 3 ||
            tokens[i].Role == 2 && tokens[i + 1].Role == 1)
        { (tokens[i], tokens[i + 1]) = (tokens[i + 1], tokens[i]); changed = true; }
    }
    return string.Concat(tokens.Select(t => t.Text));
  }

  private static int Delimiter(string line, int start, int end, Stack<string> open)
  {
    var text = line[start..end];
    var left = start > 0 ? line[start - 1] : ' ';
    var right = end < line.Length ? line[end] : ' ';
    // Line edges count as spaces, and an underscore run between letters or digits, as in
    // snake_case, stays literal.
    if (text[0] == '_' && char.IsLetterOrDigit(left) && char.IsLetterOrDigit(right)) return 0;
    // A run closes only the most recently opened identical run, so "**" never closes "*"; the mark
    // is not whitespace and so counts as adjacent text.
    if (!char.IsWhiteSpace(left) && open.TryPeek(out var expected) && expected == text) { open.Pop(); return 3; }
    if (!char.IsWhiteSpace(right)) { open.Push(text); return 2; }
    return 0;
  }

  private static string EscapeBlockStart(string text)
  {
    if (text.Length == 0) return text;
    var ordered = OrderedListMarker().Match(text);
    // "12. x" matches "12.", and a backslash goes before the dot, giving "12\. x".
    if (ordered is not null && ordered.Success) return text.Insert(ordered.Length - 1, "\\");
    return BlockStart().IsMatch(text) ? "\\" + text : text;
  }

  /// <summary>
  /// One to nine digits followed by . or ), the ordered-list marker length CommonMark allows.
  /// </summary>
  [GeneratedRegex(@"^\d{1,9}[.)](?=[ \t]|$)")]
  private static partial Regex OrderedListMarker();

  // A `#` run is a heading only when a space, tab or the line end follows; `#hashtag` stays literal.
  [GeneratedRegex(@"^#{1,6}(?:[ \t]|$)")]
  private static partial Regex AtxHeading();

  /// <summary>
  /// A continuation starting with a heading, bullet, quote, code fence, setext underline, thematic
  /// break, HTML tag, a colon followed by a space or the line end, or ^^ gets one leading
  /// backslash.
  /// </summary>
  [GeneratedRegex(@"^(?:#{1,6}(?:[ \t]|$)|[-+*](?:[ \t]|$)|>|`{3}|~{3}|=+[ \t]*$|-+[ \t]*$|([*_])[ \t]*(?:\1[ \t]*){2,}$|<[A-Za-z/!?]|:(?:[ \t]|$)|\^\^)")]
  private static partial Regex BlockStart();
}
