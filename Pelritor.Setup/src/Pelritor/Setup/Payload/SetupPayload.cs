using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using SharpCompress.Compressors.LZMA;

namespace Pelritor.Setup.Payload;

/// The overlay of the Setup program: the payload that was appended to it.
///
/// ```
///     <program> <payload> <manifest JSON> <marker 16 B> <payload offset 8 B LE> <payload length 8 B LE> <manifest length 8 B LE> <SHA-256 of the manifest 32 B> [<signature>]
/// ```
///
/// The trailer is the last 72 bytes before the end of the overlay — the end of the file, or
/// the start of an Authenticode signature at its end.
public sealed class SetupPayload : IDisposable
{
    public PayloadManifest Manifest { get; }

    /// Where the embedded archive starts, and how long it is on disk.
    public long Offset { get; }
    public long CompressedLength { get; }

    /// Opens the overlay of a program file. `null` when the file carries no payload.
    public static SetupPayload Open(string exe)
    {
        // FileShare.Delete lets the program file be deleted or replaced while this stream is still
        // open.
        FileStream file = new(exe, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
                              bufferSize: 1 << 20, FileOptions.SequentialScan);
        try
        {
            long end = OverlayEnd(file);
            // A file shorter than the trailer cannot carry a payload.
            if (end < TrailerLength) { file.Dispose(); return null; }

            Span<byte> trailer = new byte[TrailerLength];
            file.Position = end - TrailerLength;
            file.ReadExactly(trailer);
            if (Encoding.ASCII.GetString(trailer[..16]) != Marker)
            {
                file.Dispose();    // a plain program
                return null;
            }

            long payloadOffset = BinaryPrimitives.ReadInt64LittleEndian(trailer[16..]);
            long length = BinaryPrimitives.ReadInt64LittleEndian(trailer[24..]);
            long manifestLength = BinaryPrimitives.ReadInt64LittleEndian(trailer[32..]);
            byte[] manifestHash = trailer[40..].ToArray();
            // The four parts must fill the overlay exactly: with the payload at 1000, 5000 bytes
            // of archive and a 400-byte manifest, the overlay must end at 1000 + 5000 + 400 + 72 =
            // 6472. The manifest is also capped at 64 MiB before it is allocated.
            if (payloadOffset <= 0 || length < 0 || manifestLength <= 0 || manifestLength > 64 << 20
                || payloadOffset + length + manifestLength + TrailerLength != end)
                throw new InvalidDataException("The payload trailer is damaged.");

            byte[] json = new byte[manifestLength];
            file.Position = payloadOffset + length;
            file.ReadExactly(json);
            // The manifest is checked against its hash before it is parsed, so damaged JSON is
            // reported as damage.
            if (!SHA256.HashData(json).AsSpan().SequenceEqual(manifestHash))
                throw new InvalidDataException("The payload manifest is damaged.");

            return new SetupPayload(exe, file, payloadOffset, length, PayloadManifest.FromJson(json));
        }
        catch { file.Dispose(); throw; }
    }

    SetupPayload(string path, FileStream file, long offset, long length, PayloadManifest manifest)
    {
        _path = path;
        _file = file;
        Offset = offset;
        CompressedLength = length;
        Manifest = manifest;
    }

    /// The end of the overlay. An Authenticode signature of the program is a `WIN_CERTIFICATE`
    /// at the end of the file; when there is one, the overlay ends where it starts.
    internal static long OverlayEnd(Stream file)
    {
        long length = file.Length;
        ProgramSignature signature = Signature(file);
        return signature?.Offset ?? length;
    }

