using System.Buffers.Binary;

namespace Pelritor.Engines.Fonts;

/// <summary>A growing byte buffer written most significant byte first, as sfnt tables are.</summary>
internal sealed class BigEndianWriter(int capacity)
{
    private readonly MemoryStream _stream = new(capacity);

    public int Length => (int)_stream.Length;

    public void U8(int value) => _stream.WriteByte((byte)value);

    public void U16(int value)
    {
        Span<byte> bytes = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(bytes, (ushort)value);
        _stream.Write(bytes);
    }

    public void U32(uint value)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        _stream.Write(bytes);
    }

    public void Bytes(ReadOnlySpan<byte> bytes) => _stream.Write(bytes);

    /// <summary>Zero bytes up to the next multiple of <paramref name="alignment"/>.</summary>
    public void Pad(int alignment)
    {
        while (_stream.Length % alignment != 0)
            _stream.WriteByte(0);
    }

    public byte[] ToArray() => _stream.ToArray();
}
