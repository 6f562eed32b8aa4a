using System.Buffers.Binary;
using System.Text;

namespace Pelritor.Engines.Magick;

/// <summary>
/// Reads a FITS file, the astronomy format. A FITS file is a list of HDUs - one
/// <em>primary</em> picture and any number of picture, table and binary-table extensions
/// - and only the pictures are read here. The picture is kept as 32-bit floating point
/// planes in a <see cref="FitsImage"/>, which <see cref="FitsRendering"/> stretches or
/// writes out.
/// </summary>
internal static class Fits
{
    const int BlockSize = 2880; // bytes - a FITS file has nothing but these blocks
    const int CardSize = 80;    // bytes - each header entry is exactly one of these

    // A camera frame is at most a few thousand pixels on a side; anything above a few
    // hundred megapixels is a damaged header and must not be taken seriously.
    const long MaxSamples = 256 * 1024 * 1024;
    const int MaxHeaderBlocks = 10000;

    /// <summary>Reads the first HDU that carries a picture. <c>cancellationToken</c> is
    /// polled for each HDU and as rows are read.</summary>
    public static FitsImage Read(string path, CancellationToken cancellationToken = default)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1 << 16);

        Dictionary<string, string>? primary = null;
        var tableSeen = false;
        long offset = 0;
        var index = 0;

        while (offset < stream.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            stream.Position = offset;
            var header = ReadHeader(stream, index == 0);
            primary ??= header;

            var bitpix = (int)Integer(header, "BITPIX");
            if (bitpix is not (8 or 16 or 32 or 64 or -32 or -64))
                throw new InvalidDataException($"This FITS file has an unknown BITPIX ({bitpix}).");

            var axisCount = Integer(header, "NAXIS");
            if (axisCount is < 0 or > 999) throw new InvalidDataException("This FITS file is damaged (NAXIS).");
            var axes = new long[axisCount];
            for (var i = 0; i < axes.Length; i++)
            {
                axes[i] = Integer(header, $"NAXIS{i + 1}");
                if (axes[i] < 0) throw new InvalidDataException("This FITS file is damaged (a negative axis length).");
            }

            var dataStart = stream.Position;
            var extension = index == 0 ? null : Text(header, "XTENSION");

            if (axes.Length >= 2 && axes[0] > 0 && axes[1] > 0 &&
                (index == 0 || extension == "IMAGE"))
                return ReadImage(stream, dataStart, header, primary, bitpix, axes, cancellationToken);

            // A tile-compressed (fpack) picture is stored as a binary table, which is
            // not read here.
            if (extension == "BINTABLE" && Text(header, "ZIMAGE") == "T")
                tableSeen = true;

            // The data of an HDU fills a whole number of blocks; in an extension,
            // GCOUNT and PCOUNT count towards its size.
            var elements = axes.Length == 0 ? 0L : 1L;
            foreach (var axis in axes) elements = checked(elements * axis);
            var groups = index == 0 ? 1L : Optional(header, "GCOUNT", 1);
            var extra = index == 0 ? 0L : Optional(header, "PCOUNT", 0);
            var dataBytes = elements == 0 && extra == 0 ? 0L
                : checked(Math.Abs(bitpix) / 8 * groups * (extra + elements));

            offset = dataStart + (dataBytes + BlockSize - 1) / BlockSize * BlockSize;
            index++;
        }

        throw new InvalidDataException(tableSeen
            ? "This FITS file is tile-compressed (fpack). Uncompress it first (funpack) and try again."
            : "This FITS file has no picture: it holds only tables or an empty header.");
    }

    static FitsImage ReadImage(Stream stream, long dataStart, Dictionary<string, string> header,
        Dictionary<string, string> primary, int bitpix, long[] axes, CancellationToken cancellationToken)
    {
        var width = axes[0];
        var height = axes[1];
        var planeCount = axes.Length >= 3 && axes[2] == 3 && axes.Skip(3).All(a => a == 1) ? 3 : 1;
        if (width > MaxSamples || height > MaxSamples || width * height > MaxSamples / planeCount)
            throw new InvalidDataException($"This FITS picture is too large ({width} × {height}).");

        var bzero = Real(header, "BZERO", 0);
        var bscale = Real(header, "BSCALE", 1);
        var blank = bitpix <= 0 || !header.ContainsKey("BLANK") ? (long?)null : Integer(header, "BLANK");
        var bytesPerSample = Math.Abs(bitpix) / 8;

        var w = (int)width;
        var h = (int)height;
        var planes = new float[planeCount][];
        var min = float.PositiveInfinity;
        var max = float.NegativeInfinity;
        var blanks = false;

        var row = new byte[w * bytesPerSample];
        stream.Position = dataStart;
        for (var plane = 0; plane < planeCount; plane++)
        {
            var buffer = planes[plane] = new float[w * h];
            for (var y = 0; y < h; y++)
            {
                if (y % 64 == 0) cancellationToken.ThrowIfCancellationRequested();
                stream.ReadExactly(row); // the file is an exact number of blocks
                var values = buffer.AsSpan(y * w, w);
                blanks |= Decode(row, values, bitpix, bzero, bscale, blank);

                foreach (var value in values)
                {
                    if (!float.IsFinite(value)) continue;
                    if (value < min) min = value;
                    if (value > max) max = value;
                }
            }
        }

        if (min > max) { min = 0; max = 0; } // nothing but blank pixels

        // Integral: an integer picture whose BZERO and BSCALE are whole numbers and that
        // has no blank pixels, so its values can be kept in an integer kind exactly.
        var image = new FitsImage
        {
            Width = w,
            Height = h,
            Planes = planes,
            Bitpix = bitpix,
            Min = min,
            Max = max,
            Integral = bitpix > 0 &&
                       bzero == Math.Floor(bzero) &&
                       bscale == Math.Floor(bscale) &&
                       !blanks,
        };

        // The Bayer pattern may be stated under either keyword, on this header or on
        // the primary one.
        string? bayer = null;
        foreach (var candidate in PatternKeywords)
        {
            var declared = (Text(header, candidate) ?? Text(primary, candidate))
                ?.Trim().ToUpperInvariant();
            if (declared != null && Patterns.Contains(declared))
            { bayer = declared; break; }
        }
        // Only an image without planes has a pattern in it; a picture that is already
        // colour would just be debayered a second time.
        if (planeCount == 1) image.BayerPattern = bayer;
        image.BayerOffsetX = Parity(Optional(header, "XBAYROFF", Optional(primary, "XBAYROFF", 0)));
        image.BayerOffsetY = Parity(Optional(header, "YBAYROFF", Optional(primary, "YBAYROFF", 0)));

        var order = Text(header, "ROWORDER") ?? Text(primary, "ROWORDER");
        image.BottomUp = order?.Trim().ToUpperInvariant() == "BOTTOM-UP";
        return image;
    }

    /// <summary>Converts one row of big-endian picture into float. Returns whether the
    /// row holds a blank sample - an integer picture's reserved value, which is not data.</summary>
    static bool Decode(ReadOnlySpan<byte> row, Span<float> values, int bitpix, double bzero,
        double bscale, long? blank)
    {
        var blanks = false;
        var hasBlank = blank.HasValue;
        var blankValue = blank ?? 0;

        float Scaled(long stored)
        {
            if (hasBlank && stored == blankValue)
            {
                blanks = true;
                return float.NaN;
            }
            return (float)(bzero + bscale * stored);
        }

        switch (bitpix)
        {
            case 8:
                for (var i = 0; i < values.Length; i++) values[i] = Scaled(row[i]);
                break;
            case 16:
                for (var i = 0; i < values.Length; i++) values[i] = Scaled(BinaryPrimitives.ReadInt16BigEndian(row[(i * 2)..]));
                break;
            case 32:
                for (var i = 0; i < values.Length; i++) values[i] = Scaled(BinaryPrimitives.ReadInt32BigEndian(row[(i * 4)..]));
                break;
            case 64:
                for (var i = 0; i < values.Length; i++) values[i] = Scaled(BinaryPrimitives.ReadInt64BigEndian(row[(i * 8)..]));
                break;
            case -32:
                // IEEE floats carry NaN and Inf themselves; BLANK has no meaning here.
                for (var i = 0; i < values.Length; i++)
                    values[i] = (float)(bzero + bscale * BinaryPrimitives.ReadSingleBigEndian(row[(i * 4)..]));
                break;
            default:
                for (var i = 0; i < values.Length; i++)
                    values[i] = (float)(bzero + bscale * BinaryPrimitives.ReadDoubleBigEndian(row[(i * 8)..]));
                break;
        }

        return blanks;
    }

    static int Parity(long value) => (int)(((value % 2) + 2) % 2);

    // --- FITS header parsing --------------------------------------------------

    /// <summary>Reads one header: blocks of 36 cards, up to the card called END.</summary>
    static Dictionary<string, string> ReadHeader(Stream stream, bool primary)
    {
        var header = new Dictionary<string, string>(StringComparer.Ordinal);
        var block = new byte[BlockSize];

        for (var b = 0; b < MaxHeaderBlocks; b++)
        {
            if (stream.ReadAtLeast(block, BlockSize, throwOnEndOfStream: false) < BlockSize)
                throw new InvalidDataException(b == 0 && primary
                    ? "This is not a FITS file." : "This FITS file is cut short.");

            // 36 cards to a block.
            for (var c = 0; c < BlockSize / CardSize; c++)
            {
                var card = Encoding.ASCII.GetString(block, c * CardSize, CardSize);
                var keyword = card[0..8].TrimEnd();

                if (b == 0 && c == 0 && keyword != (primary ? "SIMPLE" : "XTENSION"))
                    throw new InvalidDataException(primary
                        ? "This is not a FITS file." : "This FITS file is damaged (an extension without XTENSION).");

                if (keyword == "END") return header;
                if (keyword.Length > 0 && card[8] == '=' && card[9] == ' ' && !header.ContainsKey(keyword))
                    header[keyword] = Value(card[10..]);
            }
        }

        throw new InvalidDataException("This FITS file is damaged (its header has no END).");
    }

    /// <summary>The value of a card: everything before the comment, where a character
    /// string is quoted with its quotes doubled inside. Trailing blanks are dropped.</summary>
    static string Value(string field)
    {
        var text = field.TrimStart();
        if (!text.StartsWith('\''))
        {
            var slash = text.IndexOf('/');
            return (slash < 0 ? text : text[..slash]).Trim();
        }

        var value = new StringBuilder();
        for (var i = 1; i < text.Length; i++)
        {
            if (text[i] != '\'') { value.Append(text[i]); continue; }
            if (i + 1 >= text.Length || text[i + 1] != '\'') break;
            value.Append('\'');
            i++;
        }
        return value.ToString().TrimEnd();
    }

    static string? Text(Dictionary<string, string> header, string keyword) =>
        header.GetValueOrDefault(keyword);

    static double? Number(Dictionary<string, string> header, string keyword) =>
        header.TryGetValue(keyword, out var raw) &&
        double.TryParse(raw.Replace('D', 'E').Replace('d', 'e'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) &&
        double.IsFinite(value)
            ? value : null;

    static long Integer(Dictionary<string, string> header, string keyword) =>
        Number(header, keyword) is { } value && value == Math.Floor(value) && Math.Abs(value) < 9e15
            ? (long)value
            : throw new InvalidDataException($"This FITS file is damaged (no valid {keyword}).");

    static long Optional(Dictionary<string, string> header, string keyword, long fallback) =>
        Number(header, keyword) is { } value && value == Math.Floor(value) && Math.Abs(value) < 9e15
            ? (long)value
            : fallback;

    static double Real(Dictionary<string, string> header, string keyword, double fallback) =>
        Number(header, keyword) ?? fallback;

    /// <summary>The four Bayer patterns, and the keywords that may state one.</summary>
    static readonly string[] Patterns = ["RGGB", "BGGR", "GRBG", "GBRG"];
    static readonly string[] PatternKeywords = ["BAYERPAT", "COLORTYP"];
}
