namespace Pelritor.Engines.Archives;

/// <summary>The CRC-32 of PNG chunks and zip entries, appended to piece by piece.</summary>
internal sealed class Crc32
{
    private readonly System.IO.Hashing.Crc32 _hash = new();

    public void Append(ReadOnlySpan<byte> data) => _hash.Append(data);

    public uint Value => _hash.GetCurrentHashAsUInt32();
}
