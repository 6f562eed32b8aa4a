using System.Buffers.Binary;

namespace Pelritor.Engines.Fonts;

/// <summary>A simple TrueType outline: contours of on- and off-curve points in font units.</summary>
internal sealed class TrueTypeGlyph
{
    public short NumberOfContours { get; init; }

    /// <summary>Every point, in absolute coordinates.</summary>
    public GlyphPoint[] Points { get; init; } = [];

    /// <summary>The index of each contour's last point.</summary>
    public ushort[] EndPoints { get; init; } = [];

    public byte[] Instructions { get; init; } = [];

    public short XMin { get; set; }
    public short YMin { get; set; }
    public short XMax { get; set; }
    public short YMax { get; set; }

    /// <summary>The box round every point.</summary>
    public (short XMin, short YMin, short XMax, short YMax) ComputeBounds()
        => Points.Length == 0
            ? ((short)0, (short)0, (short)0, (short)0)
            : ((short)Points.Min(p => p.X), (short)Points.Min(p => p.Y), (short)Points.Max(p => p.X), (short)Points.Max(p => p.Y));

    /// <summary>The glyph's glyf table entry, flags and coordinates in their short forms.</summary>
    public byte[] Serialize()
    {
        var w = new BigEndianWriter(16 + Points.Length * 5);
        w.U16(NumberOfContours);
        w.U16(XMin); w.U16(YMin); w.U16(XMax); w.U16(YMax);
        foreach (var end in EndPoints) w.U16(end);
        w.U16(Instructions.Length);
        w.Bytes(Instructions);
        var flags = new byte[Points.Length];
        var xs = new BigEndianWriter(Points.Length * 2);
        var ys = new BigEndianWriter(Points.Length * 2);
        int x = 0, y = 0;
        for (int i = 0; i < Points.Length; i++)
        {
            int dx = Points[i].X - x, dy = Points[i].Y - y;
            x = Points[i].X;
            y = Points[i].Y;
            byte flag = (byte)(Points[i].OnCurve ? 0x01 : 0);
            // One byte with a sign flag for small steps, nothing for a repeated coordinate.
            if (dx == 0) flag |= 0x10;
            else if (Math.Abs(dx) < 256) { flag |= (byte)(0x02 | (dx > 0 ? 0x10 : 0)); xs.U8(Math.Abs(dx)); }
            else xs.U16(dx);
            if (dy == 0) flag |= 0x20;
            else if (Math.Abs(dy) < 256) { flag |= (byte)(0x04 | (dy > 0 ? 0x20 : 0)); ys.U8(Math.Abs(dy)); }
            else ys.U16(dy);
            flags[i] = flag;
        }
        for (int i = 0; i < flags.Length; i++)
        {
            int repeat = 0;
            while (i + repeat + 1 < flags.Length && flags[i + repeat + 1] == flags[i] && repeat < 255) repeat++;
            if (repeat > 1)
            {
                w.U8(flags[i] | 0x08);
                w.U8(repeat);
                i += repeat;
            }
            else w.U8(flags[i]);
        }
        w.Bytes(xs.ToArray());
        w.Bytes(ys.ToArray());
        return w.ToArray();
    }

    /// <summary>A simple glyph from its glyf table entry.</summary>
    public static TrueTypeGlyph Parse(ReadOnlySpan<byte> data)
    {
        short contours = BinaryPrimitives.ReadInt16BigEndian(data);
        var ends = new ushort[contours];
        for (int i = 0; i < contours; i++) ends[i] = BinaryPrimitives.ReadUInt16BigEndian(data[(10 + i * 2)..]);
        int at = 10 + contours * 2;
        int instructionLength = BinaryPrimitives.ReadUInt16BigEndian(data[at..]);
        byte[] instructions = data.Slice(at + 2, instructionLength).ToArray();
        at += 2 + instructionLength;
        int count = contours == 0 ? 0 : ends[^1] + 1;
        var flags = new byte[count];
        for (int i = 0; i < count;)
        {
            byte flag = data[at++];
            flags[i++] = flag;
            if ((flag & 0x08) != 0)
                for (int repeat = data[at++]; repeat > 0 && i < count; repeat--) flags[i++] = flag;
        }
        var xs = new int[count];
        var ys = new int[count];
        at = Coordinates(data, at, flags, xs, 0x02, 0x10);
        Coordinates(data, at, flags, ys, 0x04, 0x20);
        return new TrueTypeGlyph
        {
            NumberOfContours = contours,
            EndPoints = ends,
            Instructions = instructions,
            Points = [.. Enumerable.Range(0, count).Select(i => new GlyphPoint(xs[i], ys[i], (flags[i] & 0x01) != 0))],
            XMin = BinaryPrimitives.ReadInt16BigEndian(data[2..]),
            YMin = BinaryPrimitives.ReadInt16BigEndian(data[4..]),
            XMax = BinaryPrimitives.ReadInt16BigEndian(data[6..]),
            YMax = BinaryPrimitives.ReadInt16BigEndian(data[8..]),
        };
    }

    private static int Coordinates(ReadOnlySpan<byte> data, int at, byte[] flags, int[] values, byte shortFlag, byte sameFlag)
    {
        int value = 0;
        for (int i = 0; i < flags.Length; i++)
        {
            if ((flags[i] & shortFlag) != 0)
                value += (flags[i] & sameFlag) != 0 ? data[at++] : -data[at++];
            else if ((flags[i] & sameFlag) == 0)
            {
                value += BinaryPrimitives.ReadInt16BigEndian(data[at..]);
                at += 2;
            }
            values[i] = value;
        }
        return at;
    }
}

/// <summary>The glyf and loca tables of a list of serialized glyphs.</summary>
internal static class GlyfTable
{
    /// <summary>The glyphs one after another, each padded to four bytes, and the offsets to
    /// them; the short loca form unless <paramref name="longLoca"/> asks for the long one or the
    /// table is too big for it.</summary>
    public static (byte[] Glyf, byte[] Loca, bool LongLoca) Build(IReadOnlyList<byte[]> glyphs, bool longLoca)
    {
        var glyf = new BigEndianWriter(glyphs.Sum(g => g.Length + 3));
        var offsets = new List<int>(glyphs.Count + 1);
        foreach (var glyph in glyphs)
        {
            offsets.Add(glyf.Length);
            glyf.Bytes(glyph);
            glyf.Pad(4);
        }
        offsets.Add(glyf.Length);
        longLoca |= offsets[^1] / 2 > ushort.MaxValue;
        var loca = new BigEndianWriter(offsets.Count * 4);
        foreach (int offset in offsets)
        {
            if (longLoca) loca.U32((uint)offset);
            else loca.U16(offset / 2);
        }
        return (glyf.ToArray(), loca.ToArray(), longLoca);
    }
}
