/*
 * Turns one bitmap font strike into an outline TrueType font. Each glyph's set pixels are merged
 * into rectangles, traced into square-cornered contours and scaled to design units, and the
 * results are packed into glyf, loca, hmtx, head, hhea, maxp, OS/2, name, cmap and post tables.
 * Build drives the whole process: it outlines each glyph through Outline, which first sizes the
 * bitmap with CountPoints, and it maps single bytes to Unicode through the strike's code page. It
 * then hands the collected metrics to the table writers, which share Put16, Put32 and Signed. A
 * value too large for its field raises ConversionRefusedException.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using Pelritor.Core.Conversion;

namespace Pelritor.Engines.Fonts;

internal static class FonOutlineBuilder
{
    /// <summary>
    /// For example, a 13-pixel strike gets 1024 / 13 = 78, so its em is 1014 units. Strikes taller
    /// than 1024 pixels keep a scale of 1.
    /// </summary>
    internal static int Scale(int height) => height > 1024 ? 1 : 1024 / height;

    public static SfntFont Build(FonStrike strike, int resourceCount = 1, int sameHeightOrdinal = 1)
        => Build(strike, CancellationToken.None, resourceCount, sameHeightOrdinal);

    public static SfntFont Build(
        FonStrike strike, CancellationToken cancellationToken,
        int resourceCount = 1, int sameHeightOrdinal = 1)
    {
        // Zero or negative counts and an empty strike are refused as damaged before any work is
        // done.
        if (resourceCount < 1 || sameHeightOrdinal < 1 || strike.Glyphs.Count < 1)
            throw new ConversionRefusedException("error.fon_damaged");
        // The cap leaves room for the extra .notdef glyph, so the final glyph count still fits in
        // 16 bits.
        if (strike.Glyphs.Count > ushort.MaxValue - 1)
            throw new ConversionRefusedException("error.fon_too_large", "65535");

        // Each pixel becomes a square of design units, so small strikes are
        // magnified to an em of about 1024 units.
        int scale = FonOutlineBuilder.Scale(strike.PixelHeight);
        // The em size is refused unless it lies in 16..16384.
        int upem = checked(strike.PixelHeight * scale);
        if (upem is < 16 or > 16384) throw new ConversionRefusedException("error.fon_too_large", "16384");
        short ascent = Signed(strike.Ascent * scale);
        // Descent counts the pixel rows below the ascent and is stored as a negative number, as
        // hhea and OS/2 expect.
        short descent = Signed(-(strike.PixelHeight - strike.Ascent) * scale);
        short lineGap = Signed(strike.ExternalLeading * scale);

        // .notdef takes the glyph of the strike's default character.
        var glyphs = new List<TrueTypeGlyph?> { null };
        // Index 0 is reserved for .notdef, so strike glyph i ends up at glyph id i + 1 in the
        // glyphs and widths lists.
        var widths = new List<int> { 0 };
        var cmap = new SortedDictionary<int, int>();
        // Glyphs with the same bitmap offset and width share one outline object, so duplicate
        // bitmaps are traced only once.
        var outlineCache = new Dictionary<(long Offset, int Width), TrueTypeGlyph?>();
        var encoding = FonReader.CharSetEncoding(strike.CharSet);
        foreach (var glyph in strike.Glyphs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int advance = checked(glyph.Width * scale);
            if (advance > ushort.MaxValue) throw new ConversionRefusedException("error.fon_too_large", "65535");
            // The key includes the width, so one offset read at two different widths gives two
            // different outlines.
            var key = (Offset: glyph.BitmapOffset, glyph.Width);
            if (!outlineCache.TryGetValue(key, out var outlined))
                outlineCache.Add(
                    key,
                    outlined = Outline(glyph, strike.Ascent, scale, cancellationToken));
            glyphs.Add(outlined);
            widths.Add(advance);

            // Give every byte that decodes to a single character its cmap
            // entry.
            try
            {
                // Every glyph is added above, whether or not it gets a cmap entry. A byte that
                // decodes to nothing, or to several characters, simply stays unmapped.
                string text = encoding.GetString([glyph.ByteValue]);
                if (text.EnumerateRunes().Count() != 1) continue;
                var rune = Rune.GetRuneAt(text, 0);

                // Non-BMP, control and private-use characters are skipped;
                // only a byte that round-trips to the same code point qualifies.
                if (rune.Value > 0xFFFF || Rune.GetUnicodeCategory(rune) is
                        System.Globalization.UnicodeCategory.Control or
                        System.Globalization.UnicodeCategory.PrivateUse
                    || !encoding.GetBytes(text).AsSpan().SequenceEqual([glyph.ByteValue]))
                    continue;
                // A repeated code point keeps its first mapping.
                cmap.TryAdd(rune.Value, glyphs.Count - 1);
            }
            catch (DecoderFallbackException) { }
            catch (EncoderFallbackException) { }
        }
        // DefaultChar indexes the strike's glyphs from 0, so it is shifted by one past .notdef.
        glyphs[0] = glyphs[strike.DefaultChar + 1];
        widths[0] = widths[strike.DefaultChar + 1];

        // Each distinct glyph is serialized once; entries sharing a glyph
        // share the same array.
        var serialized = new Dictionary<TrueTypeGlyph, byte[]>(ReferenceEqualityComparer.Instance);
        var glyphBytes = new List<byte[]>();
        glyphBytes.AddRange(glyphs.Select(g =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A glyph with no outline becomes an empty entry, which gives it zero length in loca.
            if (g == null) return [];
            if (!serialized.TryGetValue(g, out var bytes))
                serialized.Add(g, bytes = g.Serialize());
            return bytes;
        }));
        var (glyf, loca, longLoca) = GlyfTable.Build(glyphBytes, false);
        cancellationToken.ThrowIfCancellationRequested();

        // Each glyph's xMin doubles as its left side bearing in hmtx, and 0 is used for empty
        // glyphs.
        var present = glyphs.Select(g => g?.XMin ?? (short)0).ToArray();
        var outlines = glyphs.Where(g => g != null).Cast<TrueTypeGlyph>().ToArray();
        int xMin = outlines.Length == 0 ? 0 : outlines.Min(g => g.XMin);
        int xMax = outlines.Length == 0 ? 0 : outlines.Max(g => g.XMax);
        int yMin = outlines.Length == 0 ? 0 : outlines.Min(g => g.YMin);
        int yMax = outlines.Length == 0 ? 0 : outlines.Max(g => g.YMax);
        // The right side bearing is the advance minus xMax, taken only over glyphs that have
        // outlines.
        int minRsb = outlines.Length == 0 ? 0 : glyphs.Select((g, i) => (Glyph: g, Width: widths[i]))
            .Where(p => p.Glyph != null)
            .Min(p => p.Width - p.Glyph!.XMax);
        // This holds the largest point count of any outline, which Maxp writes as the point limit.
        int maxAdvance = outlines.Length == 0 ? 0 : outlines.Max(g => g.Points.Length);
        int maxContours = outlines.Length == 0 ? 0 : outlines.Max(g => g.NumberOfContours);

        bool bold = strike.Weight == 700;
        // With several resources in one file, the pixel height and an ordinal keep the names
        // apart. For example, face System at 16 pixels with ordinal 2 becomes "System 16px-2".
        string subfamily = resourceCount == 1
            ? strike.Face
            : $"{strike.Face} {strike.PixelHeight}px{(sameHeightOrdinal > 1 ? $"-{sameHeightOrdinal}" : "")}";
        string baseName = subfamily;
        // Weights other than 400 and 700 are spelled into the family name. Weight 600 gives
        // "System Weight600".
        string weightToken = strike.Weight is 400 or 700 ? baseName : $"{baseName} Weight{strike.Weight}";
        string fullStyle = strike.Weight == 700 && strike.Italic ? "Bold Italic"
            : strike.Weight == 700 ? "Bold"
            : strike.Italic ? "Italic"
            : "Regular";
        string full = $"{weightToken} {fullStyle}";
        string psName = PostScriptName(full);
        var font = new SfntFont(0x10000)
        {
            Tables =
            {
                ["glyf"] = glyf,
                ["loca"] = loca,
                ["hmtx"] = Metrics(widths, present)
            }
        };
        // The last argument is the macStyle value: bit 0 marks bold and bit 1 marks italic.
        font.Tables["head"] = Head(
            upem, xMin, yMin, xMax, yMax, longLoca,
            (bold ? 0x1 : 0) | (strike.Italic ? 0x2 : 0));
        // Because each left side bearing equals xMin, the largest xMax is also the largest extent.
        font.Tables["hhea"] = Hhea(
            ascent, descent, lineGap, widths.Max(),
            outlines.Length == 0 ? 0 : outlines.Min(g => g.XMin),
            minRsb,
            outlines.Length == 0 ? 0 : outlines.Max(g => g.XMax),
            glyphs.Count);
        font.Tables["maxp"] = Maxp(glyphs.Count, maxAdvance, maxContours);
        font.Tables["OS/2"] = Os2(
            strike, widths, cmap, encoding.CodePage, strike.Weight, bold,
            ascent, descent, lineGap, yMin, yMax);
        font.Tables["name"] = Name(weightToken, fullStyle, full, psName);
        font.Tables["cmap"] = Cmap(cmap);

        // A version 3.0 post table carries no glyph names. The fixed-pitch field at offset 12 is 1
        // only when every advance, including .notdef's, is the same.
        var post = new byte[32];
        Put32(post, 0, 0x00030000);
        Put32(post, 12, (uint)(widths.Distinct().Count() == 1 ? 1 : 0));
        font.Tables["post"] = post;
        return font;
    }

    /// <summary>
    /// A corner is a point on the pixel grid, with y growing downward from the top row. An edge is
    /// one directed unit step between two corners.
    /// </summary>
    private readonly record struct Corner(int X, int Y);
    private readonly record struct Edge(Corner From, Corner To);

    /// <summary>
    /// Outline returns null for a glyph of zero width or with no set pixels. Otherwise it returns
    /// one glyph whose contours follow the pixel boundaries, using only on-curve points.
    /// </summary>
    private static TrueTypeGlyph? Outline(
        FonGlyph source, int ascent, int scale, CancellationToken cancellationToken)
    {
        int height = source.Pixels.GetLength(0);
        // The pixel array is indexed [row, column], and its column count must match the glyph
        // width.
        if (source.Pixels.GetLength(1) != source.Width)
            throw new ConversionRefusedException("error.fon_damaged");
        if (source.Width == 0) return null;
        if (CountPoints(source.Pixels, source.Width, ushort.MaxValue, cancellationToken) > ushort.MaxValue)
            throw new ConversionRefusedException("error.fon_too_large", "65535");

        // Identical horizontal pixel runs in consecutive rows are merged into
        // rectangles spanning grid line to grid line.
        var active = new Dictionary<(int Left, int Right), (int Top, int Bottom)>();
        var spans = new List<(int Left, int Right, int Top, int Bottom)>();
        // The extra pass at y == height sees an empty row, which closes every rectangle still
        // open.
        for (int y = 0; y <= height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rowSpans = new HashSet<(int Left, int Right)>();
            if (y < height)
            {
                for (int x = 0; x < source.Width;)
                {
                    if (!source.Pixels[y, x]) { x++; continue; }
                    int left = x;
                    while (x < source.Width && source.Pixels[y, x]) x++;
                    rowSpans.Add((left, x));
                }
            }
            // ToArray takes a snapshot so spans can be removed from active while it is walked.
            foreach (var entry in active.ToArray())
            {
                var span = entry.Key; var running = entry.Value;
                if (rowSpans.Contains(span)) continue;
                // A span missing from this row ends at grid line y, so its rectangle covers rows
                // Top through y - 1.
                spans.Add((span.Left, span.Right, running.Top, y));
                active.Remove(span);
            }
            foreach (var span in rowSpans)
                active.TryAdd(span, (y, y));
        }
        if (spans.Count == 0) return null;

        // Directed unit edges around each rectangle. An edge whose reverse
        // already exists is shared by two rectangles, and both are dropped.
        var edges = new HashSet<Edge>();
        var order = new List<Edge>();
        int cancellationCheck = 0;
        // When two rectangles touch, the first adds an edge and the second brings its reverse.
        // Removing the pair leaves only edges that lie on the outer boundary.
        void AddSquareEdge(Corner from, Corner to)
        {
            if (!edges.Remove(new Edge(to, from)))
            {
                var edge = new Edge(from, to);
                edges.Add(edge);
                order.Add(edge);
            }
        }
        // Each rectangle is traced right along the top, down the right side, left along the bottom
        // and up the left side. Once y is flipped later, this makes the outline clockwise.
        foreach (var (left, right, top, bottom) in spans)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (int x = left; x < right; x++)
            {
                // Checking the token only once every 4096 steps keeps cancellation cheap in these
                // tight loops.
                if (((++cancellationCheck) & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                AddSquareEdge(new(x, top), new(x + 1, top));
                AddSquareEdge(new(x + 1, bottom), new(x, bottom));
            }
            for (int y = top; y < bottom; y++)
            {
                if (((++cancellationCheck) & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                AddSquareEdge(new(right, y), new(right, y + 1));
                AddSquareEdge(new(left, y + 1), new(left, y));
            }
        }

        // Walk outgoing edges in insertion order, choosing the turn by cross
        // product at junctions. A missing outgoing edge means the region is
        // damaged.
        var outgoing = new Dictionary<Corner, List<Edge>>();
        // Only edges that survived cancelling are indexed by their start corner.
        foreach (var edge in edges)
        {
            if (((++cancellationCheck) & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
            if (!outgoing.TryGetValue(edge.From, out var list))
                outgoing.Add(edge.From, list = []);
            list.Add(edge);
        }
        var points = new List<GlyphPoint>();
        var ends = new List<ushort>();
        int orderIndex = 0;
        while (edges.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            while (!edges.Contains(order[orderIndex])) orderIndex++;
            var first = order[orderIndex++];
            var start = first;
            var contour = new List<Corner>();
            Edge current;
            bool closed = false;
            do
            {
                if (((++cancellationCheck) & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                // Finding an edge that is already used means two paths merged, and the shape is
                // refused as damaged.
                if (!edges.Remove(current = start)) throw new ConversionRefusedException("error.fon_damaged");
                contour.Add(current.From);
                if (current.To == first.From) { closed = true; break; }
                if (!outgoing.TryGetValue(current.To, out var choices))
                    throw new ConversionRefusedException("error.fon_damaged");
                // Among the unused outgoing edges, take the one with the
                // largest cross product against the incoming direction.
                int dx = current.To.X - current.From.X;
                int dy = current.To.Y - current.From.Y;
                // With y pointing down, arriving heading right (dx 1, dy 0) scores an edge going
                // down as 1 and one going up as -1, so the sharpest right turn wins. Where two
                // pixels touch only at a corner, this closes each pixel's contour on its own
                // instead of crossing over.
                start = choices.Where(edges.Contains)
                    .OrderByDescending(e => dx * (e.To.Y - e.From.Y) - dy * (e.To.X - e.From.X))
                    .FirstOrDefault();
            } while (start != default);
            // A walk that runs out of edges before reaching its start corner leaves an open path,
            // which is refused.
            if (!closed) throw new ConversionRefusedException("error.fon_damaged");

            for (int index = 0; index < contour.Count; index++)
            {
                if (((++cancellationCheck) & 0xFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                var previous = contour[(index + contour.Count - 1) % contour.Count];
                var corner = contour[index];
                var next = contour[(index + 1) % contour.Count];
                // Drop only vertices that lie on a straight line.
                if ((corner.X - previous.X) * (next.Y - corner.Y) !=
                    (corner.Y - previous.Y) * (next.X - corner.X))
                {
                    int x = checked(corner.X * scale);
                    // Flipping y puts the baseline at 0. With ascent 10 and scale 78, grid row 10
                    // maps to 0 and row 0 maps to 780.
                    int y = checked((ascent - corner.Y) * scale);
                    points.Add(new(Signed(x), Signed(y), true));
                }
            }
            // The contour count stops at 32767 so it still fits the signed NumberOfContours field.
            if (points.Count > ushort.MaxValue || ends.Count == short.MaxValue)
                throw new ConversionRefusedException(
                    "error.fon_too_large", points.Count > ushort.MaxValue ? "65535" : "32767");
            // Each end point index is the position of the last point in the contour just finished.
            ends.Add((ushort)(points.Count - 1));
        }
        var glyph = new TrueTypeGlyph
        {
            NumberOfContours = (short)ends.Count, Points = [.. points], EndPoints = [.. ends]
        };
        (glyph.XMin, glyph.YMin, glyph.XMax, glyph.YMax) = glyph.ComputeBounds();
        return glyph;
    }

    /// <summary>
    /// CountPoints visits every grid corner and looks at the up-to-four pixels around it. It counts
    /// one point where one or three pixels are set, and two where exactly two pixels touch
    /// diagonally. Such a corner appears twice, once in each contour the walk separates there. It
    /// stops as soon as the count passes limit.
    /// </summary>
    internal static int CountPoints(
        bool[,] pixels, int width, int limit, CancellationToken cancellationToken)
    {
        int height = pixels.GetLength(0);
        int contours = 0;
        for (int y = 0; y <= height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (int x = 0; x <= width; x++)
            {
                bool nw = x > 0 && y > 0 && pixels[y - 1, x - 1];
                bool ne = x < width && y > 0 && pixels[y - 1, x];
                bool sw = x > 0 && y < height && pixels[y, x - 1];
                bool se = x < width && y < height && pixels[y, x];
                int count = (nw ? 1 : 0) + (ne ? 1 : 0) + (sw ? 1 : 0) + (se ? 1 : 0);
                if (count is 1 or 3) contours++;
                else if (count == 2 && ((nw && se) || (ne && sw))) contours += 2;
                if (contours > limit) return contours;
            }
        }
        return contours;
    }

    private static byte[] Head(
        int upem, int xMin, int yMin, int xMax, int yMax, bool longLoca, int style)
    {
        // The head table is 54 bytes: version and revision 1.0, the magic number at 12, flags 3 at
        // 16, the em size at 18 and the bounding box at 36..43.
        var b = new byte[54];
        Put32(b, 0, 0x00010000); Put32(b, 4, 0x00010000);
        Put32(b, 12, 0x5F0F3CF5); Put16(b, 16, 0x0003); Put16(b, 18, upem);
        Put16(b, 36, xMin); Put16(b, 38, yMin); Put16(b, 40, xMax); Put16(b, 42, yMax);
        // Offsets 44 to 48 hold macStyle, a smallest readable size of 8 pixels and a direction
        // hint of 2. Offset 50 selects short or long loca offsets.
        Put16(b, 44, style); Put16(b, 46, 8); Put16(b, 48, 2);
        Put16(b, 50, longLoca ? 1 : 0);
        return b;
    }

    private static byte[] Hhea(
        int asc, int desc, int gap, int maxAdvance, int minLsb, int minRsb, int extent, int count)
    {
        // hhea sets caret slope rise to 1, which gives an upright caret. Its last field declares
        // one long metric per glyph, matching what Metrics writes.
        var b = new byte[36];
        Put32(b, 0, 0x00010000); Put16(b, 4, asc); Put16(b, 6, desc); Put16(b, 8, gap);
        Put16(b, 10, maxAdvance); Put16(b, 12, Signed(minLsb)); Put16(b, 14, Signed(minRsb));
        Put16(b, 16, Signed(extent)); Put16(b, 18, 1); Put16(b, 34, count);
        return b;
    }

    private static byte[] Maxp(int count, int points, int contours)
    {
        // This is a 32-byte version 1.0 maxp table. Offset 14 sets maxZones to 1, and all other
        // limits stay 0.
        var b = new byte[32];
        Put32(b, 0, 0x00010000); Put16(b, 4, count); Put16(b, 6, points);
        Put16(b, 8, contours); Put16(b, 14, 1);
        return b;
    }

    private static byte[] Metrics(List<int> widths, short[] bearings)
    {
        // Each glyph gets one four-byte record: its advance width followed by its left side
        // bearing.
        var b = new byte[widths.Count * 4];
        for (int i = 0; i < widths.Count; i++)
        {
            Put16(b, i * 4, widths[i]); Put16(b, i * 4 + 2, bearings[i]);
        }
        return b;
    }

    private static byte[] Os2(
        FonStrike strike, List<int> widths, SortedDictionary<int, int> cmap, int cp,
        int weight, bool bold, int asc, int desc, int gap, int yMin, int yMax)
    {
        // This 86-byte table is OS/2 version 1. The value 5 at offset 6 is the normal width class.
        var b = new byte[86];
        Put16(b, 0, 1);
        // The average skips .notdef. It cannot be empty, because Build refuses a strike with no
        // glyphs.
        Put16(b, 2, Signed((int)Math.Round(widths.Skip(1).Average())));
        Put16(b, 4, weight); Put16(b, 6, 5);
        foreach (int scalar in cmap.Keys)
        {
            // Each mapped code point sets its Unicode range bit. For example, 0x00E9 sets bit 1 of
            // the first word, and 0x20AC sets bit 33, which is bit 1 of the word at offset 46.
            // Code points outside the listed blocks set nothing.
            int rangeBit = scalar switch
            {
                < 0x0080 => 0, < 0x0100 => 1, < 0x0180 => 2, < 0x0250 => 3,
                < 0x02B0 => 4, < 0x0300 => 5, < 0x0370 => 6, < 0x0400 => 7,
                < 0x0530 => 9, >= 0x0590 and < 0x0600 => 11, >= 0x0600 and < 0x0700 => 13,
                >= 0x0E00 and < 0x0E80 => 24,
                >= 0x1E00 and < 0x1F00 => 29, >= 0x2000 and < 0x2070 => 31,
                >= 0x20A0 and < 0x20D0 => 33, >= 0x2100 and < 0x2150 => 35,
                _ => -1
            };
            if (rangeBit >= 0) Put32(b, 42 + rangeBit / 32 * 4, Get32(b, 42 + rangeBit / 32 * 4) | (1u << (rangeBit % 32)));
        }
        for (int i = 0; i < 4; i++) b[58 + i] = (byte)"FILE"[i];
        // fsSelection bit 0 marks italic and bit 5 marks bold. Bit 6, regular, is set only when
        // the style is neither.
        Put16(b, 62, (strike.Italic ? 1 : 0) | (bold ? 0x20 : 0) | (!strike.Italic && !bold ? 0x40 : 0));
        // Because the cmap is sorted, First and Last give the lowest and highest mapped code
        // points.
        Put16(b, 64, cmap.Count == 0 ? 0 : cmap.Keys.First());
        Put16(b, 66, cmap.Count == 0 ? 0 : cmap.Keys.Last());
        Put16(b, 68, asc); Put16(b, 70, desc); Put16(b, 72, gap);
        // The Windows ascent and descent cover both the line metrics and the outlines, and neither
        // goes below 0.
        Put16(b, 74, Math.Max(0, Math.Max(asc, yMax)));
        Put16(b, 76, Math.Max(0, -Math.Min(desc, yMin)));
        // Only these code pages have a code page range bit. Any other code page is refused instead
        // of being written without one.
        int bit = cp switch
        {
            1252 => 0, 1250 => 1, 1251 => 2, 1253 => 3, 1254 => 4, 1255 => 5,
            1256 => 6, 1257 => 7, 1258 => 8, 874 => 16,
            _ => throw new ConversionRefusedException("error.fon_damaged")
        };
        Put32(b, 78, 1u << bit);
        return b;
    }

    private static byte[] Name(string family, string style, string full, string psName)
    {
        // Name ids 1 to 6 are family, subfamily, unique id, full name, version and PostScript
        // name. The PostScript name also serves as the unique id.
        var names = new SortedDictionary<int, string> {
            [1] = family, [2] = style, [3] = psName, [4] = full,
            [5] = "Version 1.0", [6] = psName };
        // Unicode platform records and Windows Unicode BMP, US English records.
        var entries = new[] { 0, 3 }.SelectMany(platform => names.Select(pair =>
            (Platform: platform,
             Encoding: platform == 0 ? 3 : 1, Language: platform == 0 ? 0 : 0x0409,
             Name: pair.Key, Data: Encoding.BigEndianUnicode.GetBytes(pair.Value)))).ToArray();
        // The header is format 0, the record count and the string storage offset. Each record is
        // 12 bytes, so the strings start right after them.
        var w = new BigEndianWriter(256);
        w.U16(0); w.U16(entries.Length);
        w.U16(6 + entries.Length * 12);
        int offset = 0;
        foreach (var entry in entries)
        {
            // Every string offset and length must fit in 16 bits, otherwise the font is refused.
            if (entry.Data.Length > ushort.MaxValue || offset > ushort.MaxValue - entry.Data.Length)
                throw new ConversionRefusedException("error.fon_too_large", "65535");
            w.U16(entry.Platform); w.U16(entry.Encoding); w.U16(entry.Language);
            w.U16(entry.Name); w.U16(entry.Data.Length); w.U16(offset); offset += entry.Data.Length;
        }
        foreach (var entry in entries) w.Bytes(entry.Data);
        return w.ToArray();
    }

    private static string PostScriptName(string full)
    {
        // Letters, digits and hyphens are kept, and every other UTF-8 byte becomes _ plus two hex
        // digits. For example, "Foo Bold" becomes "Foo_20Bold".
        var bytes = Encoding.UTF8.GetBytes(full);
        var pieces = bytes.Select(b =>
            (b is >= (byte)'A' and <= (byte)'Z' or >= (byte)'a' and <= (byte)'z'
                or >= (byte)'0' and <= (byte)'9' or (byte)'-')
                ? ((char)b).ToString() : $"_{b:X2}").ToArray();
        var name = string.Concat(pieces);
        // A longer name keeps whole pieces up to 50 characters and appends a hyphen and 12 hex
        // digits of its SHA-256 hash, so the result stays within 63 characters.
        if (name.Length <= 63) return name;
        var retained = new StringBuilder();
        foreach (var item in pieces)
        {
            if (retained.Length + item.Length > 50) break;
            retained.Append(item);
        }
        return $"{retained}-{Convert.ToHexString(SHA256.HashData(bytes).AsSpan(0, 6))}";
    }

    private static byte[] Cmap(SortedDictionary<int, int> map)
    {
        // This builds a format 4 subtable with one single-code-point segment per mapping plus the
        // closing 0xFFFF segment. All idRangeOffset entries are left at 0, so each lookup uses
        // only idDelta.
        int segments = map.Count + 1;
        int length = 16 + segments * 8;
        var sub = new byte[length];
        Put16(sub, 0, 4); Put16(sub, 2, length); Put16(sub, 6, segments * 2);
        int searchRange = 1, power = 0;
        // searchRange is the largest power of two not above the segment count. For 5 segments it
        // is 4 and power is 2, so the fields become 8, 2 and a rangeShift of 2.
        while (searchRange * 2 <= segments) { searchRange *= 2; power++; }
        Put16(sub, 8, searchRange * 2); Put16(sub, 10, power);
        Put16(sub, 12, segments * 2 - searchRange * 2);
        int index = 0;
        foreach (var (scalar, glyph) in map)
        {
            Put16(sub, 14 + index * 2, scalar);
            Put16(sub, 16 + segments * 2 + index * 2, scalar);
            // The delta is the glyph id minus the code point, taken modulo 65536. For 'A' (0x41)
            // mapped to glyph 34, the delta is 0xFFE1, and 0x41 + 0xFFE1 wraps back to 34.
            Put16(sub, 16 + segments * 4 + index * 2, glyph - scalar & 0xFFFF);
            index++;
        }
        Put16(sub, 14 + index * 2, 0xFFFF);
        Put16(sub, 16 + segments * 2 + index * 2, 0xFFFF);
        // A delta of 1 wraps 0xFFFF around to glyph 0, which is .notdef.
        Put16(sub, 16 + segments * 4 + index * 2, 1);
        // Two encoding records, Unicode (0, 3) and Windows (3, 1), both point at offset 20, which
        // is the one shared subtable right after the 20-byte header.
        var w = new BigEndianWriter(256);
        w.U16(0); w.U16(2);
        w.U16(0); w.U16(3); w.U32(20);
        w.U16(3); w.U16(1); w.U32(20);
        w.Bytes(sub);
        return w.ToArray();
    }

    /// <summary>
    /// Any value outside the signed 16-bit range refuses the conversion instead of wrapping around.
    /// </summary>
    private static short Signed(int value)
        => value is >= short.MinValue and <= short.MaxValue
            ? (short)value : throw new ConversionRefusedException("error.fon_too_large", "32767");
    /// <summary>
    /// Masking first means negative values are written as two's complement, so -31 becomes 0xFFE1.
    /// </summary>
    private static void Put16(byte[] b, int offset, int value)
        => BinaryPrimitives.WriteUInt16BigEndian(
            b.AsSpan(offset), checked((ushort)(value & 0xFFFF)));
    private static void Put32(byte[] b, int offset, uint value)
        => BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(offset), value);
    private static uint Get32(byte[] b, int offset)
        => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(offset));
}
