using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Pelritor.Engines.Models3D;

/// <summary>One record of an FBX file: a name, its values and the records nested in it.</summary>
/// <remarks>Whole numbers are <c>long</c>, fractions <c>double</c>, flags <c>bool</c>, text
/// <c>string</c>, raw data <c>byte[]</c>; arrays keep their element type.</remarks>
internal sealed class FbxNode(string name)
{
    public string Name { get; } = name;

    public List<object> Properties { get; } = [];

    public List<FbxNode> Children { get; } = [];

    /// <summary>The first child of that name, or null.</summary>
    public FbxNode? Child(string name) => Children.Find(c => c.Name == name);

    public IEnumerable<FbxNode> ChildrenNamed(string name) => Children.Where(c => c.Name == name);

    /// <summary>The value at <paramref name="index"/> when it is text, else null.</summary>
    public string? Text(int index) => index < Properties.Count ? Properties[index] as string : null;
}

/// <summary>Reads the record tree of a binary FBX file; arrays may be zlib-compressed.</summary>
internal static class FbxParser
{
    private static readonly byte[] Magic = "Kaydara FBX Binary  \0"u8.ToArray();

    /// <summary>The whole file as one unnamed root whose children are the top-level records.</summary>
    public static FbxNode Parse(byte[] data, CancellationToken cancellationToken)
    {
        if (data.Length < 27 || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new InvalidDataException(data.AsSpan(0, Math.Min(data.Length, 64)).IndexOf("FBXHeaderExtension"u8) >= 0 || data.AsSpan(0, Math.Min(data.Length, 64)).IndexOf("; FBX"u8) >= 0
                ? "Only binary FBX files can be read; this one is text (ASCII) FBX."
                : "The file is not an FBX file.");
        uint version = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(23));
        bool wide = version >= 7500;
        var root = new FbxNode("");
        int position = 27;
        while (ReadNode(data, ref position, wide, 0, cancellationToken) is { } node)
            root.Children.Add(node);
        return root;
    }

    /// <summary>The record at <paramref name="position"/>, or null at an end-of-list record.</summary>
    private static FbxNode? ReadNode(byte[] data, ref int position, bool wide, int depth, CancellationToken cancellationToken)
    {
        if (depth > 64)
            throw new InvalidDataException("The FBX records are nested too deeply.");
        if (position >= data.Length)
            return null;
        long end = wide ? (long)BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(position)) : BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position));
        long count = wide ? (long)BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(position + 8)) : BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position + 4));
        position += wide ? 24 : 12;
        int nameLength = data[position++];
        if (end == 0)
            return null;
        if (end > data.Length || end < position)
            throw new InvalidDataException("An FBX record ends outside the file.");
        cancellationToken.ThrowIfCancellationRequested();
        var node = new FbxNode(Encoding.UTF8.GetString(data, position, nameLength));
        position += nameLength;
        for (long i = 0; i < count; i++)
            node.Properties.Add(ReadProperty(data, ref position));
        while (position < end)
        {
            FbxNode? child = ReadNode(data, ref position, wide, depth + 1, cancellationToken);
            if (child is null)
                break;
            node.Children.Add(child);
        }
        position = (int)end;
        return node;
    }

    private static object ReadProperty(byte[] data, ref int position)
    {
        char type = (char)data[position++];
        ReadOnlySpan<byte> at = data.AsSpan(position);
        switch (type)
        {
            case 'Y': position += 2; return (long)BinaryPrimitives.ReadInt16LittleEndian(at);
            case 'C': position += 1; return at[0] != 0;
            case 'I': position += 4; return (long)BinaryPrimitives.ReadInt32LittleEndian(at);
            case 'L': position += 8; return BinaryPrimitives.ReadInt64LittleEndian(at);
            case 'F': position += 4; return (double)BinaryPrimitives.ReadSingleLittleEndian(at);
            case 'D': position += 8; return BinaryPrimitives.ReadDoubleLittleEndian(at);
            case 'S' or 'R':
            {
                int length = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(at));
                byte[] bytes = data.AsSpan(position + 4, length).ToArray();
                position += 4 + length;
                return type == 'S' ? Encoding.UTF8.GetString(bytes) : bytes;
            }
            case 'f' or 'd' or 'i' or 'l' or 'b':
            {
                int length = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(at));
                uint encoding = BinaryPrimitives.ReadUInt32LittleEndian(at[4..]);
                int stored = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(at[8..]));
                byte[] raw = data.AsSpan(position + 12, stored).ToArray();
                position += 12 + stored;
                int size = type switch { 'd' or 'l' => 8, 'b' => 1, _ => 4 };
                byte[] bytes = encoding == 1 ? Inflate(raw, checked(length * size)) : raw;
                if (bytes.Length < length * size)
                    throw new InvalidDataException("An FBX array is shorter than its length.");
                return type switch
                {
                    'f' => Array(bytes, length, 4, BinaryPrimitives.ReadSingleLittleEndian),
                    'd' => Array(bytes, length, 8, BinaryPrimitives.ReadDoubleLittleEndian),
                    'i' => Array(bytes, length, 4, BinaryPrimitives.ReadInt32LittleEndian),
                    'l' => Array(bytes, length, 8, BinaryPrimitives.ReadInt64LittleEndian),
                    _ => bytes.Take(length).Select(b => b != 0).ToArray(),
                };
            }
            default:
                throw new InvalidDataException($"Unknown FBX value type '{type}'.");
        }
    }

    private static byte[] Inflate(byte[] compressed, int length)
    {
        var result = new byte[length];
        using var zlib = new ZLibStream(new MemoryStream(compressed), CompressionMode.Decompress);
        int read = zlib.ReadAtLeast(result, length, throwOnEndOfStream: false);
        return read == length ? result : result[..read];
    }

    private delegate T Reader<T>(ReadOnlySpan<byte> source);

    private static T[] Array<T>(byte[] bytes, int length, int size, Reader<T> read)
    {
        var values = new T[length];
        for (int i = 0; i < length; i++)
            values[i] = read(bytes.AsSpan(i * size));
        return values;
    }
}
