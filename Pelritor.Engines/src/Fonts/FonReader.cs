using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using Pelritor.Core.Conversion;

namespace Pelritor.Engines.Fonts;

/// <summary>
/// Nạp tệp <c>.fon</c> Windows: bảng tài nguyên <c>NE</c> kiểu
/// <c>RT_FONT</c> (8) giới thiệu một hay nhiều mẫu <c>FNT</c>; mỗi mẫu
/// là một bảng ma trận bit riêng. Bản thân định dạng này là bitmap — ảnh
/// giải mã đưa thẳng ra, không qua bộ mã vẽ. Mẫu vectơ (<c>dfType</c> có bit
/// vectơ) và khung PE bị từ chối bằng thông báo riêng.
/// Dữ liệu sai ngữ nghĩa, mẫu cao quá <c>16384</c> điểm và số điểm ảnh
/// giải mã tích luỹ vượt <see cref="MaxGlyphPixels"/> (cho mọi mẫu cộng lại) bị
/// từ chối. Dựng phác thảo từ ma trận bit là việc của
/// <see cref="FonOutlineBuilder"/>.
/// </summary>
internal static class FonReader
{
    /// <summary>The format id of Windows bitmap fonts.</summary>
    public const string Format = "fon";

    /// <summary>Trần số điểm ảnh giải mã, tích luỹ cho cả tệp.</summary>
    internal const int MaxGlyphPixels = 4_194_304;

    /// <param name="data">Toàn bộ tệp.</param>
    /// <returns>Mọi mẫu của tệp, theo thứ tự tài nguyên và trong mỗi mẫu theo mã.</returns>
    /// <exception cref="ConversionRefusedException">
    /// Khung, tiêu đề, bộ mã ký tự, khoảng mã hay điểm ảnh sai, vượt trần,
    /// mẫu vectơ, hoặc tệp không chứa ma trận bit.
    /// </exception>
    public static IReadOnlyList<FonStrike> Read(byte[] data) =>
        Read(data, CancellationToken.None);

    public static IReadOnlyList<FonStrike> Read(byte[] data, CancellationToken cancellationToken)
    {
        if (data.Length < 64 || data[0] != (byte)'M' || data[1] != (byte)'Z')
            throw new ConversionRefusedException("error.fon_damaged");
        long go = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(60));
        if (!Fits(data.Length, go, 40)) throw new ConversionRefusedException("error.fon_damaged");
        if (data[go] == (byte)'P' && data[go + 1] == (byte)'E')
            throw new ConversionRefusedException("error.fon_unsupported", "PE");
        if (data[go] != (byte)'N' || data[go + 1] != (byte)'E')
            throw new ConversionRefusedException("error.fon_damaged");
        long gu = go + U16(data, go + 36), gv = go + U16(data, go + 38);
        if (gv <= gu || !Fits(data.Length, gu, 2) || gv > data.Length)
            throw new ConversionRefusedException("error.fon_damaged");
        int gt = U16(data, gu);
        if (gt > 15) throw new ConversionRefusedException("error.fon_damaged");

        // Tài nguyên kiểu 8 (0x8008) của bảng NE; không có tài nguyên mẫu nào
        // thì tệp bị từ chối.
        var resources = new List<(long Start, long End)>();
        long p = gu + 2;
        var terminated = false;
        while (Fits(gv, p, 2))
        {
            ushort type = U16(data, p);
            if (type == 0) { terminated = true; break; }
            if (!Fits(gv, p, 8)) throw new ConversionRefusedException("error.fon_damaged");
            int count = U16(data, p + 2);
            p += 8;
            if (!Fits(gv, p, (long)count * 12)) throw new ConversionRefusedException("error.fon_damaged");
            if (type == 0x8008)
                for (int i = 0; i < count; i++)
                {
                    long e = p + i * 12L;
                    long fs = (long)U16(data, e) << gt, fl = (long)U16(data, e + 2) << gt;
                    if (fl == 0 || fs < gv || !Fits(data.Length, fs, fl))
                        throw new ConversionRefusedException("error.fon_damaged");
                    resources.Add((fs, fs + fl));
                }
            p += count * 12L;
        }
        if (!terminated) throw new ConversionRefusedException("error.fon_damaged");
        if (resources.Count == 0) throw new ConversionRefusedException("error.fon_damaged");

