/*
 * Loads STL meshes from disk and saves them as binary STL. Read inspects the 84-byte header to
 * choose between the binary and ASCII parsers. Both parsers build MeshParts whose repeated corners
 * are welded by a PositionMerger, and Read then applies MeshMath.ZUpToYUp to every part, while
 * Write applies MeshMath.ToZUp on the way out. The binary reader relies on the stream sitting just
 * past the header when it starts, whereas the ASCII path rewinds to the start.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace Pelritor.Engines.Models3D;

/// <summary>STL reader that accepts both ASCII and binary files.</summary>
internal static class StlFormat
{
    /// <summary>
    /// Tab, line feed, carriage return and printable ASCII 32 through 126; any other byte in the
    /// sniffed region marks the file as binary.
    /// </summary>
    private static readonly SearchValues<byte> TextBytes = SearchValues.Create(new byte[] { 9, 10, 13 }
        .Concat(Enumerable.Range(32, 95).Select(static b => (byte)b)).ToArray());
    /// <summary>
    /// Binary layout: an 80-byte header and a 4-byte little-endian triangle count, then 50 bytes
    /// per triangle (normal at 0, corners at 12, 24 and 36, a 2-byte attribute count at 48).
    /// </summary>
    private const int HeaderSize = 84, RecordSize = 50;

    public static Model3D Read(string path, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);

        long length = stream.Length;
        Span<byte> header = stackalloc byte[HeaderSize];
        int read = stream.ReadAtLeast(header, HeaderSize, throwOnEndOfStream: false);
        Span<byte> header16 = header[80..];
        // The count is read only when a full header arrived; a shorter file yields 0.
        uint declared = read == HeaderSize ? BinaryPrimitives.ReadUInt32LittleEndian(header16) : 0;
        // Ten triangles need 84 + 500 = 584 bytes; an exact match picks the binary reader even if
        // the header begins with solid.
        bool exact = read == HeaderSize && (long)HeaderSize + 50L * declared == length;
        bool ascii = Encoding.ASCII.GetString(header[..read]).TrimStart().StartsWith("solid", StringComparison.OrdinalIgnoreCase);
        // True when the declared triangles fit inside the file, with trailing bytes allowed; a
        // zero count never qualifies.
        bool truncatedBinary = read == HeaderSize && declared > 0 && !((long)HeaderSize + 50L * declared > length);

        // A header starting with solid is ambiguous when the size does not match exactly, so the
        // 512 bytes after the header decide: only text bytes keep it ASCII.
        if (ascii && truncatedBinary && !exact)
        {
            Span<byte> clue = stackalloc byte[512];
            int read2 = stream.ReadAtLeast(clue, clue.Length, throwOnEndOfStream: false);
            ascii = !clue[..read2].ContainsAnyExcept(TextBytes);
            // Rewinds to the first record so the binary reader starts aligned; the ASCII branch
            // rewinds to 0 itself.
            stream.Position = HeaderSize;
        }

        Model3D result;
        if (exact || (!ascii && truncatedBinary))
        {
            // Capping at int.MaxValue / 3 keeps count * 3 from overflowing the index capacity.
            result = ReadBinary(stream, (int)Math.Min(declared, (long)int.MaxValue / 3), progress, cancellationToken);
        }
        else if (ascii)
        {
            stream.Position = 0;
            result = ReadAscii(stream, progress, cancellationToken);
        }
        else
        {
            // Reached for a short header, or when the file is not ASCII and the declared count is
            // zero or does not fit in the file.
            throw new InvalidDataException(read < HeaderSize
                ? "The file is too short to be an STL file."
                : $"The binary STL file is cut short: it announces {declared:N0} triangles but holds only {(length - 84) / 50:N0}.");
        }

        foreach (MeshPart part in result.Parts) part.Transform(MeshMath.ZUpToYUp);
        return result;
    }

    private static Model3D ReadBinary(Stream stream, int count, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var part = new MeshPart { Name = "STL" };
        part.Indices.Capacity = count * 3;
        // Sized for about half as many distinct positions as triangles; the merger clamps the
        // value.
        var merger = new PositionMerger(part, count / 2);
        const int slab = 4096;
        // Records are read 4096 at a time into one reused 204,800-byte buffer; ReadExactly throws
        // if the file ends before the declared count.
        byte[] data = new byte[slab * RecordSize];
        int done = 0;
        while (done < count)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int n = Math.Min(slab, count - done);
            stream.ReadExactly(data.AsSpan(0, n * RecordSize));
            for (int i = 0; i < n; i++)
            {
                Span<byte> record = data.AsSpan(i * RecordSize, RecordSize);
                // The stored normal at offset 0 is ignored; Write recomputes normals.
                Vector3 a = ReadVector3(record[12..]);
                Vector3 b = ReadVector3(record[24..]);
                Vector3 c = ReadVector3(record[36..]);
                // Triangles with non-finite coordinates (corrupt triangles) are discarded.
                if (!Finite(a) || !Finite(b) || !Finite(c)) continue;
                part.AddTriangle(merger.Add(a), merger.Add(b), merger.Add(c));
            }
            done += n;
            progress?.Report((double)done / count);
        }
        return new Model3D { Parts = { part } };
    }

    private static Model3D ReadAscii(Stream stream, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var model = new Model3D();
        MeshPart? part = null;
        PositionMerger? merger = null;
        Span<int> corners = stackalloc int[3];
        int filled = 0;
        long total = Math.Max(1, stream.Length);

        // Byte order mark detection is on, so a marked file overrides the ASCII encoding.
        using var reader = new StreamReader(stream, Encoding.ASCII, true, 1 << 16);
        int line = 0;
        string? raw;
        while ((raw = reader.ReadLine()) != null)
        {
            line++;
            ReadOnlySpan<char> text = raw.AsSpan().Trim();
            if (text.StartsWith("vertex", StringComparison.OrdinalIgnoreCase))
            {
                // Vertices that appear before any solid line go into a default part named STL.
                part ??= OpenPart(ref merger);
                var position = ParseVector(text[6..], line);
                // Corners beyond the third in a loop are still parsed, so they must be valid, but
                // they are not added.
                if (filled < 3) corners[filled++] = merger!.Add(position);
            }
            else if (text.StartsWith("endloop", StringComparison.OrdinalIgnoreCase))
            {
                // Only loops with exactly three corners become triangles; shorter loops are
                // dropped.
                if (filled == 3) part!.AddTriangle(corners[0], corners[1], corners[2]);
                filled = 0;
            }
            else if (text.StartsWith("solid", StringComparison.OrdinalIgnoreCase))
            {
                // "solid bracket" names the part bracket, and a bare solid falls back to STL. Each
                // solid gets its own merger, so vertices are never shared across parts; endsolid
                // lines match no branch.
                part = new MeshPart { Name = text[5..].Trim() is { Length: > 0 } name ? name.ToString() : "STL" };
                merger = new PositionMerger(part, 1024);
                model.Parts.Add(part);
            }

            // Runs every 65,536 lines; Position counts bytes the reader has already buffered, so
            // progress runs slightly ahead.
            if ((line & 0xFFFF) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(stream.Position / (double)total);
            }
        }
        return model;

        // Sets the caller's merger through ref so that later vertex lines weld into this part.
        MeshPart OpenPart(ref PositionMerger? positions)
        {
            var created = new MeshPart { Name = "STL" };
            positions = new PositionMerger(created, 1024);
            model.Parts.Add(created);
            return created;
        }
    }

    private static Vector3 ParseVector(ReadOnlySpan<char> text, int lineNumber)
    {
        Span<float> v = stackalloc float[3];
        int n = 0;
        // Runs of spaces or tabs produce empty pieces, which are skipped; " 1  2.5e1 -3" yields
        // (1, 25, -3).
        foreach (var range in text.SplitAny([' ', '\t']))
        {
            var piece = text[range].Trim();
            if (piece.IsEmpty) continue;
            // A fourth number or an unparsable one fails the line; the invariant culture fixes the
            // decimal point.
            if (n == 3 || !float.TryParse(piece, global::System.Globalization.NumberStyles.Float, global::System.Globalization.CultureInfo.InvariantCulture, out v[n++]))
                throw new InvalidDataException($"Line {lineNumber} of the STL file has an invalid vertex.");
        }
        if (n != 3) throw new InvalidDataException($"Line {lineNumber} of the STL file has an invalid vertex.");
        return new Vector3(v[0], v[1], v[2]);
    }

    private static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    public static void Write(Model3D model, Stream output, CancellationToken cancellationToken)
    {
        // Disposing the BufferedStream flushes it and also disposes output.
        using var buffered = new BufferedStream(output, 1 << 20);
        var header = new byte[HeaderSize];
        Encoding.ASCII.GetBytes("Binary STL written by Pelritor").CopyTo(header, 0);
        // Bytes 0 to 79 hold the zero-padded text; the count goes at offset 80.
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(80), (uint)model.TriangleCount);
        buffered.Write(header);

        Span<byte> record = stackalloc byte[RecordSize];
        foreach (var part in model.Parts)
        {
            var indices = part.IndexSpan;
            // A trailing group of fewer than three indices is skipped.
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                // Because i steps by 3, this fires at 0, 196,608, 393,216 and so on, once per
                // 65,536 triangles.
                if ((i & 0xFFFF) == 0) cancellationToken.ThrowIfCancellationRequested();
                Vector3 a = MeshMath.ToZUp(part.Position(indices[i]));
                Vector3 b = MeshMath.ToZUp(part.Position(indices[i + 1]));
                Vector3 c = MeshMath.ToZUp(part.Position(indices[i + 2]));
                // The right-hand rule on a, b, c sets the direction; a degenerate triangle gets a
                // zero normal.
                Vector3 normal = Vector3.Cross(b - a, c - a);
                normal = normal.LengthSquared() > 0 ? Vector3.Normalize(normal) : Vector3.Zero;
                // Huge coordinates can overflow the cross product to infinity, which Normalize
                // turns into NaN; such normals are written as zero.
                if (!float.IsFinite(normal.X)) normal = Vector3.Zero;

                WriteVector3(record, normal);
                WriteVector3(record[12..], a);
                WriteVector3(record[24..], b);
                WriteVector3(record[36..], c);
                record[48] = record[49] = 0;   // attribute byte count
                buffered.Write(record);
            }
        }
    }

	/// <summary>
	/// Reads three little-endian floats at offsets 0, 4 and 8, so data needs at least 12 bytes.
	/// </summary>
	internal static Vector3 ReadVector3(ReadOnlySpan<byte> data)
	{
		return new(BinaryPrimitives.ReadSingleLittleEndian(data), BinaryPrimitives.ReadSingleLittleEndian(data[4..]), BinaryPrimitives.ReadSingleLittleEndian(data[8..]));
	}
	/// <summary>
	/// Inverse of ReadVector3; data needs at least 12 bytes.
	/// </summary>
	internal static void WriteVector3(Span<byte> data, Vector3 v)
	{
		BinaryPrimitives.WriteSingleLittleEndian(data, v.X);
		BinaryPrimitives.WriteSingleLittleEndian(data[4..], v.Y);
		BinaryPrimitives.WriteSingleLittleEndian(data[8..], v.Z);
	}

}

/// <summary>
/// Merges coincident triangle corners into shared vertices: STL carries every
/// triangle on its own, and smooth shading needs the weld.
/// </summary>
internal sealed class PositionMerger(MeshPart part, int capacity)
{
	/// <summary>
	/// Returns the index of an existing vertex at exactly this position, or else adds one to the
	/// part; positions that differ by any amount stay separate.
	/// </summary>
	public int Add(Vector3 position)
	{
		// Since -0 + 0 is +0, corners at (-0, 0, 0) and (0, 0, 0) weld into one vertex.
		position += Vector3.Zero; // normalizes -0
		if (_seen.TryGetValue(position, out int vertex))
		{
			return vertex;
		}

		vertex = part.AddVertex(position);
		_seen.Add(position, vertex);
		return vertex;
	}

	/// <summary>
	/// Maps each welded position to its vertex index in part; the capacity is clamped to 16 through
	/// 16,777,216, so 10 triangles (capacity 5) start at 16.
	/// </summary>
	private readonly Dictionary<Vector3, int> _seen = new(Math.Clamp(capacity, 16, 1 << 24));
};
