/*
 * Reads and writes animated PNG by handling the chunk stream directly, with ImageMagick decoding
 * and encoding each frame's pixels as a standalone PNG. Read groups the compressed data of the
 * IDAT and fdAT chunks under the fcTL that precedes them. It rebuilds each frame as its own PNG
 * from the shared header chunks and draws it onto a running canvas, so every output image is a
 * complete picture. Write pads frames to one size, merges identical neighbours and encodes only
 * the rectangle that changed since the previous frame. It then re-wraps that encoding's data as
 * IDAT for the first frame and as numbered fdAT for the rest. ReadChunks and WriteChunk are the
 * byte-level layer both directions share.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Pelritor.Engines.Archives;
using ImageMagick;
using ImageMagick.Formats;

namespace Pelritor.Engines.Magick;

/// <summary>
/// APNG, both ways, read and written chunk by chunk; written frames hold only the area that
/// changed since the previous frame.
/// </summary>
public static class Apng
{
    /// <summary>
    /// Hundredths of a second: Read stores every frame delay in these ticks, and Write falls back
    /// to it for a source frame whose AnimationTicksPerSecond is zero or less.
    /// </summary>
    private const int TicksPerSecond = 100;
    /// <summary>
    /// Largest payload of one IDAT or fdAT chunk that Write emits, so a 2.5 MiB compressed frame
    /// becomes three chunks.
    /// </summary>
    private const int MaxChunkData = 1024 * 1024;

    /// <summary>
    /// Dispose and blend codes as stored in the last two bytes of an fcTL chunk; ParseFrameControl
    /// rejects any value above the largest of each pair.
    /// </summary>
    private const byte DisposeNone = 0;
    private const byte DisposeBackground = 1;
    private const byte DisposePrevious = 2;
    private const byte BlendSource = 0;
    private const byte BlendOver = 1;

    /// <summary>
    /// The eight bytes every PNG file starts with; checked on every read and written first in every
    /// encoding.
    /// </summary>
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>Whether a PNG file is animated: an <c>acTL</c> chunk comes before its first <c>IDAT</c>.</summary>
    public static bool IsAnimated(string path)
    {
        // Reading stops at the first IDAT or IEND, so only chunk headers before the pixel data are
        // touched. A failure reported as IOException, a missing file included, gives false.
        try
        {
            using var stream = File.OpenRead(path);
            Span<byte> head = stackalloc byte[8];
            if (stream.ReadAtLeast(head, 8, throwOnEndOfStream: false) < 8 || !head.SequenceEqual(Signature))
            {
                return false;
            }

            // Each pass reads a chunk's 4-byte big-endian length and 4-byte type into the same
            // buffer; a short read in a truncated file ends the loop with false.
            while (stream.ReadAtLeast(head, 8, throwOnEndOfStream: false) == 8)
            {
                var type = Encoding.ASCII.GetString(head[4..]);
                if (type == "acTL")
                {
                    return true;
                }

                if (type is "IDAT" or "IEND")
                {
                    return false;
                }

                // The chunk's data and its CRC are stepped over.
                stream.Seek(BinaryPrimitives.ReadUInt32BigEndian(head) + 4L, SeekOrigin.Current);
            }

            return false;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Decodes an APNG into one full-canvas image per frame, with delays in hundredths and the
    /// file's play count. A PNG without an 8-byte acTL goes to ImageMagick as a plain PNG, and a
    /// damaged structure throws InvalidDataException.
    /// </summary>
    public static MagickImageCollection Read(string path)
    {
        var chunks = ReadChunks(File.ReadAllBytes(path));
        // IHDR must come first and be exactly 13 bytes: width and height, then bit depth, colour
        // type, compression, filter and interlace, which FramePng reuses unchanged.
        if (chunks.Count == 0 || chunks[0].Type != "IHDR" || chunks[0].Data.Length != 13)
        {
            throw new InvalidDataException("The file is not a PNG image or is damaged.");
        }

        var header = chunks[0].Data;
        var width = BinaryPrimitives.ReadUInt32BigEndian(header);
        var height = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4));

        var control = chunks.FirstOrDefault(c => c.Type == "acTL");
        if (control is null || control.Data.Length != 8)
        {
            // Without animation control it is a plain PNG.
            return new MagickImageCollection(path, new MagickReadSettings { Format = MagickFormat.Png });
        }

        // acTL holds the frame count, then the play count; the frame count goes unused, since
        // frames come from the fcTL chunks actually present.
        var iterations = BinaryPrimitives.ReadUInt32BigEndian(control.Data.AsSpan(4));
        var shared = new List<Chunk>();
        var frames = new List<Frame>();
        Frame? current = null;
        var pixelsSeen = false;

        // Chunk order decides ownership: each fcTL opens a frame, and every later IDAT or fdAT
        // appends to it. IDAT data before any fcTL belongs to a default image outside the
        // animation and is dropped, because current is still null.
        foreach (var chunk in chunks.Skip(1))
        {
            switch (chunk.Type)
            {
                case "fcTL":
                    current = ParseFrameControl(chunk.Data, width, height);
                    frames.Add(current);
                    break;
                case "IDAT":
                    pixelsSeen = true;
                    current?.Data.Write(chunk.Data);
                    break;
                case "fdAT":
                    if (chunk.Data.Length < 4 || current is null)
                    {
                        throw new InvalidDataException("The APNG file is damaged (fdAT chunk).");
                    }

                    // The first four bytes are the sequence number.
                    current?.Data.Write(chunk.Data.AsSpan(4));
                    break;
                case "IEND":
                case "acTL":
                    break;
                // Other chunks ahead of the first IDAT, such as PLTE or tRNS, are copied into
                // every frame's standalone PNG; those after it are ignored.
                default:
                    if (!pixelsSeen)
                    {
                        shared.Add(chunk);
                    }

                    break;
            }
        }

        // An fcTL with no pixel data after it yields no picture and is discarded before decoding.
        frames.RemoveAll(f => f.Data.Length == 0);
        if (frames.Count == 0)
        {
            throw new InvalidDataException("The APNG file has no frames.");
        }

        var result = new MagickImageCollection();
        try
        {
            // The canvas starts fully transparent and keeps whatever earlier frames left behind;
            // each frame is drawn into it at its own offset.
            using var canvas = new MagickImage(MagickColors.Transparent, width, height)
            {
                ColorSpace = ColorSpace.sRGB,
            };

            for (var index = 0; index < frames.Count; index++)
            {
                var frame = frames[index];
                var bytes = FramePng(header, shared, frame);

                using var fragment = new MagickImage(bytes, new MagickReadSettings { Format = MagickFormat.Png });

                fragment.Alpha(AlphaAction.Set);

                // As in APNG, Previous on the first frame counts as Background, since there is
                // nothing earlier to go back to. For Previous, the canvas is copied before drawing
                // so it can be restored afterwards.
                var after = index == 0 && frame.Dispose == DisposePrevious ? DisposeBackground : frame.Dispose;
                using var previous = after == DisposePrevious ? canvas.Clone() : null;

                // Over mixes the fragment with what is already there; Copy replaces the whole
                // rectangle, transparent pixels included.
                canvas.Composite(
                    fragment,
                    (int)frame.X,
                    (int)frame.Y,
                    frame.Blend == BlendOver ? CompositeOperator.Over : CompositeOperator.Copy);

                // The output is a snapshot taken after drawing and before disposal, so it shows
                // the complete picture with its page at the origin.
                var image = canvas.Clone();
                image.Page = new MagickGeometry(0, 0, width, height);
                image.AnimationTicksPerSecond = TicksPerSecond;
                image.AnimationDelay = DelayTicks(frame.DelayNumerator, frame.DelayDenominator);
                image.AnimationIterations = iterations;
                image.GifDisposeMethod = GifDisposeMethod.Background;
                result.Add(image);

                // Disposal prepares the canvas for the next frame: Background clears only this
                // frame's rectangle, Previous restores the saved copy, and None leaves the canvas
                // as drawn.
                if (after == DisposeBackground)
                {
                    using var cleared = new MagickImage(MagickColors.Transparent, frame.Width, frame.Height);
                    canvas.Composite(cleared, (int)frame.X, (int)frame.Y, CompositeOperator.Copy);
                }
                else if (previous != null)
                {
                    canvas.Composite(previous, 0, 0, CompositeOperator.Copy);
                }
            }

            return result;
        }
        catch
        {
            // Images already added are disposed, so a damaged later frame does not leak the
            // earlier ones.
            result.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Turns the fcTL fraction of a second into hundredths, with a zero denominator read as 100, as
    /// in APNG. For example, 1/30 s gives 100/30 = 3.33, which rounds to 3.
    /// </summary>
    private static uint DelayTicks(ushort numerator, ushort denominator) =>
        (uint)Math.Round(numerator * 100.0 / (denominator == 0 ? TicksPerSecond : denominator));

    /// <summary>
    /// Reads the 26-byte fcTL body after its 4-byte sequence number. The bounds sums are done in
    /// ulong, so a large offset plus a large width cannot wrap around and pass the check.
    /// </summary>
    private static Frame ParseFrameControl(byte[] data, uint canvasWidth, uint canvasHeight)
    {
        if (data.Length != 26)
        {
            throw new InvalidDataException("The APNG file is damaged (fcTL chunk).");
        }

        var span = data.AsSpan();
        var frame = new Frame(
            BinaryPrimitives.ReadUInt32BigEndian(span[4..]),
            BinaryPrimitives.ReadUInt32BigEndian(span[8..]),
            BinaryPrimitives.ReadUInt32BigEndian(span[12..]),
            BinaryPrimitives.ReadUInt32BigEndian(span[16..]),
            BinaryPrimitives.ReadUInt16BigEndian(span[20..]),
            BinaryPrimitives.ReadUInt16BigEndian(span[22..]),
            span[24],
            span[25]);

        if (frame.Width == 0 || frame.Height == 0 ||
            frame.X + (ulong)frame.Width > canvasWidth || frame.Y + (ulong)frame.Height > canvasHeight ||
            frame.Dispose > DisposePrevious || frame.Blend > BlendOver)
        {
            throw new InvalidDataException("The APNG file is damaged (a frame lies outside the picture).");
        }

        return frame;
    }

    /// <summary>A standalone PNG for one frame: stream information unchanged, pixels of its own.</summary>
    private static byte[] FramePng(byte[] header, List<Chunk> shared, Frame frame)
    {
        using var stream = new MemoryStream();
        stream.Write(Signature);

        // The copy keeps bit depth, colour type and the other IHDR fields, so the frame's data
        // decodes as the stream declared; only width and height become the frame's own.
        var own = (byte[])header.Clone();
        BinaryPrimitives.WriteUInt32BigEndian(own, frame.Width);
        BinaryPrimitives.WriteUInt32BigEndian(own.AsSpan(4), frame.Height);
        WriteChunk(stream, "IHDR", own);

        foreach (var chunk in shared)
        {
            WriteChunk(stream, chunk.Type, chunk.Data);
        }

        // All IDAT and fdAT pieces gathered for the frame form one continuous compressed stream,
        // written here as a single IDAT.
        WriteChunk(stream, "IDAT", frame.Data.ToArray());
        WriteChunk(stream, "IEND", []);
        return stream.ToArray();
    }

    /// <summary>
    /// Encodes frames as an APNG at path. The file is built in memory and written only once every
    /// frame is encoded. Sources are cloned rather than changed, and the clones are disposed on
    /// exit.
    /// </summary>
    public static void Write(
        IReadOnlyList<IMagickImage<byte>> frames,
        string path,
        CancellationToken cancellationToken = default)
    {
        if (frames.Count == 0)
        {
            throw new ArgumentException("No frames to write.", nameof(frames));
        }

        var width = frames.Max(f => f.Width);
        var height = frames.Max(f => f.Height);
        // Png24 has no alpha channel, so it is chosen only when no frame has alpha and none needs
        // transparent padding; otherwise every frame is Png32, so all frames share one pixel
        // format.
        var exact = frames.All(f => !f.HasAlpha && f.Width == width && f.Height == height);
        var writeFormat = exact ? MagickFormat.Png24 : MagickFormat.Png32;

        // Consecutive frames that differ in nothing are one frame with a longer delay.
        var canvas = new List<(MagickImage Image, byte[] Pixels, uint Delay, uint TicksPerSecond)>();
        try
        {
            foreach (var source in frames)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var filled = (MagickImage)source.Clone();
                // Resetting the page drops any offset the source carried, placing each frame at
                // the top-left corner. A smaller frame is padded on the right and bottom with
                // transparency.
                filled.Page = new MagickGeometry(0, 0, (uint)filled.Width, (uint)filled.Height);
                if (filled.Width != width || filled.Height != height)
                {
                    filled.Alpha(AlphaAction.Set);
                    filled.BackgroundColor = MagickColors.Transparent;
                    filled.Extent(width, height, Gravity.Northwest);
                }

                byte[] pixels;
                using (var pixelCollection = filled.GetPixels())
                {
                    // RGBA bytes, four per pixel in rows, serve both the equality test below and
                    // ChangedRegion.
                    pixels = pixelCollection.ToByteArray(PixelMapping.RGBA)!;
                }

                var ticksPerSecond = (uint)(source.AnimationTicksPerSecond > 0
                    ? source.AnimationTicksPerSecond
                    : TicksPerSecond);
                // A repeat is merged only when ticks per second also match, since delays in
                // different ticks cannot be added. For example, frames of 5 and 7 hundredths with
                // the same pixels become one frame of 12.
                if (canvas.Count > 0 && pixels.AsSpan().SequenceEqual(canvas[^1].Pixels) && canvas[^1].TicksPerSecond == ticksPerSecond)
                {
                    var last = canvas[^1];
                    canvas[^1] = last with { Delay = last.Delay + source.AnimationDelay };
                    filled.Dispose();
                    continue;
                }

                canvas.Add((filled, pixels, source.AnimationDelay, ticksPerSecond));
            }

            using var outFile = new MemoryStream();
            outFile.Write(Signature);

            byte[]? header = null;
            uint sequence = 0;

            for (var i = 0; i < canvas.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var (image, pixels, frameDelay, frameTicks) = canvas[i];

                // What the previous frame left on screen stays, so only the changed area is written.
                var region = i == 0 ? (0u, 0u, width, height) : ChangedRegion(canvas[i - 1].Pixels, pixels, width, height);
                // The rectangle's top-left becomes the fcTL offset and its size becomes the frame
                // size written below.
                using var fragment =
                    region.Item3 == width && region.Item4 == height
                        ? (MagickImage)image.Clone()
                        : (MagickImage)image.CloneArea(new MagickGeometry(
                            (int)region.Item1, (int)region.Item2, region.Item3, region.Item4));
                fragment.Page = new MagickGeometry(0, 0, (uint)fragment.Width, (uint)fragment.Height);
                fragment.Settings.SetDefines(new PngWriteDefines
                {
                    ExcludeChunks = PngChunkFlags.date,
                });
                // Each fragment is encoded on its own by ImageMagick, then split back into chunks
                // so its compressed data can be re-wrapped.
                var encoded = fragment.ToByteArray(writeFormat);
                var chunks = ReadChunks(encoded);

                // APNG stores a delay as a fraction of a second, so ticks become the numerator and
                // ticks per second the denominator. For example, 150000 ticks at 1000 per second
                // is halved down to 37500/250, still 150 s.
                var delay = FitDelay(frameDelay, frameTicks);
                var frameWidth = fragment.Width;
                var frameHeight = fragment.Height;
                var x = region.Item1;
                var y = region.Item2;

                if (i == 0)
                {
                    // The first frame always covers the full canvas, so its IHDR becomes the file
                    // header, and later frames must match it from byte 8 on. Its chunks between
                    // IHDR and IDAT are copied once for all frames. acTL precedes the first IDAT,
                    // with the frame count after merging and the play count of the first source
                    // frame.
                    header = chunks[0].Data;
                    WriteChunk(outFile, "IHDR", header);
                    foreach (var chunk in chunks.Skip(1).TakeWhile(c => c.Type != "IDAT"))
                    {
                        WriteChunk(outFile, chunk.Type, chunk.Data);
                    }

                    var control = new byte[8];
                    BinaryPrimitives.WriteUInt32BigEndian(control, (uint)canvas.Count);
                    BinaryPrimitives.WriteUInt32BigEndian(control.AsSpan(4), frames[0].AnimationIterations);
                    WriteChunk(outFile, "acTL", control);
                }
                else if (!chunks[0].Data.AsSpan(8).SequenceEqual(header.AsSpan(8)))
                {
                    // The delta only works when every frame means the same thing by its pixels.
                    throw new InvalidOperationException("APNG frames were encoded with different pixel formats.");
                }

                // fcTL and fdAT share one sequence counter that starts at zero and rises by one
                // per chunk; the first frame's IDAT chunks take no number.
                var frameControl = new byte[26];
                var span = frameControl.AsSpan();
                BinaryPrimitives.WriteUInt32BigEndian(span, sequence++);
                BinaryPrimitives.WriteUInt32BigEndian(span[4..], frameWidth);
                BinaryPrimitives.WriteUInt32BigEndian(span[8..], frameHeight);
                BinaryPrimitives.WriteUInt32BigEndian(span[12..], x);
                BinaryPrimitives.WriteUInt32BigEndian(span[16..], y);
                BinaryPrimitives.WriteUInt16BigEndian(span[20..], delay.Numerator);
                BinaryPrimitives.WriteUInt16BigEndian(span[22..], delay.Denominator);
                // Dispose None with blend Source is what lets a frame hold only its changed
                // rectangle: that rectangle overwrites exactly its pixels, including ones turning
                // transparent, and the rest of the screen stays.
                span[24] = DisposeNone;
                span[25] = BlendSource;
                WriteChunk(outFile, "fcTL", frameControl);

                // The encoder may emit several IDAT chunks whose data is one zlib stream; it is
                // joined here, then re-split into pieces of at most MaxChunkData.
                var idat = chunks.Where(c => c.Type == "IDAT").SelectMany(c => c.Data).ToArray();
                var offset = 0;
                // The do-while writes one chunk even for empty data. The first frame's pieces stay
                // IDAT, so it is also the default image for readers that ignore animation; later
                // frames use fdAT, whose first four bytes are the sequence number.
                do
                {
                    var size = Math.Min(MaxChunkData, idat.Length - offset);
                    var slice = idat.AsSpan(offset, size);
                    offset += size;

                    if (i == 0)
                    {
                        WriteChunk(outFile, "IDAT", slice);
                    }
                    else
                    {
                        var data = new byte[size + 4];
                        BinaryPrimitives.WriteUInt32BigEndian(data, sequence++);
                        slice.CopyTo(data.AsSpan(4));
                        WriteChunk(outFile, "fdAT", data);
                    }
                }
                while (offset < idat.Length);
            }

            WriteChunk(outFile, "IEND", []);
            File.WriteAllBytes(path, outFile.ToArray());
        }
        finally
        {
            // Clones merged away as duplicates were disposed already; the kept ones are disposed
            // here whether or not writing succeeded.
            foreach (var frame in canvas)
            {
                frame.Image.Dispose();
            }
        }
    }

    /// <summary>The rectangle holding every difference between two same-size canvases.</summary>
    private static (uint Left, uint Top, uint Width, uint Height) ChangedRegion(
        byte[] before, byte[] after, uint width, uint height)
    {
        // Equal rows are skipped; top and bottom track the first and last differing rows. In each
        // differing row, the common prefix gives the first changed pixel and a scan back from the
        // right gives the last. Example: width 10 with pixels 3 and 7 changed gives left 3, right
        // 7, width 5.
        var stride = (int)width * 4;
        int top = -1, bottom = -1;
        var left = (int)width;
        var right = -1;

        for (var y = 0; y < height; y++)
        {
            var old = before.AsSpan(y * stride, stride);
            var now = after.AsSpan(y * stride, stride);
            if (old.SequenceEqual(now))
            {
                continue;
            }

            if (top < 0)
            {
                top = y;
            }

            bottom = y;
            var prefix = old.CommonPrefixLength(now) / 4;
            var suffix = (int)width - 1;
            while (suffix > prefix && old.Slice(suffix * 4, 4).SequenceEqual(now.Slice(suffix * 4, 4)))
            {
                suffix--;
            }

            left = Math.Min(left, prefix);
            right = Math.Max(right, suffix);
        }

        // With no difference at all, for instance equal frames kept apart by different ticks per
        // second, a 1 by 1 region is returned, because a frame cannot be empty.
        if (top < 0)
        {
            return (0, 0, 1, 1);
        }

        return ((uint)left, (uint)top, (uint)(right - left + 1), (uint)(bottom - top + 1));
    }

    /// <summary>
    /// The delay fields are 16 bits wide; while either side does not fit, halve both.
    /// </summary>
    private static (ushort Numerator, ushort Denominator) FitDelay(uint numerator, uint denominator)
    {
        // Both sides are halved, rounding up, so the ratio stays about the same. The denominator
        // stays at least 1 because zero would mean 100. Example: 70000/100 becomes 35000/50.
        while (numerator > ushort.MaxValue || denominator > ushort.MaxValue)
        {
            numerator = (numerator + 1) / 2;
            denominator = Math.Max(1, (denominator + 1) / 2);
        }

        return ((ushort)numerator, (ushort)denominator);
    }

    /// <summary>
    /// Splits a PNG byte array into chunks after checking the signature; each chunk needs 12 bytes
    /// of length, type and CRC around its data. Parsing stops after IEND, and a trailing remnant
    /// under 12 bytes is ignored.
    /// </summary>
    private static List<Chunk> ReadChunks(byte[] file)
    {
        if (file.Length < Signature.Length || !file.AsSpan(0, Signature.Length).SequenceEqual(Signature))
        {
            throw new InvalidDataException("The file is not a PNG image.");
        }

        var chunks = new List<Chunk>();
        var offset = 8;

        while (offset + 12 <= file.Length)
        {
            var size = BinaryPrimitives.ReadUInt32BigEndian(file.AsSpan(offset));
            // The bound is checked before slicing, so a declared length past the end throws
            // InvalidDataException instead of reading outside the array.
            if (size > file.Length - offset - 12)
            {
                throw new InvalidDataException("The PNG file is damaged (a chunk runs past the end).");
            }

            var type = Encoding.ASCII.GetString(file, offset + 4, 4);
            chunks.Add(new Chunk(type, file.AsSpan(offset + 8, (int)size).ToArray()));
            offset += 12 + (int)size;

            if (type == "IEND")
            {
                break;
            }
        }

        return chunks;
    }

    /// <summary>
    /// Writes length, type, data and a CRC computed over type and data only, as PNG defines; the
    /// length buffer is reused for the CRC.
    /// </summary>
    private static void WriteChunk(Stream stream, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> size = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(size, (uint)data.Length);
        stream.Write(size);

        var name = Encoding.ASCII.GetBytes(type);
        stream.Write(name);
        stream.Write(data);

        var crc = new Crc32();
        crc.Append(name);
        crc.Append(data);
        BinaryPrimitives.WriteUInt32BigEndian(size, crc.Value);
        stream.Write(size);
    }

    /// <summary>
    /// One raw chunk: its four-letter type and its data, without length or CRC.
    /// </summary>
    private sealed record Chunk(string Type, byte[] Data);

    /// <summary>
    /// One animation frame parsed from fcTL; Data collects the compressed bytes of the IDAT or fdAT
    /// chunks that follow it.
    /// </summary>
    private sealed class Frame(
        uint width,
        uint height,
        uint x,
        uint y,
        ushort delayNumerator,
        ushort delayDenominator,
        byte dispose,
        byte blend)
    {
        public uint Width => width;

        public uint Height => height;

        public uint X => x;

        public uint Y => y;

        public ushort DelayNumerator => delayNumerator;

        public ushort DelayDenominator => delayDenominator;

        public byte Dispose => dispose;

        public byte Blend => blend;

        public MemoryStream Data { get; } = new();
    }
}