    /// The signature named by the security directory of a Windows PE program, when it reaches
    /// exactly to the end of the file.
    internal static ProgramSignature Signature(Stream file)
    {
        long security = SecurityDirectory(file);
        if (security < 0) return null;
        Span<byte> entry = stackalloc byte[8];
        file.Position = security;
        file.ReadExactly(entry);
        uint address = BinaryPrimitives.ReadUInt32LittleEndian(entry);
        uint size = BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);
        // The sum is taken in ulong so that two large uint values cannot wrap around. Only a
        // certificate that ends exactly at the end of the file counts.
        return address > 0 && size > 0 && (ulong)address + size == (ulong)file.Length
            ? new ProgramSignature(address, (int)size)
            : null;
    }

    /// A signature that is cut off — the directory says the certificate goes past the end of the
    /// program.
    internal static bool SignatureCutOff(Stream file)
    {
        long security = SecurityDirectory(file);
        if (security < 0) return false;
        Span<byte> entry = stackalloc byte[8];
        file.Position = security;
        file.ReadExactly(entry);
        uint address = BinaryPrimitives.ReadUInt32LittleEndian(entry);
        uint size = BinaryPrimitives.ReadUInt32LittleEndian(entry[4..]);
        // Same reading as Signature, but true only when the certificate claims bytes past the end
        // of the file.
        return address > 0 && size > 0 && (ulong)address + size > (ulong)file.Length;
    }

    static long SecurityDirectory(Stream file)
    {
        long length = file.Length;
        try
        {
            Span<byte> dword = stackalloc byte[4];
            // The DOS header keeps the offset of the PE header at 0x3C.
            file.Position = 0x3C;                                  // the e_lfanew of the DOS header
            file.ReadExactly(dword);
            int lfanew = BinaryPrimitives.ReadInt32LittleEndian(dword);
            // The PE header must lie inside the file with room for the signature and the COFF
            // header after it.
            if (lfanew <= 0 || lfanew > length - 24) return -1;
            file.Position = lfanew;
            file.ReadExactly(dword);
            // "PE\0\0" read as a little-endian 32-bit number.
            if (BinaryPrimitives.ReadUInt32LittleEndian(dword) != 0x00004550) return -1;

            int optional = lfanew + 4 + 20;                        // the signature, the COFF header
            file.Position = optional;
            file.ReadExactly(dword[..2]);
            ushort magic = BinaryPrimitives.ReadUInt16LittleEndian(dword);
            // 0x20B marks a PE32+ optional header, whose data directories start at 112 instead of
            // 96.
            int directories = optional + (magic == 0x020B ? 112 : 96);   // the data directories
            // Each directory entry is 8 bytes, so entry 4 starts 4 × 8 = 32 bytes in.
            long security = directories + 32;                            // entry 4, the Security directory
            return security + 8 <= length ? security : -1;
        }
        catch (EndOfStreamException) { return -1; }
    }

    static void SetSecurityDirectory(Stream file, ProgramSignature signature)
    {
        long security = SecurityDirectory(file);
        if (security < 0) throw new InvalidDataException("The Setup program is not a PE file.");
        Span<byte> entry = stackalloc byte[8];
        // A null signature writes zeros, which marks the program as unsigned.
        BinaryPrimitives.WriteUInt32LittleEndian(entry, (uint)(signature?.Offset ?? 0));
        BinaryPrimitives.WriteUInt32LittleEndian(entry[4..], (uint)(signature?.Size ?? 0));
        file.Position = security;
        file.Write(entry);
    }

    /// Reads the whole archive once and compares it with the checksum the manifest gives, so
    /// that a badly delivered file is reported before anything is written.
    public void Verify(IProgress<double> progress = null, CancellationToken cancellation = default)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(1 << 20);
        try
        {
            // Verify and CopyProgramTo move the position of the shared stream, so they must not
            // run at the same time as each other.
            _file.Position = Offset;
            long left = CompressedLength;
            while (left > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                int read = _file.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (read == 0) throw new InvalidDataException("The payload is shorter than its manifest says.");
                hash.AppendData(buffer, 0, read);
                left -= read;
                // Math.Max keeps an empty archive from dividing by zero.
                progress?.Report(1 - left / (double)Math.Max(1L, CompressedLength));
            }
        }
        finally { System.Buffers.ArrayPool<byte>.Shared.Return(buffer); }
        if (PayloadManifest.Hex(hash.GetHashAndReset()) != Manifest.CompressedSha256)
            throw new InvalidDataException("The payload doesn't match its checksum.");
    }

    /// Unpacks the folder tree into `folder`. Every segment is its own raw LZMA stream, so the
    /// segments are unpacked in parallel, at most four at a time. `progress` gets the bytes
    /// written so far.
    public void ExtractTo(string folder, IProgress<long> progress = null, CancellationToken cancellation = default)
    {
        byte[] properties = Convert.FromBase64String(Manifest.LzmaProperties);
        long[] starts = new long[Manifest.Segments.Count];
        // Segment starts are running sums: with Offset 1000 and segments of 300 and 500 bytes,
        // they start at 1000 and 1300.
        for (long i = 0, at = Offset; i < starts.Length; i++)
        {
            starts[i] = at;
            at += Manifest.Segments[(int)i];
        }
        long written = 0;
        try
        {
            System.Threading.Tasks.Parallel.For(0, Manifest.Segments.Count,
                new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = Math.Min(4, Environment.ProcessorCount), CancellationToken = cancellation },
                segment => ExtractSegment(segment, starts[segment], properties, folder,
                    bytes => progress?.Report(Interlocked.Add(ref written, bytes)), cancellation));
        }
        catch (AggregateException ex) when (ex.InnerExceptions.Count > 0)
        {
            // The first of the exceptions is passed on as it is when it is one the caller
            // handles; anything else means the archive can't be unpacked.
            Exception cause = ex.InnerExceptions[0];
            // ExceptionDispatchInfo keeps the original stack trace of the exception that is passed
            // on.
            if (cause is InvalidDataException or OperationCanceledException or IOException
                or UnauthorizedAccessException or OutOfMemoryException)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(cause);
            throw new InvalidDataException("The payload can't be unpacked: " + cause.Message, cause);
        }
    }

    void ExtractSegment(int segment, long start, byte[] properties, string folder, Action<long> written, CancellationToken cancellation)
    {
        // The files of a segment are taken in manifest order, the order in which they come out of
        // its LZMA stream.
        List<PayloadFile> files = [.. Manifest.Files.Where(f => f.Segment == segment)];
        // One private stream per pass: seeking the shared handle under the reads of the
        // other segments would be a race.
        using FileStream part = new(_path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
                                    bufferSize: 1 << 20, FileOptions.SequentialScan);
        part.Position = start;
        using BoundedReadStream region = new(part, Manifest.Segments[segment]);
        // The LZMA properties come from the manifest, not from the segment's bytes.
        using LzmaStream raw = new(properties, region, Manifest.Segments[segment],
                                   Manifest.Files.Where(f => f.Segment == segment).Sum(f => f.Size));

        byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(1 << 20);
        try
        {
            foreach (PayloadFile file in files)
            {
                cancellation.ThrowIfCancellationRequested();
                string target = System.IO.Path.Combine(folder, file.Path);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);

                using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // CreateNew refuses a file that already exists, so nothing already in the folder
                // is overwritten; the IOException passes through unchanged.
                using (FileStream output = new(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20))
                {
                    if (file.Filter == "x86")
                    {
                        // Executables went through the x86 filter: the whole file is read into
                        // memory, decoded, hashed and written.
                        byte[] whole = new byte[file.Size];
                        ReadExactly(raw, whole, file.Path);
                        X86Filter.Decode(whole);
                        hash.AppendData(whole);
                        output.Write(whole);
                        written(whole.Length);
                    }
                    else
                    {
                        for (long left = file.Size; left > 0; )
                        {
                            int read = raw.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                            if (read == 0) throw new InvalidDataException("The payload ends inside " + file.Path + ".");
                            hash.AppendData(buffer, 0, read);
                            output.Write(buffer, 0, read);
                            left -= read;
                            written(read);
                        }
                    }
                }
                // The hash is compared only after the output is closed, covering the bytes exactly
                // as they were written.
                if (PayloadManifest.Hex(hash.GetHashAndReset()) != file.Sha256)
                    throw new InvalidDataException(file.Path + " doesn't match its checksum.");
            }
        }
        catch (Exception ex) when (ex is not InvalidDataException and not OperationCanceledException
                                     and not IOException and not UnauthorizedAccessException and not OutOfMemoryException)
        {
            // Anything else the decompressor throws means a broken archive.
            throw new InvalidDataException("The payload can't be unpacked: " + ex.Message, ex);
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so it is called until the span is full; 0
    /// means the stream ended early.
    /// </summary>
    static void ReadExactly(Stream stream, Span<byte> target, string path)
    {
        while (!target.IsEmpty)
        {
            int read = stream.Read(target);
            if (read == 0) throw new InvalidDataException("The payload ends inside " + path + ".");
            target = target[read..];
        }
    }

    /// Copies the program without its payload. When the manifest names the signature the
    /// program was built with, it must end where the payload starts, and the security
    /// directory of the copy is pointed at it again.
    public void CopyProgramTo(string path)
    {
        _file.Position = 0;
        using FileStream copy = new(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20);
        // Only the bytes before the payload are copied, which drops the payload, the manifest and
        // the trailer.
        using (BoundedReadStream program = new(_file, Offset))
            program.CopyTo(copy, 1 << 20);
        ProgramSignature signature = Manifest.Signature;
        if (signature != null)
        {
            // The signature is valid for the copy only when it ends exactly where the payload
            // started.
            if (signature.Offset + signature.Size != Offset)
                throw new InvalidDataException("The program signature in the payload doesn't fit the program.");
            // The copy's security directory is pointed back at the signature it was built with.
            SetSecurityDirectory(copy, signature);
        }
    }

    public void Dispose() => _file.Dispose();

    const int TrailerLength = 72;
    const string Marker = "PELRITOR-PAYLOAD";

    readonly FileStream _file;
    readonly string _path;

    /// A read-only window onto part of the shared file, so that the LZMA decompressor sees
    /// 'its' bytes and ends where they do.
    sealed class BoundedReadStream : Stream
    {
        public BoundedReadStream(Stream inner, long length) { _inner = inner; _left = length; }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Once the window is used up the stream reports its end, even if the file goes on.
            if (_left <= 0) return 0;
            // No read goes past the window, so the decoder never consumes the next segment's
            // bytes.
            int read = _inner.Read(buffer, offset, (int)Math.Min(count, _left));
            _left -= read;
            return read;
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        readonly Stream _inner;
        long _left;
    }
}
