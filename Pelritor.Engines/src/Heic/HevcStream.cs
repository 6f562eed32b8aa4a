namespace Pelritor.Engines.Heic;

using System.Buffers.Binary;
using System.IO;

/// <summary>
/// MP4 storage format for HEVC streams, ISO/IEC 14496-15.
/// </summary>
internal sealed record HevcStream(byte[] Configuration, IReadOnlyList<byte[]> Pictures, int BitDepth)
{
    const int IdrWithLeadingPictures = 19, IdrWithoutLeadingPictures = 20;
    const int Vps = 32, Sps = 33, Pps = 34;

    /// <summary>
    /// Splits a HEVC elementary stream of IDR pictures into what an HEIF item needs:
    /// one decoder configuration record and length-prefixed NAL units.
    /// </summary>
    public static HevcStream Parse(byte[] annexB)
    {
        byte[]? vps = null, sps = null, pps = null;
        var pictures = new List<List<byte[]>>();
        foreach (var nal in Units(annexB))
        {
            // The NAL unit header is two bytes; the unit type sits in bits 1 to 6 of the first.
            var type = nal[0] >> 1 & 0x3F;
            if (type is < IdrWithLeadingPictures or > IdrWithoutLeadingPictures)
            {
                if (type < Vps)
                    throw new InvalidDataException($"The HEVC stream holds a picture that is not an IDR picture (NAL unit type {type}).");
                if (type > Pps) continue;

                // The codec keeps its parameter sets in sample entries, not in the stream.
                if (type == Vps) vps = Same(vps, nal);
                else if (type == Sps) sps = Same(sps, nal);
                else pps = Same(pps, nal);
                continue;
            }

            // The first slice of a picture has the top bit after the header set.
            if ((nal[2] & 0x80) != 0 || pictures.Count == 0) pictures.Add([]);
            pictures[^1].Add(nal);
        }

        if (vps is null || sps is null || pps is null || pictures.Count == 0)
            throw new InvalidDataException("The HEVC stream has no parameter sets or no picture.");

        var (configuration, bitDepth) = BuildConfiguration(vps, sps, pps);
        return new(configuration, pictures.Select(LengthPrefixed).ToList(), bitDepth);
    }

    static byte[] Same(byte[]? known, byte[] unit)
    {
        if (known is not null && !known.AsSpan().SequenceEqual(unit))
            throw new InvalidDataException("The HEVC stream changes its parameter sets between pictures.");
        return unit;
    }

    /// <summary>
    /// The NAL units of an Annex B stream, with their trailing zero bytes stripped off.
    /// </summary>
    internal static List<byte[]> Units(byte[] data)
    {
        // Annex B delimits units with 3-byte start codes. The zero in front of a 4-byte
        // code is stripped with the rest of the trailing padding below.
        var starts = new List<int>();
        for (var i = 0; i + 2 < data.Length; i++)
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
            {
                starts.Add(i + 3);
                i += 2;
            }

        var units = new List<byte[]>();
        for (var i = 0; i < starts.Count; i++)
        {
            var end = i + 1 < starts.Count ? starts[i + 1] - 3 : data.Length;
            while (end > starts[i] && data[end - 1] == 0) end--;
            if (end - starts[i] >= 3) units.Add(data[starts[i]..end]);
        }
        return units;
    }

