/*
 * Rebuilds flowing text from placed OFD fragments and adds each signature's seal picture to the
 * pages its stamps name. Lines groups fragments into baselines and marks column gaps as tabs, and
 * JoinWrappedCells folds wrapped table-cell rows into the row above. Paragraphs groups lines, with
 * Continues deciding each join. TextParagraph and Runs turn a group into an HParagraph whose
 * alignment, indents, tab stops and line height come from the fragments' positions. AddSeals
 * resolves the signature parts, walks each signed value's DER to find the largest embedded
 * picture, and places it at every stamp box that overlaps its page.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using Pelritor.Core;
using Pelritor.Engines.Hwp.Hwpx;
using ImageMagick;

namespace Pelritor.Engines.Ofd;

internal sealed partial class OfdReader
{
    // Deduplicates when overlapping references exist.
    private static List<Fragment> Deduplicated(List<Fragment> fragments)
    {
        // Positions are rounded to a third of a millimetre, so the same text at X 10.0 and X 10.1
        // on one baseline gives the same key (30) and only the first copy is kept.
        HashSet<(string text, long x, long baseline)> seen = [];

        return fragments.Where(f => seen.Add((f.Text, (long)Math.Round(f.X * 3), (long)Math.Round(f.Baseline * 3)))).ToList();
    }
    private static List<Line> Lines(IEnumerable<Fragment> fragments)
    {
        List<Line> lines = [];

        // Sorting by baseline then X lets each fragment look only at the most recent lines.
        foreach (Fragment fragment in fragments.OrderBy(f => f.Baseline).ThenBy(f => f.X))
        {
            // The line break is the baseline's shift — NOT a rule, and not the size change.
            Line? line = fragment.Vertical ? null
                : lines.TakeLast(4).LastOrDefault(l => !l.Vertical && Math.Abs(l.Baseline - fragment.Baseline) <= 0.4 * Math.Min(l.Size, fragment.Size));
            // A vertical fragment always starts its own line. Otherwise it joins the latest of the
            // last four lines whose baseline lies within 0.4 of the smaller font size; for two 3.7
            // mm fragments that tolerance is 1.48 mm.
            if (line == null)
            {
                lines.Add(new Line(fragment));
            }
            else
            {
                line.Fragments.Add(fragment);
            }
        }

        // Lines are reordered by their highest fragment top, so reading order follows what is
        // drawn highest rather than the baseline.
        lines = lines.OrderBy(l => l.Fragments.Min(f => f.Top)).ToList();
        foreach (Line line in lines)
        {
            line.Fragments.Sort((a, b) => a.X.CompareTo(b.X));
            for (int i = 1; i < line.Fragments.Count; i++)
            {
                // A tab is a column gap, 1.5 em.
                Fragment previous = line.Fragments[i - 1];
                Fragment current = line.Fragments[i];
                // The gap must reach 1.5 em and never less than 2 mm. At size 3.7 that is 5.55 mm;
                // at size 1 the 2 mm floor applies.
                if (current.Left - previous.Right >= Math.Max(1.5 * current.Size, 2))
                {
                    // Tabs holds the index of the fragment that starts each new column; index 0 is
                    // never a tab.
                    line.Tabs.Add(i);
                }
            }
        }

        JoinWrappedCells(lines);

        return lines;
    }
    private static void JoinWrappedCells(List<Line> lines)
    {
        for (int i = 1; i < lines.Count; i++)
        {
            Line previous = lines[i - 1];
            Line current = lines[i];
            // When earlier rows were already folded in, the distance is measured from the last
            // folded row, so several wrapped rows can chain.
            double previousBaseline = previous.Wrapped.Count > 0 ? previous.Wrapped[^1].Item1.Baseline : previous.Baseline;
            // A continuation row must be shorter than a row of at least three columns, hold no
            // text matching Amount while the row above does, and sit within 2.2 font sizes below
            // it.
            if (previous.Tabs.Count >= 2 && current.Fragments.Count < previous.Fragments.Count
                && !previous.Vertical && !current.Vertical
                && previous.Fragments.Any(f => Amount.IsMatch(f.Text))
                && !current.Fragments.Any(f => Amount.IsMatch(f.Text))
                && current.Baseline - previousBaseline <= 2.2 * current.Size)
            {
                // Columns are matched by their left edge.
                List<int> columns = current.Fragments.Select(f => previous.Fragments.FindIndex(c => Math.Abs(c.Left - f.Left) < 1.5)).ToList();
                // Every fragment must land on the first column or on a tab column, and no two on
                // the same one; otherwise the line stays separate.
                if (!columns.Any(c => c < 0 || c > 0 && !previous.Tabs.Contains(c)) && columns.Distinct().Count() == columns.Count)
                {
                    previous.Wrapped.AddRange(current.Fragments.Zip(columns));
                    // The decrement re-tests the next line against the same previous line, so more
                    // wrapped rows can be folded into it.
                    lines.RemoveAt(i--);
                }
            }
        }
    }

    /// <summary>
    /// Greedy grouping: each line either extends the last paragraph or starts a new one. maxPitch
    /// bounds the baseline step in font sizes.
    /// </summary>
    private static List<List<Line>> Paragraphs(List<Line> lines, double containerLeft, double containerRight, double maxPitch = 2.5)
    {
        List<List<Line>> paragraphs = [];

        foreach (Line line in lines)
        {
            List<Line>? paragraph = paragraphs.LastOrDefault();
            if (paragraph != null && Continues(paragraph, line, containerLeft, containerRight, maxPitch))
            {
                paragraph.Add(line);
            }
            else
            {
                paragraphs.Add([line]);
            }
        }

        return paragraphs;
    }
    private static bool Continues(List<Line> paragraph, Line line, double containerLeft, double containerRight, double maxPitch)
    {
        Line previous = paragraph[^1];
        double size = previous.Size;
        // Tabbed or vertical lines never join a paragraph, and a size change above 15 % breaks it.
        if (previous.Tabs.Count > 0 || line.Tabs.Count > 0 || previous.Vertical || line.Vertical
            || Math.Abs(line.Size - size) > 0.15 * size)
        {
            return false;
        }

        double pitch = line.Baseline - previous.Baseline;
        // The step must be between RuleGap and maxPitch font sizes. From the third line on it must
        // also match the previous step within a quarter size; at size 4, steps of 5 then 6.2
        // differ by 1.2 > 1, so a new paragraph starts.
        if (pitch < RuleGap * size || pitch > maxPitch * size
            || paragraph.Count > 1 && Math.Abs(pitch - (previous.Baseline - paragraph[^2].Baseline)) > 0.25 * size)
        {
            return false;
        }

        // The producer's marker is authoritative: it knows the layout width, which a single page never sees.
        if (line.Fragments[0].Continued)
        {
            // A marked line joins only as a single fragment starting within 0.6 em of the previous
            // line's left edge.
            return line.Fragments.Count == 1 && Math.Abs(line.Left - previous.Left) < 0.6 * size;
        }

        // Once the producer's markers have shaped this paragraph, an unmarked line cannot join it
        // by geometry.
        if (paragraph.Skip(1).Any(l => l.Fragments[0].Continued))
        {
            return false;
        }

        // body is the left edge of the lines after the first, so a first-line indent or hang is
        // left out of the comparison.
        double body = paragraph.Count > 1 ? paragraph.Skip(1).Min(l => l.Left) : paragraph[0].Left;
        // The previous line must run to within 2.5 em of the right edge and span at least half the
        // container, or it counts as a paragraph's short last line.
        if (previous.Right < containerRight - 2.5 * size
            || previous.Right - Math.Min(body, previous.Left) < 0.5 * (containerRight - containerLeft))
        {
            return false;
        }

        // The new line may start up to 0.6 em right of the body edge or as much as 4 em left of
        // it.
        return line.Left <= body + 0.6 * size && line.Left >= body - 4 * size;
    }
    private static double LineHeight(List<Line> lines)
    {
        double size = lines[0].Size;
        // Counts the distinct baselines of folded cell rows beneath the first line.
        int pitches = lines[0].Wrapped.Select(w => w.Item1.Baseline).Distinct().Count();

        // A single-line paragraph has no second baseline to measure, so its height is what it renders at: the font's own line box.
        double lineHeight = lines.Count > 1 ? (lines[^1].Baseline - lines[0].Baseline) / (lines.Count - 1)
            : pitches > 0 ? (lines[0].LastBaseline - lines[0].Baseline) / pitches
            : lines[0].Cap ?? size * 1.2;

        // Whatever the source, the height stays between one and three font sizes. Baselines 10, 15
        // and 20 give (20 − 10) / 2 = 5.
        return Math.Clamp(lineHeight, size, size * 3);
    }
    private static List<List<Line>> FitLineHeights(List<List<Line>> paragraphs)
    {
        for (int i = 1; i < paragraphs.Count; i++)
        {
            Line probe = paragraphs[i - 1][^1];
            Line line = paragraphs[i][0];
            // Only single-line paragraphs without folded rows get a Cap, since longer ones measure
            // their own pitch.
            if (paragraphs[i].Count <= 1 && line.Wrapped.Count <= 0 && !line.Vertical && !probe.Vertical)
            {
                // Distance from the previous paragraph's last baseline, corrected by a quarter of
                // the size difference. Previous baseline 20, this one 24, both size 4: 4 < 4.8, so
                // Cap becomes 4.
                double lineHeight = line.Baseline - probe.LastBaseline + 0.25 * (line.Size - probe.Size);
                if (lineHeight > 0 && lineHeight < 1.2 * line.Size)
                {
                    line.Cap = lineHeight;
                }
            }
        }

        return paragraphs;
    }
    /// <summary>
    /// Assumes a descent of a quarter of the font size below the baseline, so the top lies one line
    /// height above the bottom of the descent.
    /// </summary>
    private static double TextTop(List<Line> lines)
        => lines[0].Vertical ? lines[0].Fragments[0].Top : lines[0].Baseline - (LineHeight(lines) - 0.25 * lines[0].Size);
    private static double TextBottom(List<Line> lines)
        => lines[^1].LastBaseline + 0.25 * lines[^1].Size;

    private static HParagraph TextParagraph(List<Line> lines, double containerLeft, double containerRight, int before, bool exact = false)
    {
        // Clamped to 1 so the percentage thresholds below never work from a zero or negative
        // width.
        double width = Math.Max(1, containerRight - containerLeft);
        double left = lines[0].Left - containerLeft;
        double right = containerRight - lines.Max(l => l.Right);
        bool tabs = lines.Any(l => l.Tabs.Count > 0);

        // A run centred in its container is its own statement; nothing else recovers it, since the container is never rendered. Tabs are excluded: their margin is the cell's.
        HAlign align = lines.Count == 1 && !tabs && Math.Abs(left - right) < Math.Max(1.5, width * 0.03) && left > Math.Max(3, width * 0.05) ? HAlign.Center
            : lines.Count == 1 && !tabs && right < 1.5 && left > width * 0.20 ? HAlign.Right
            : lines.Count > 1 && !lines.Skip(1).Any(l => l.Fragments[0].Continued) ? HAlign.Justify : HAlign.Left;

        int? firstIndent = null, listIndent = null;
        if (align is HAlign.Left or HAlign.Justify)
        {
            // The body indent comes from the lines after the first; the first line's offset from
            // it becomes the first-line indent. Container left 20, first line at 30, others at 20:
            // no list indent, and firstIndent is Hwp(10).
            double indent = (lines.Count > 1 ? lines.Skip(1).Min(l => l.Left) : lines[0].Left) - containerLeft;
            if (indent > 0.5) listIndent = Hwp(indent);
            double hang = lines[0].Left - containerLeft - Math.Max(0, indent);
            if (Math.Abs(hang) > 0.5) firstIndent = Hwp(hang);
        }

        // One left stop at each column-start fragment's offset from the container, shared across
        // all lines and sorted.
        List<HTabStop> stops = lines.SelectMany(l => l.Tabs.Select(t => Hwp(l.Fragments[t].Left - containerLeft))).Distinct().Order()
            .Select(position => new HTabStop(position, HTabKind.Left, "NONE")).ToList();

        HParagraph paragraph = new()
        {
            Format = new HParaFormat(align, listIndent, null, firstIndent,
                before, 0, new HLineSpacing(exact ? HLineSpacingKind.Fixed : HLineSpacingKind.AtLeast, Hwp(LineHeight(lines))),
                null, null, null, stops.Count > 0 ? stops : null, null, null, null, null),
        };

        // Only the size of the first fragment is carried to the paragraph mark; every other field
        // stays null.
        int? lead = lines[0].Fragments[0].Format.Size;
        paragraph.MarkFormat = new HCharFormat(null, null, null, null,
            null, null, lead, null, null, null, null, null);

        Runs(lines, paragraph.Inlines);
        return paragraph;
    }

    private static void Runs(List<Line> lines, List<HInline> output)
    {
        // Pieces are gathered first, with "\t" and "\n" standing for tabs and breaks, and merged
        // into inlines at the end.
        List<(string Text, HCharFormat Format)> pieces = [];
        for (int li = 0; li < lines.Count; li++)
        {
            Line line = lines[li];

            for (int index = 0; index < line.Fragments.Count; index++)
            {
                Fragment fragment = line.Fragments[index];
                if (index > 0 && line.Tabs.Contains(index))
                {
                    pieces.Add(("\t", fragment.Format));
                }
                else if (index > 0)
                {
                    Fragment previous = line.Fragments[index - 1];
                    double gap = fragment.Left - previous.Right;
                    // Half an em always makes a space. Between non-wide characters a fifth is
                    // enough: at size 4 a 1 mm gap spaces Latin text, while CJK needs over 2 mm.
                    if (gap > 0.5 * fragment.Size || gap > 0.2 * fragment.Size && !IsWide(previous.Text[^1]) && !IsWide(fragment.Text[0]))
                    {
                        AppendTrailingSpace();
                    }
                }
                else if (li > 0 && fragment.Continued)
                {
                    // A line the producer marked as wrapped keeps its break.
                    pieces.Add(("\n", fragment.Format));
                }
                else if (li > 0 && pieces.Count > 0 && !IsWide(pieces[^1].Text[^1]) && !IsWide(fragment.Text[0]))
                {
                    // Other line joins get a space unless either side is a wide character, so CJK
                    // text runs on unbroken.
                    AppendTrailingSpace();
                }

                pieces.Add((fragment.Text, fragment.Format));
            }

            // Columns are keyed by their left edge, so a column never filled does not collapse and shift the rest.
            foreach (IGrouping<double, (Fragment Fragment, int Column)> row in line.Wrapped.GroupBy(w => w.Item1.Baseline))
            {
                pieces.Add(("\n", row.First().Fragment.Format));
                int tabs = 0;
                foreach ((Fragment fragment, int column) in row.OrderBy(w => w.Item2))
                {
                    // Adds tabs until their count equals the tab columns at or before this
                    // fragment's column. With Tabs {2, 4}, a fragment in column 4 follows two tabs
                    // and one in column 0 follows none.
                    for (int i = line.Tabs.Count(t => t <= column); tabs < i; tabs++)
                    {
                        pieces.Add(("\t", fragment.Format));
                    }

                    pieces.Add((fragment.Text, fragment.Format));
                }
            }
        }

        foreach ((string text, HCharFormat format) in pieces)
        {
            if (text == "\t")
            {
                output.Add(new HTab(format));
            }
            else if (text == "\n")
            {
                output.Add(new HLineBreak(format));
            }
            else
            {
                // Only plain HText with an equal format merges; the exact type check keeps HText
                // subclasses apart.
                if (output.Count > 0 && output[^1] is HText previous && previous.GetType() == typeof(HText) && previous.Format == format)
                {
                    output[^1] = new HText(previous.Text + text, format);
                    continue;
                }
                output.Add(new HText(text, format));
            }
        }

        // The space borrows the format of the piece before it; it is only called once a piece
        // exists.
        void AppendTrailingSpace() => pieces.Add((" ", pieces[^1].Format));
    }

    private void AddSeals(XElement ofd, List<PageContent> pages)
    {
        string signatures = OfdPackage.Resolve("", Child(Child(ofd, "DocBody"), "Signatures")?.Value);
        XElement? holder = Optional(signatures);
        if (holder == null)
        {
            // Unsigned.
            return;
        }

        // Pages sharing an ID resolve to the first one.
        Dictionary<string, PageContent> byId = pages.Where(p => p.Id != null).GroupBy(p => p.Id!).ToDictionary(g => g.Key, g => g.First());
        foreach (XElement entry in Children(holder, "Signature").Take(MaxSignatures))
        {
            string location = OfdPackage.Resolve(OfdPackage.DirName(signatures), Attr(entry, "BaseLoc"));
            XElement? signature = Optional(location);
            if (signature == null)
            {
                continue;
            }

            var stamps = Children(Child(signature, "SignedInfo"), "StampAnnot").Take(MaxStamps).Select(s =>
            {
                string? id = Attr(s, "PageRef");
                return (Page: id == null ? null : byId.GetValueOrDefault(id), Box: Box(Attr(s, "Boundary")));
            })
                .Where(s => s.Page != null && s.Box is (_, _, >= 1 and <= 200, >= 1 and <= 200)).ToList();
            if (stamps.Count == 0)
            {
                continue;
            }

            string signedValue = OfdPackage.Resolve(OfdPackage.DirName(location), Child(signature, "SignedValue")?.Value);
            // The signed value is read with a size cap; a missing or unreadable one skips the
            // signature.
            byte[]? signed = signedValue == null ? null : _package.Read(signedValue, MaxSignedValueBytes);
            if (signed == null)
            {
                continue;
            }

            // One seal file serves every stamp of the signature.
            string? file = SealFile(signed);
            if (file == null)
            {
                continue;
            }

            foreach ((PageContent? page, (double X, double Y, double Width, double Height)? box) in stamps)
            {
                (double X, double Y, double Width, double Height) = box!.Value;
                // The stamp is placed only if its box overlaps the page at least in part.
                if (X < page!.Width && Y < page.Height && X + Width > 0 && Y + Height > 0)
                {
                    page.Pictures.Add(new Picture(null, file, X, Y, Width, Height));
                }
            }
        }
    }
    private XElement? Optional(string name)
    {
        // A part that LoadXml rejects with InvalidDataException is treated as absent, the same as
        // a missing one.
        try { return _package.LoadXml(name)?.Root; }
        catch (InvalidDataException) { return null; }
    }
    // The image inside a signature is found in the bytes rather than addressed: its path belongs to a nesting the writers disagree on, while the PKCS#7 container is the one place every one of them looks.

    private string? SealFile(byte[] signed)
    {
        byte[]? picture = SealPicture(signed);
        if (picture == null)
        {
            return null;
        }

        try
        {
            // Bytes starting with the ZIP signature are a seal package and go through DrawSeal;
            // anything else is saved as it stands. Listed failures leave the seal out.
            return picture is [0x50, 0x4B, ..] ? DrawSeal(picture) : Save(picture);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or XmlException) { return null; }
    }
    // The picture inside a signature file, whatever format the producer embedded it in.
    private static byte[]? SealPicture(byte[] der)
    {
        // The budget is shared by every recursion level, capping the total number of elements read
        // across the whole tree.
        int budget = MaxSealObjects;
        return FindEmbeddedImage(0, der.Length, 0);

        DerElement? Element(int offset, int end) =>
            ReadTlvHeader(der, offset, end, out var tag, out var body, out var length) ? new DerElement(tag, body, body + length) : null;

        // The image with the largest area.
        byte[]? FindEmbeddedImage(int offset, int end, int depth)
        {
            byte[]? found = null;
            int area = 0;
            if (depth > 30)
            {
                return null;
            }

            while (offset < end && budget > 0 && Element(offset, end) is DerElement element)
            {
                budget--;
                void Take(byte[] candidate)
                {
                    if (DecodeImage(candidate) is { } decoded && decoded.Width * decoded.Height > area)
                    {
                        found = candidate;
                        area = decoded.Width * decoded.Height;
                    }
                }

                // Tag 4 is an OCTET STRING; its content is tried whole as a picture.
                if (element.Tag == 4)
                {
                    Take(der[element.Content..element.End]);
                }
                else if (element.Tag == 3 && der[element.Content] == 0)
                {
                    Take(der[(element.Content + 1)..element.End]);
                }

                // SEQUENCE (48), SET (49) and context-specific constructed tags (160 to 191) are
                // searched inside, but only while this level has found nothing. An empty result
                // becomes an empty array, which DecodeImage rejects.
                if (found == null && depth <= 30 && element.Tag is 48 or 49 or (>= 160 and <= 191))
                {
                    Take(FindEmbeddedImage(element.Content, element.End, depth + 1) ?? []);
                }

                // If an element did not end past its start, the offset jumps 16 MiB ahead instead
                // of reading the same element again.
                offset = element.End > offset ? element.End : offset + 16777216;
            }

            return found;
        }
    }
}
