using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace Pelritor.Engines.Cad;

/// <summary>
/// Chooses, declares and applies the code page a drawing's text is saved under.
/// </summary>
internal static class CadCodePages
{
    /// <summary>
    /// Chooses the page that holds most of the text <paramref name="document"/> carries, declares it,
    /// then escapes every string against it. Returns the page the text now occupies.
    /// </summary>
    /// <remarks>
    /// A writer names the declared page and encodes by it, so a character that page cannot hold
    /// is lost in the save. Text that would change is rewritten as an escape the parser reads back
    /// whatever the page.
    /// </remarks>
    public static int Prepare(CadDocument document)
    {
        // The pages are registered so a declared one is decoded by what its name means.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        var texts = Texts(document).ToList();
        var page = Choose(texts.Select(t => t.Get()), Number(document.Header.CodePage));

        document.Header.CodePage = page == 949 ? "KCS5601" : $"ANSI_{page}";
        var encoding = Encoding.GetEncoding(page);

        foreach (var (get, set) in texts)
        {
            var text = get();
            var escaped = Escape(text, encoding);
            if (!ReferenceEquals(text, escaped)) set(escaped);
        }

        return page;
    }

    /// <summary>
    /// The page whose characters cover the most `text`, favouring the document's own numbering on
    /// a tie so declared text reads back as it was written.
    /// </summary>
    internal static int Choose(IEnumerable<string> texts, int? current)
    {
        var characters = texts.SelectMany(t => t).Where(c => c > 127).ToHashSet();

        // Pages matching the scripts the text carries are tried ahead of the rest.
        var candidates = new List<int>();
        if (current is { } declared && Candidates.Contains(declared)) candidates.Add(declared);
        if (characters.Any(c => c is >= '\u3130' and <= '\u318F' or >= '가' and <= '힣' or >= '\u1100' and <= '\u11FF'))
            candidates.Add(949);
        if (characters.Any(c => c is >= '\u3040' and <= '\u309F' or >= '\u30A0' and <= '\u30FF'))
            candidates.Add(932);

        if (characters.Any(c => c is >= '\u4E00' and <= '\u9FFF' or >= '\uF900' and <= '\uFAFF' or >= '\u3400' and <= '\u4DBF'))
            candidates.AddRange([950, 936]);

        var ordered = candidates.Concat(Candidates.Except(candidates)).ToArray();

        return ordered.Select(page =>
        {
            var encoding = Encoding.GetEncoding(page);
            return (Page: page, Held: characters.Count(c => Holds(encoding, c)));
        }).OrderByDescending(p => p.Held).First().Page;
    }

    /// <summary>
    /// A character left unescaped falls under the page, so the save reads it back where it was
    /// written. Where the page cannot hold it, it becomes an escape the parser reads back
    /// whatever the page.
    /// </summary>
    internal static string Escape(string text, Encoding encoding)
    {
        if (text.All(c => c <= 127 || Holds(encoding, c))) return text;

        var escaped = new StringBuilder(text.Length + 16);
        foreach (var c in text)
        {
            if (c <= 127 || Holds(encoding, c)) escaped.Append(c);
            else if (char.IsHighSurrogate(c)) escaped.Append('?');
            else if (!char.IsLowSurrogate(c)) escaped.Append($"\\U+{(int)c:X4}");
        }
        return escaped.ToString();
    }

    private static readonly int[] Candidates =
        [1252, 1250, 1251, 1253, 1254, 1255, 1256, 1257, 1258, 874, 950, 936, 949, 932];

    private static bool Holds(Encoding encoding, char c)
    {
        if (char.IsSurrogate(c)) return false;

        var text = c.ToString();
        return encoding.GetString(encoding.GetBytes(text)) == text;
    }

    /// <summary>
    /// The page a recognized name stands for, otherwise null.
    /// </summary>
    internal static int? Number(string name) =>
        name?.ToUpperInvariant() switch
        {
            "JOHAB" or "KCS5601" => 949,
            "BIG5" => 950,
            "GB2312" => 936,
            "SHIFT_JIS" or "DOS932" => 932,
            var u when u?.StartsWith("ANSI_", StringComparison.Ordinal) == true
                && int.TryParse(u[5..], out var n) => n,
            _ => null,
        };

    private static IEnumerable<(Func<string> Get, Action<string> Set)> Texts(CadDocument document)
    {
        foreach (var layer in document.Layers)
            yield return (() => layer.Name, v => layer.Name = v);

        foreach (var style in document.TextStyles)
            yield return (() => style.Name, v => style.Name = v);

        foreach (var style in document.DimensionStyles)
            yield return (() => style.Name, v => style.Name = v);

        foreach (var lineType in document.LineTypes)
            yield return (() => lineType.Name, v => lineType.Name = v);

        foreach (var layout in document.Layouts)
            yield return (() => layout.Name, v => layout.Name = v);

        foreach (var record in document.BlockRecords)
        {
            // The anonymous ones are the library's own and never a name a drawing is read by.
            if (!record.Name.StartsWith('*'))
                yield return (() => record.Name, v => record.Name = v);

            foreach (var e in record.Entities)
            {
                switch (e)
                {
                    case AttributeDefinition attDef:
                        yield return (() => attDef.Value ?? "", v => attDef.Value = v);
                        yield return (() => attDef.Tag ?? "", v => attDef.Tag = v);
                        break;
                    case TextEntity text:
                        yield return (() => text.Value ?? "", v => text.Value = v);
                        break;
                    case MText mtext:
                        yield return (() => mtext.Value ?? "", v => mtext.Value = v);
                        break;
                    case Dimension dim:
                        // A dimension takes the text the drawing gave it.
                        yield return (() => dim.Text ?? "", v => dim.Text = v);
                        break;
                    case Insert insert:
                        foreach (var attrib in insert.Attributes)
                        {
                            yield return (() => attrib.Value ?? "", v => attrib.Value = v);
                            yield return (() => attrib.Tag ?? "", v => attrib.Tag = v);
                        }
                        break;
                }
            }
        }
    }
}