        var ordered = resources.OrderBy(r => r.Start).ToArray();
        for (int i = 1; i < ordered.Length; i++)
            if (ordered[i].Start < ordered[i - 1].End)
                throw new ConversionRefusedException("error.fon_damaged");

        // Hai lượt: lượt một chỉ kiểm tra và cộng dồn điểm ảnh để thấy tệp sai sớm.
        long pixels = 0;
        foreach (var (Start, End) in resources)
            ReadFnt(data.AsSpan((int)Start, (int)(End - Start)), false, ref pixels, cancellationToken);
        var strikes = new List<FonStrike>(resources.Count);
        foreach (var (Start, End) in resources)
            strikes.Add(ReadFnt(data.AsSpan((int)Start, (int)(End - Start)), true, ref pixels, cancellationToken)!);
        return strikes;
    }

    /// <summary>
    /// Giải mã một mẫu. <paramref name="decode"/> tắt: lượt cộng dồn điểm ảnh.
    /// </summary>
    private static FonStrike? ReadFnt(
        ReadOnlySpan<byte> resource, bool decode, ref long glyphPixels,
        CancellationToken cancellationToken)
    {
        if (resource.Length < 6) throw new ConversionRefusedException("error.fon_damaged");
        ushort version = U16(resource, 0);
        int headerLength;
        if (version == 0x0200) headerLength = 0x76;
        else if (version == 0x0300) headerLength = 0x94;
        else throw new ConversionRefusedException("error.fon_unsupported", $"FNT 0x{version:X4}");
        long dfSize = U32(resource, 2);
        if (dfSize < headerLength || dfSize > resource.Length)
            throw new ConversionRefusedException("error.fon_damaged");
        var h = resource[..(int)dfSize];
        ushort flags = U16(h, 66);
        if ((flags & 0x0001) != 0) throw new ConversionRefusedException("error.fon_vector");
        if ((flags & 0x0004) != 0) throw new ConversionRefusedException("error.fon_unsupported");
        if (version == 0x0300)
        {
            uint dfFlags = U32(h, 118);
            if (dfFlags is not (1 or 2))
                throw new ConversionRefusedException("error.fon_unsupported", $"dfFlags 0x{dfFlags:X8}");
        }
        ushort dfPixHeight = U16(h, 88), dfAscent = U16(h, 74);
        byte first = h[95];
        int charCount = h[96] - first + 1;
        if (dfPixHeight > 16384)
            throw new ConversionRefusedException("error.fon_too_large", "16384");
        if (dfPixHeight == 0 || dfAscent > dfPixHeight || charCount <= 0)
            throw new ConversionRefusedException("error.fon_damaged");
        byte defaultChar = h[97], breakChar = h[98];
        if (defaultChar >= charCount || breakChar >= charCount)
            throw new ConversionRefusedException("error.fon_damaged");
        ushort weight = U16(h, 83);
        if (weight > 1000) throw new ConversionRefusedException("error.fon_damaged");
        byte charset = h[85];
        Encoding faceEncoding = CharSetEncoding(charset);
        long faceOffset = U32(h, 105);
        if (!Fits(dfSize, faceOffset, 1)) throw new ConversionRefusedException("error.fon_damaged");
        int faceEnd = h[(int)faceOffset..].IndexOf((byte)0);
        if (faceEnd < 0) throw new ConversionRefusedException("error.fon_damaged");
        string face;
        try { face = faceEncoding.GetString(h.Slice((int)faceOffset, faceEnd)).Trim(); }
        catch (DecoderFallbackException) { throw new ConversionRefusedException("error.fon_damaged"); }
        if (face.Length == 0) throw new ConversionRefusedException("error.fon_damaged");

        int entryWidth = version == 0x0200 ? 4 : 6;
        long entriesStart = headerLength;
        long entriesEnd = entriesStart + (long)(charCount + 1) * entryWidth;
        if (entriesEnd > dfSize) throw new ConversionRefusedException("error.fon_damaged");
        long bitmapStart = U32(h, 113);
        if (bitmapStart < entriesEnd || bitmapStart > dfSize)
            throw new ConversionRefusedException("error.fon_damaged");

        int scale = FonOutlineBuilder.Scale(dfPixHeight);
        var glyphs = decode ? new List<FonGlyph>(charCount) : null;
        for (int g = 0; g < charCount; g++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int e = headerLength + g * entryWidth;
            ushort width = U16(h, e);
            uint offset = version == 0x0200 ? U16(h, e + 2) : U32(h, e + 2);
            long rowBytes = ((long)width + 7) / 8 * dfPixHeight;
            if ((long)width * scale > 65535)
                throw new ConversionRefusedException("error.fon_too_large", ((ushort)ushort.MaxValue).ToString());
            if (offset < bitmapStart || !Fits(dfSize, offset, rowBytes))
                throw new ConversionRefusedException("error.fon_damaged");

            if (!decode)
            {
                glyphPixels += Math.Max((int)width, 1) * (long)dfPixHeight;
                if (glyphPixels > MaxGlyphPixels)
                    throw new ConversionRefusedException("error.fon_too_large",
                        MaxGlyphPixels.ToString("N0", CultureInfo.InvariantCulture));
            }
            else
            {
                // Ma trận bit: từng cột byte rộng 8 điểm, từ trên xuống, bit cao trước.
                var pixels = new bool[dfPixHeight, width];
                for (int y = 0; y < dfPixHeight; y++)
                    for (int x = 0; x < width; x++)
                        pixels[y, x] = (h[(int)((long)offset + (long)x / 8 * dfPixHeight + y)]
                            & (0x80 >> x % 8)) != 0;
                glyphs!.Add(new FonGlyph((byte)(first + g), width, pixels, offset));
            }
        }
        if (glyphs is null) return null;
        return new FonStrike(version, U16(h, 86), dfPixHeight, dfAscent, U16(h, 78),
            h[80] != 0, weight == 0 ? 400 : weight, charset, face, defaultChar, breakChar, glyphs);
    }

    /// <summary>
    /// Bảng mã Windows ứng với byte charset của mẫu: Latin, Central Europe,
    /// Cyrillic, Greek, Turkish, Hebrew, Arabic, Baltic, Vietnam, Thai.
    /// Charset khác bị từ chối, không đoán.
    /// </summary>
    internal static Encoding CharSetEncoding(byte charset)
    {
        int codePage = charset switch
        {
            0 => 1252,      // ANSI_CHARSET
            238 => 1250,    // EASTEUROPE_CHARSET
            204 => 1251,    // RUSSIAN_CHARSET
            161 => 1253,    // GREEK_CHARSET
            162 => 1254,    // TURKISH_CHARSET
            177 => 1255,    // HEBREW_CHARSET
            178 => 1256,    // ARABIC_CHARSET
            186 => 1257,    // BALTIC_CHARSET
            163 => 1258,    // VIETNAMESE_CHARSET
            222 => 874,     // THAI_CHARSET
            _ => throw new ConversionRefusedException("error.fon_unsupported", $"charset {charset}"),
        };
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(codePage,
            EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
    }

    private static bool Fits(long limit, long start, long length) =>
        start >= 0 && length >= 0 && start <= limit && length <= limit - start;

    private static ushort U16(ReadOnlySpan<byte> data, long offset) =>
        BinaryPrimitives.ReadUInt16LittleEndian(data.Slice((int)offset, 2));

    private static uint U32(ReadOnlySpan<byte> data, long offset) =>
        BinaryPrimitives.ReadUInt32LittleEndian(data.Slice((int)offset, 4));
}
