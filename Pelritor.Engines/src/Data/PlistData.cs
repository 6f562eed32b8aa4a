namespace Pelritor.Engines.Data;

using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Reads Apple property lists: the XML form and the binary form written in the 'bplist00'
/// version, which is what an app or a framework keeps its settings in.
/// </summary>
static partial class PlistData
{
    static readonly byte[] BinaryMagic = "bplist"u8.ToArray();

    // A property list's date is seconds since 2001-01-01 00:00 UTC.
    static readonly DateTime ReferenceDate = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    // The range an <integer> or a binary integer of the widest form can hold.
    static readonly BigInteger MinInteger = -(BigInteger.One << 127);
    static readonly BigInteger MaxInteger = (BigInteger.One << 128) - 1;

    /// <summary>The key of the one-entry dictionary a uid is read as.</summary>
    public const string UidKey = "CF$UID";

    internal const long MaxExpandedValues = 5_000_000;

    public static object? Read(string path) => Read(File.ReadAllBytes(path));

    public static object? Read(byte[] bytes)
    {
        return bytes.AsSpan().StartsWith(BinaryMagic) ? new BinaryPlist(bytes).Read() : ReadXml(bytes);
    }

    // ------------------------------------------------------------------
    // XML
    // ------------------------------------------------------------------

    static object? ReadXml(byte[] bytes)
    {
        // A property list has never shipped a DTD, and a declared entity in one is how an XML
        // reader is taken over. The document is loaded with the DTD ignored, no resolver and
        // no limit to its characters.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            MaxCharactersInDocument = 0,
        };
        XDocument document;
        try
        {
            using var reader = XmlReader.Create(new MemoryStream(bytes), settings);
            document = XDocument.Load(reader);
        }
        catch (XmlException error)
        {
            throw new InvalidDataException(
                "Not a property list: it is neither binary (bplist00) nor valid XML (" + error.Message + ")", error);
        }

        if (document.Root?.Name.LocalName != "plist")
            throw new InvalidDataException("Not a property list: the XML file has no <plist> root element.");

        var children = document.Root.Elements().ToList();
        if (children.Count != 1)
            throw new InvalidDataException("The property list must hold exactly one value.");