    /// <summary>
    /// The four byte length of every unit followed by the unit itself, as ISO/IEC 14496-15
    /// stores samples. Start codes mean nothing inside an HEIF item.
    /// </summary>
    static byte[] LengthPrefixed(List<byte[]> units)
    {
        var data = new byte[units.Sum(u => 4 + u.Length)];
        var position = 0;
        foreach (var unit in units)
        {
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(position), (uint)unit.Length);
            unit.CopyTo(data, position + 4);
            position += 4 + unit.Length;
        }
        return data;
    }

    /// <summary>
    /// The decoder configuration record: the profile tier level, bit depths and the
    /// three parameter sets as arrays of one unit each.
    /// </summary>
    static (byte[] Configuration, int BitDepth) BuildConfiguration(byte[] vps, byte[] sps, byte[] pps)
    {
        var info = SequenceInfo.Read(sps);
        using var stream = new MemoryStream();
        stream.WriteByte(1);                                    // configuration version
        stream.Write(info.ProfileTierLevel);                    // general profile, tier, level
        Write16(stream, 0xF000);                                // min spatial segmentation
        stream.WriteByte(0xFC);                                 // parallelism type
        stream.WriteByte((byte)(0xFC | info.ChromaFormat));
        stream.WriteByte((byte)(0xF8 | info.LumaBitDepth - 8));
        stream.WriteByte((byte)(0xF8 | info.ChromaBitDepth - 8));
        Write16(stream, 0);                                     // the frame rate is unknown here
        stream.WriteByte((byte)(info.TemporalLayers << 3 | (info.TemporalIdNested ? 4 : 0) | 3));
        stream.WriteByte(3);

        foreach (var (type, data) in new[] { (Vps, vps), (Sps, sps), (Pps, pps) })
        {
            stream.WriteByte((byte)(0x80 | type));
            Write16(stream, 1);
            Write16(stream, data.Length);
            stream.Write(data);
        }
        return (stream.ToArray(), info.LumaBitDepth);
    }

    static void Write16(Stream stream, int value)
    {
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }

    /// <summary>
    /// The fields of the sequence parameter set the configuration record needs. Without
    /// sub-layers the profile tier level is twelve bytes long and read as it stands.
    /// </summary>
    sealed record SequenceInfo(byte[] ProfileTierLevel, int ChromaFormat, int LumaBitDepth, int ChromaBitDepth,
        int TemporalLayers, bool TemporalIdNested)
    {
        public static SequenceInfo Read(byte[] sps)
        {
            var reader = new BitReader(Unescape(sps.AsSpan(2)));
            reader.Read(4);                                     // sps_video_parameter_set_id
            var layersMinusOne = reader.Read(3);
            var nested = reader.Read(1) == 1;
            if (layersMinusOne != 0)
                throw new InvalidDataException("HEVC streams with temporal sub-layers are not supported.");

            var profileTierLevel = new byte[12];
            for (var i = 0; i < profileTierLevel.Length; i++) profileTierLevel[i] = (byte)reader.Read(8);

            reader.ReadExpGolomb();                             // sps_seq_parameter_set_id
            var chromaFormat = reader.ReadExpGolomb();
            if (chromaFormat == 3) reader.Read(1);              // separate colour planes
            reader.ReadExpGolomb();                             // picture width
            reader.ReadExpGolomb();                             // picture height
            if (reader.Read(1) == 1)                            // conformance window
                for (var i = 0; i < 4; i++) reader.ReadExpGolomb();
            var luma = reader.ReadExpGolomb() + 8;
            var chroma = reader.ReadExpGolomb() + 8;
            return new(profileTierLevel, chromaFormat, luma, chroma, layersMinusOne + 1, nested);
        }

        /// <summary>
        /// Removes emulation prevention bytes: a 0x03 after two zero bytes is skipped.
        /// </summary>
        static byte[] Unescape(ReadOnlySpan<byte> data)
        {
            var bytes = new List<byte>(data.Length);
            var zeros = 0;
            foreach (var value in data)
            {
                if (zeros >= 2 && value == 3) { zeros = 0; continue; }
                bytes.Add(value);
                zeros = value == 0 ? zeros + 1 : 0;
            }
            return [.. bytes];
        }
    }

    sealed class BitReader(byte[] data)
    {
        int _position;

        public int Read(int count)
        {
            var value = 0;
            while (count-- > 0)
            {
                if (_position >> 3 >= data.Length)
                    throw new InvalidDataException("The HEVC sequence parameter set is truncated.");
                value = value << 1 | data[_position >> 3] >> 7 - (_position & 7) & 1;
                _position++;
            }
            return value;
        }

        public int ReadExpGolomb()
        {
            var zeros = 0;
            while (Read(1) == 0)
                if (++zeros > 30) throw new InvalidDataException("The HEVC sequence parameter set is malformed.");
            return (1 << zeros) - 1 + Read(zeros);
        }
    }
}