        return XmlValue(children[0], 0);
    }

    static object? XmlValue(XElement element, int depth)
    {
        if (depth > 256)
            throw new InvalidDataException("The property list is nested too deeply.");

        switch (element.Name.LocalName)
        {
            case "dict":
                {
                    var dictionary = new DataMap();
                    var children = element.Elements().ToList();
                    if (children.Count % 2 != 0)
                        throw new InvalidDataException("A <dict> has a <key> without a value.");

                    for (int i = 0; i < children.Count; i += 2)
                    {
                        if (children[i].Name.LocalName != "key")
                            throw new InvalidDataException("A <dict> has <" + children[i].Name.LocalName +
                                                           "> where a <key> is expected.");
                        dictionary[children[i].Value] = XmlValue(children[i + 1], depth + 1);
                    }
                    return dictionary;
                }
            case "array":
                return element.Elements().Select(child => XmlValue(child, depth + 1)).ToList();
            case "string":
                return element.Value;
            case "true":
                return true;
            case "false":
                return false;
            case "integer":
                return Integer(element.Value.Trim());
            case "real":
                return Real(element.Value.Trim());
            case "date":
                return Date(element.Value.Trim());
            case "data":
                // Base64, with the whitespace of its line breaks taken out.
                return new string(element.Value.Where(c => !char.IsWhiteSpace(c)).ToArray());
            default:
                throw new InvalidDataException("Unknown property list element <" + element.Name.LocalName + ">.");
        }
    }

    // An <integer> holds a decimal number, or a hexadecimal one written with 0x.
    // A number written outside the range the widest integer form can hold is refused.
    static object Integer(string text)
    {
        bool hexadecimal = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
        string digits = hexadecimal ? text[2..] : text;
        BigInteger value = default;
        bool fits = digits.Length > 0
            && digits.Length <= 40
            && (hexadecimal
                ? digits.All(char.IsAsciiHexDigit) &&
                  BigInteger.TryParse("0" + digits, NumberStyles.AllowHexSpecifier,
                      CultureInfo.InvariantCulture, out value)
                : BigInteger.TryParse(digits, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
            && value >= MinInteger && value <= MaxInteger;

        if (!fits)
            throw new InvalidDataException("\"" + Shorten(text) + "\" is not an <integer>.");
        return value >= long.MinValue && value <= long.MaxValue ? (long)value : (object)value;
    }

    // An ISO 8601 date as the XML form writes it, from the year down to the seconds, ending in
    // Z for UTC.
    [GeneratedRegex(@"^([0-9]{4})(?:-([0-9]{2})(?:-([0-9]{2})(?:T([0-9]{2})(?::([0-9]{2})(?::([0-9]{2}))?)?)?)?)?Z\z",
        RegexOptions.CultureInvariant)]
    private static partial Regex DatePattern();

    static DataDate Date(string text)
    {
        Match match = DatePattern().Match(text);
        string Part(int group, string missing) => match.Groups[group].Success ? match.Groups[group].Value : missing;
        if (match is { Success: true })
        {
            string normalized = $"{Part(1, "")}-{Part(2, "01")}-{Part(3, "01")}" +
                                $"T{Part(4, "00")}:{Part(5, "00")}:{Part(6, "00")}Z";
            if (DateTime.TryParseExact(normalized, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out _))
                return new DataDate(normalized);
        }
        throw new InvalidDataException("\"" + Shorten(text) + "\" is not a <date>.");
    }

    // Cuts a value quoted in an error message down to 60 characters.
    static string Shorten(string text) => text.Length > 60 ? text[..60] + "…" : text;

    static double Real(string text)
    {
        switch (text.ToLowerInvariant())
        {
            case "nan": return double.NaN;
            case "inf" or "infinity" or "+inf" or "+infinity": return double.PositiveInfinity;
            case "-inf" or "-infinity": return double.NegativeInfinity;
        }
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            return value;
        throw new InvalidDataException("\"" + Shorten(text) + "\" is not a <real>.");
    }

    // ------------------------------------------------------------------
    // Binary
    // ------------------------------------------------------------------

    /// <summary>
    /// Turns a bplist00 file back into values: its objects kept in its order, and an object
    /// referred to by more than one value read once. A file whose counts or referred objects
    /// do not fit the file itself, an object that contains itself or one nested past the
    /// depth limit is refused rather than guessed at.
    /// </summary>
    sealed class BinaryPlist
    {
        const int HeaderLength = 8, TrailerLength = 32;

        readonly byte[] _data;
        readonly int _offsetSize, _referenceSize;
        readonly int _objectCount, _topObject;
        readonly int _tableOffset;
        readonly object?[] _objects;
        readonly long[] _sizes;
        readonly int[] _heights;
        readonly byte[] _state;

        public BinaryPlist(byte[] data)
        {
            _data = data;
            if (data.Length < HeaderLength + 1 + TrailerLength)
                throw Damaged("the file is too short");
            if (data[6] != '0' || data[7] != '0')
                throw new InvalidDataException("Unsupported binary property list version \"" +
                                               Encoding.ASCII.GetString(data, 6, 2) + "\" (only bplist00 is known).");

            var trailer = data.AsSpan(data.Length - TrailerLength);
            _offsetSize = trailer[6];
            _referenceSize = trailer[7];
            ulong objectCount = BinaryPrimitives.ReadUInt64BigEndian(trailer[8..]);
            ulong topObject = BinaryPrimitives.ReadUInt64BigEndian(trailer[16..]);
            ulong tableOffset = BinaryPrimitives.ReadUInt64BigEndian(trailer[24..]);
            ulong end = (ulong)data.Length - TrailerLength;
            if (_offsetSize is < 1 or > 8 || _referenceSize is < 1 or > 8)
                throw Damaged("its trailer has an invalid offset or reference size");
            if (objectCount == 0 || tableOffset < HeaderLength + 1 || tableOffset > end ||
                objectCount > (end - tableOffset) / (ulong)_offsetSize)
                throw Damaged("its offset table does not fit in the file");
            if (topObject >= objectCount)
                throw Damaged("its top object does not exist");

            _objectCount = (int)objectCount;
            _topObject = (int)topObject;
            _tableOffset = (int)tableOffset;
            _objects = new object?[_objectCount];
            _sizes = new long[_objectCount];
            _heights = new int[_objectCount];
            _state = new byte[_objectCount];
        }

        public object? Read()
        {
            object? value = Object(_topObject, 0);
            if (_sizes[_topObject] > MaxExpandedValues)
                throw new InvalidDataException("The property list holds too many values.");
            return value;
        }

        static InvalidDataException Damaged(string reason) =>
            new("The binary property list is damaged: " + reason + ".");

        // Reads the object at an index of the offset table once, keeping its value, its
        // expanded size and its height; an object met again while still being read contains
        // itself.
        object? Object(int index, int depth)
        {
            if (_state[index] == 2)
            {
                if (depth + _heights[index] > 256)
                    throw new InvalidDataException("The property list is nested too deeply.");
                return _objects[index];
            }
            if (_state[index] == 1) throw Damaged("a value contains itself");
            if (depth > 256) throw new InvalidDataException("The property list is nested too deeply.");

            _state[index] = 1;
            ulong offset = (ulong)ReadUnsigned(_tableOffset + (long)index * _offsetSize, _offsetSize);
            if (offset < HeaderLength || offset >= (ulong)_tableOffset)
                throw Damaged("an object lies outside the object area");

            int position = (int)offset;
            byte marker = _data[position++];
            var (value, size, height) = Value(marker >> 4, marker & 0x0F, ref position, depth);
            _objects[index] = value;
            _sizes[index] = size;
            _heights[index] = height;
            _state[index] = 2;
            return value;
        }

        // Reads the object one marker describes and reports the size an expanded copy of it
        // would have and the height of the structure inside it.
        (object? Value, long Size, int Height) Value(int type, int info, ref int position, int depth)
        {
            switch (type)
            {
                case 0x0:
                    return info switch
                    {
                        0x0 => (null, 1, 0),
                        0x8 => (false, 1, 0),
                        0x9 => (true, 1, 0),
                        _ => throw Damaged("an object has the unknown marker 0x0" + info.ToString("X")),
                    };
                case 0x1:
                    if (info > 0x4) throw Damaged("an integer has an invalid size");
                    return (ReadInteger((1 << info), ref position, signed: true), 1, 0);
                case 0x2:
                    if (info is not (0x2 or 0x3)) throw Damaged("a real number has an invalid size");
                    return (ReadReal(1 << info, ref position), 1, 0);
                case 0x3:
                    if (info != 0x3) throw Damaged("a date is not 8 bytes long");
                    return (ReadDate(Take(8, ref position)), 1, 0);
                case 0x4:
                    return (Convert.ToBase64String(Take(Length(info, ref position), ref position)), 1, 0);
                case 0x5:
                    return (Encoding.Latin1.GetString(Take(Length(info, ref position), ref position)), 1, 0);
                case 0x6:
                    {
                        int length = Length(info, ref position);
                        return (Encoding.BigEndianUnicode.GetString(Take(length * 2L, ref position)), 1, 0);
                    }
                case 0x7:
                    return (Encoding.UTF8.GetString(Take(Length(info, ref position), ref position)), 1, 0);
                case 0x8:
                    // A uid reads as a dictionary holding its number under the one key UidKey.
                    return (new DataMap { [UidKey] = ReadInteger(info + 1, ref position, signed: false) }, 2, 1);
                case 0xA or 0xB or 0xC:
                    {
                        // An array or a set: one reference per member.
                        var items = new List<object?>();
                        var bytes = Take((long)Length(info, ref position) * _referenceSize, ref position);
                        long size = 1;
                        int height = 0;
                        for (int at = 0; at < bytes.Length; at += _referenceSize)
                        {
                            int member = Reference(bytes.AsSpan(at, _referenceSize));
                            items.Add(Object(member, depth + 1));
                            size += _sizes[member];
                            height = Math.Max(height, 1 + _heights[member]);
                            if (size > MaxExpandedValues)
                                throw new InvalidDataException("The property list holds too many values.");
                        }
                        return (items, size, height);
                    }
                case 0xD:
                    {
                        // A dictionary: a reference for each key set against one for each
                        // value, in the same order.
                        int entries = Length(info, ref position);
                        var keys = Take((long)entries * _referenceSize, ref position);
                        var values = Take((long)entries * _referenceSize, ref position);
                        var dictionary = new DataMap();
                        long size = 1;
                        int height = 0;
                        for (int i = 0; i < entries; i++)
                        {
                            int keyRef = Reference(keys.AsSpan(i * _referenceSize, _referenceSize));
                            if (Object(keyRef, depth + 1) is not string key)
                                throw Damaged("a dictionary key is not text");
                            int valueRef = Reference(values.AsSpan(i * _referenceSize, _referenceSize));
                            dictionary[key] = Object(valueRef, depth + 1);
                            size += 1 + _sizes[valueRef];
                            height = Math.Max(height, 1 + _heights[valueRef]);
                            if (size > MaxExpandedValues)
                                throw new InvalidDataException("The property list holds too many values.");
                        }
                        return (dictionary, size, height);
                    }
                default:
                    throw Damaged("an object has the unknown type 0x" + type.ToString("X"));
            }
        }

        // The length an object's own marker carries, widened in its own integer when the
        // marker does not have room.
        int Length(int info, ref int position)
        {
            if (info != 0xF) return info;
            if (position >= _tableOffset) throw Damaged("an object is cut off");
            byte marker = _data[position++];
            if (marker >> 4 != 0x1) throw Damaged("a length is not an integer");
            int size = 1 << (marker & 0x0F);
            if (size > 8) throw Damaged("a length is too wide");
            long length = ReadUnsigned(position, size);
            position += size;
            if (length > _data.Length) throw Damaged("an object is longer than the file");
            return (int)length;
        }

        // The next count bytes of the file, refused if they run past the offset table.
        byte[] Take(long count, ref int position)
        {
            if (count < 0 || position < 0 || count > (long)_tableOffset - position)
                throw Damaged("an object is cut off");
            var taken = _data.AsSpan(position, (int)count).ToArray();
            position += (int)count;
            return taken;
        }

        // A reference, which names an object in the offset table by its index.
        int Reference(ReadOnlySpan<byte> bytes)
        {
            ulong index = 0;
            foreach (byte b in bytes) index = (index << 8) | b;
            if (index >= (ulong)_objectCount) throw Damaged("an object refers to one that does not exist");
            return (int)index;
        }

        // An unsigned number a marker's size describes, widened to 64 bits.
        long ReadUnsigned(long position, int size)
        {
            if (position < 0 || position + size > _data.Length) throw Damaged("an object is cut off");
            ulong value = 0;
            for (int i = 0; i < size; i++) value = (value << 8) | _data[position + i];
            if (value > long.MaxValue) throw Damaged("a number is too large for its place");
            return (long)value;
        }

        // A big-endian integer of the given size: below 8 bytes it is unsigned, as a uid
        // always is; one of 8 or 16 bytes is signed where the caller asks for it.
        object ReadInteger(int size, ref int position, bool signed)
        {
            var bytes = Take(size, ref position);
            bool negative = signed && size >= 8;
            var value = new BigInteger(bytes, isUnsigned: !negative, isBigEndian: true);
            return value >= long.MinValue && value <= long.MaxValue ? (long)value : (object)value;
        }

        object ReadReal(int size, ref int position)
        {
            if (size is not (4 or 8)) throw Damaged("a real number has an invalid size");
            var bytes = Take(size, ref position);
            return size == 4
                ? BinaryPrimitives.ReadSingleBigEndian(bytes)
                : BinaryPrimitives.ReadDoubleBigEndian(bytes);
        }

        /// <summary>
        /// a Mac absolute time, which is what the binary form writes: seconds since 2001-01-01
        /// 00:00 UTC, with a fraction. A value a date cannot hold, or one that is not a number,
        /// is kept as the number so a document still reads; a whole second is written without
        /// a fraction.
        /// </summary>
        static object ReadDate(byte[] bytes)
        {
            double seconds = BinaryPrimitives.ReadDoubleBigEndian(bytes);
            if (!double.IsFinite(seconds) || seconds < -6.3e10 || seconds > 2.5e11) return seconds;
            DateTime date;
            try
            {
                date = ReferenceDate.AddTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));
            }
            catch (ArgumentOutOfRangeException)
            {
                return seconds;
            }
            string format = date.Ticks % TimeSpan.TicksPerSecond == 0
                ? "yyyy-MM-dd'T'HH:mm:ss'Z'"
                : "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'";
            return new DataDate(date.ToString(format, CultureInfo.InvariantCulture));
        }
    }
}
