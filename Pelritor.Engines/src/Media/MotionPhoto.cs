/*
 * Builds and parses Motion Photos: a JPEG whose XMP declares the length of an MP4 appended after
 * the image, or an ISO media file carrying the video in an "mpvd" box. WriteAsync inserts a newly
 * built XMP APP1 segment after the leading APP0 and Exif segments, then appends the whole video
 * file. FindVideo goes the other way. For a JPEG it scans the metadata segments for that XMP and
 * measures the declared length back from the end of the file. Otherwise it walks top-level boxes
 * looking for mpvd. Both paths pass the candidate range to Checked, which needs an ftyp box first
 * and a moov box somewhere. MovieBoxes supplies the box header reader and the tree and byte
 * builders used here.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Pelritor.Engines.Media;

/// <summary>
/// Google's Motion Photo: a JPEG with its MP4 appended after the image. The XMP with
/// GCamera:MotionPhoto/MicroVideo and the container directory declares the video.
/// </summary>
internal static class MotionPhoto
{
    /// <summary>
    /// Camera holds the GCamera attributes, Container holds the Directory and Item elements, and
    /// Item holds the item attributes; the reader matches names in these same namespaces.
    /// </summary>
    private const string Camera = "http://ns.google.com/photos/1.0/camera/";
    private const string Container = "http://ns.google.com/photos/1.0/container/";
    private const string Item = "http://ns.google.com/photos/1.0/container/item/";
    /// <summary>
    /// Caps how far FindJpegVideo scans for metadata segments (8 MiB), whatever the file size.
    /// </summary>
    private const int MaxMetadataBytes = 8 * 1024 * 1024;

    /// <summary>
    /// The video's length is written both as MicroVideoOffset and as the directory's Item:Length.
    /// Both count back from the end of the file, so the video has to be the last thing written. The
    /// jpeg must start with SOI or XmpPosition throws.
    /// </summary>
    public static async Task WriteAsync(byte[] jpeg, string video, string output,
        long presentationMicroseconds, CancellationToken ct)
    {
        long videoLength = new FileInfo(video).Length;
        byte[] xmp = Xmp(videoLength, presentationMicroseconds);
        // The XMP segment goes after the leading JFIF and Exif segments.
        int jpegEnd = XmpPosition(jpeg);
        await using FileStream fileOutput = File.Create(output);
        await fileOutput.WriteAsync(jpeg.AsMemory(0, jpegEnd), ct);
        byte[] header = new byte[4];
        header[0] = 0xFF; header[1] = 0xE1;
        // The JPEG length field counts its own two bytes plus the payload, but not the marker. The
        // checked cast throws OverflowException once the XMP exceeds 65533 bytes.
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), checked((ushort)(xmp.Length + 2)));
        await fileOutput.WriteAsync(header, ct);
        await fileOutput.WriteAsync(xmp, ct);
        await fileOutput.WriteAsync(jpeg.AsMemory(jpegEnd), ct);
        await using FileStream fileInput = File.OpenRead(video);
        // Copies exactly the length recorded in the XMP; if the file has shrunk since, the copy
        // ends in EndOfStreamException.
        await MovieBoxes.CopyRangeAsync(fileInput, fileOutput, videoLength, ct);
    }

    /// <summary>
    /// Returns the APP1 payload only, meaning the XmpHeader identifier followed by the UTF-8 XML;
    /// WriteAsync adds the marker and length. Both the MotionPhoto and the MicroVideo forms are
    /// declared, and VideoLength accepts either.
    /// </summary>
    internal static byte[] Xmp(long videoLength, long presentationMicroseconds)
    {
        string video = videoLength.ToString(CultureInfo.InvariantCulture);
        string presentation = presentationMicroseconds.ToString(CultureInfo.InvariantCulture);
        // The $$ raw string keeps single braces literal and interpolates only {{...}}. The video
        // item must stay after the primary item, because VideoLength takes the last Container:Item
        // as the video.
        string metadata = $$"""
            <x:xmpmeta xmlns:x="adobe:ns:meta/">
              <rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#">
                <rdf:Description rdf:about=""
                    xmlns:GCamera="{{Camera}}"
                    xmlns:Container="{{Container}}"
                    xmlns:Item="{{Item}}"
                  GCamera:MotionPhoto="1"
                  GCamera:MotionPhotoVersion="1"
                  GCamera:MotionPhotoPresentationTimestampUs="{{presentation}}"
                  GCamera:MicroVideo="1"
                  GCamera:MicroVideoVersion="1"
                  GCamera:MicroVideoOffset="{{video}}"
                  GCamera:MicroVideoPresentationTimestampUs="{{presentation}}">
                  <Container:Directory>
                    <rdf:Seq>
                      <rdf:li rdf:parseType="Resource">
                        <Container:Item
                          Item:Semantic="Primary"
                          Item:Mime="image/jpeg"/>
                      </rdf:li>
                      <rdf:li rdf:parseType="Resource">
                        <Container:Item
                          Item:Mime="video/mp4"
                          Item:Semantic="MotionPhoto"
                          Item:Length="{{video}}"
                          Item:Padding="0"/>
                      </rdf:li>
                    </rdf:Seq>
                  </Container:Directory>
                </rdf:Description>
              </rdf:RDF>
            </x:xmpmeta>
            """;
        byte[] xmpHeader = XmpHeader;
        byte[] packet = Encoding.UTF8.GetBytes(metadata);
        byte[] payload = new byte[xmpHeader.Length + packet.Length];
        int offset = 0;
        ReadOnlySpan<byte> header = xmpHeader;
        header.CopyTo(payload.AsSpan(offset, header.Length)); offset += header.Length;
        ReadOnlySpan<byte> body = packet;
        body.CopyTo(payload.AsSpan(offset, body.Length)); offset += body.Length;
        return payload;
    }

    /// <summary>
    /// Returns the offset just past SOI and any run of APP0 segments and APP1 segments that begin
    /// with "Exif\0". Example: SOI, then APP0 with length 16, then DQT; position goes 2 → 2+2+16 =
    /// 20, the DB marker stops the loop, and 20 is returned.
    /// </summary>
    internal static int XmpPosition(byte[] jpeg)
    {
        if (jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
        {
            throw new InvalidDataException("The Motion Photo's picture is not a JPEG.");
        }
        int position = 2;
        // The scan also stops at the first byte that is not 0xFF, or when fewer than four bytes
        // remain.
        while (position + 4 <= jpeg.Length && jpeg[position] == 0xFF)
        {
            byte marker = jpeg[position + 1];
            bool isXmp = marker == 0xE1 && jpeg.AsSpan(position + 4).StartsWith("Exif\0"u8);
            if (marker != 0xE0 && !isXmp) break;
            // A segment's length field counts its own two bytes but not the two marker bytes,
            // hence the +2.
            int next = position + 2 + BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(position + 2));
            if (next > jpeg.Length) throw new InvalidDataException("Invalid JPEG segment length.");
            position = next;
        }
        return position;
    }

    /// <summary>
    /// Moves the stream's position. Returns the video's start and validated length, or null when
    /// the file declares no video.
    /// </summary>
    public static (long Start, long Length)? FindVideo(Stream file)
    {
        file.Position = 0;
        if (file.ReadByte() == 0xFF && file.ReadByte() == 0xD8)
        {
            // The two ReadByte calls leave the stream at offset 2, which is where FindJpegVideo
            // expects the first segment marker.
            return FindJpegVideo(file);
        }
        file.Position = 0;
        while (file.Position < file.Length)
        {
            var box = MovieBoxes.ReadHeader(file);
            if (box.Type == "mpvd")
            {
                if (box.Length <= box.HeaderLength) throw new InvalidDataException("Invalid Motion Photo video box.");
                // The mpvd payload, after its 8- or 16-byte header, is the video candidate.
                return Checked(file, box.Start + box.HeaderLength, box.Length - box.HeaderLength);
            }
            file.Position = box.End;
        }
        return null;
    }

    // Only the metadata segments before the image data are scanned; the video itself is
    // located from the length that the XMP declares.
    private static (long Start, long Length)? FindJpegVideo(Stream file)
    {
        while (file.Position < Math.Min(file.Length, MaxMetadataBytes))
        {
            if (file.ReadByte() != 0xFF) throw new InvalidDataException("Invalid JPEG marker.");
            int marker;
            // Fill bytes of 0xFF are allowed before a marker code, so they are skipped.
            do marker = file.ReadByte(); while (marker == 0xFF);
            // EOI or SOS ends the metadata segments; no XMP found up to here means no video.
            if (marker is 0xD9 or 0xDA) return null;
            // ReadByte returns -1 at end of stream, and this check runs only after the EOI/SOS
            // test.
            if (marker < 0) throw new EndOfStreamException();
            byte[] bytes = new byte[2];
            file.ReadExactly(bytes);
            // Subtracting 2 leaves the payload size; a stored value below 2 goes negative and is
            // rejected below.
            int length = BinaryPrimitives.ReadUInt16BigEndian(bytes) - 2;
            if (length < 0 || length > file.Length - file.Position)
            {
                throw new InvalidDataException("Invalid JPEG segment length.");
            }
            if (marker != 0xE1) file.Position += length;
            else
            {
                byte[] data = new byte[length];
                file.ReadExactly(data);
                if (data.AsSpan().StartsWith(XmpHeader))
                {
                    if (VideoLength(data) is { } videoLength)
                    {
                        // A zero length comes from a MotionPhoto flag that is not "1", and is
                        // treated as "no video".
                        if (videoLength == 0) return null;
                        // The video is taken to end at the end of the file. Example: a file of
                        // 1,000,000 bytes declaring 250,000 gives a start of 750,000.
                        long start = file.Length - videoLength;
                        // The start may not fall before the end of the XMP segment just read, and
                        // anything under 16 bytes is rejected as too short for a video.
                        if (videoLength < 16 || start < file.Position)
                        {
                            throw new InvalidDataException("Motion Photo video length is outside the file.");
                        }
                        return Checked(file, start, videoLength);
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Xmp prepends this NUL-terminated identifier, and FindJpegVideo matches it to pick the XMP
    /// APP1 segment.
    /// </summary>
    private static readonly byte[] XmpHeader = "http://ns.adobe.com/xap/1.0/\0"u8.ToArray();

    // The XML packet is read up to its last '>', so trailing padding is ignored.
    private static long? VideoLength(byte[] data)
    {
        // With no '>' at all, end falls back to the header length, giving an empty document that
        // fails to load.
        int observed = Array.LastIndexOf(data, (byte)'>') + 1;
        int end = Math.Max(XmpHeader.Length, observed);
        using XmlReader reader = XmlReader.Create(
            new MemoryStream(data, XmpHeader.Length, end - XmpHeader.Length),
            new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 65535,
            });
        // The reader settings prohibit DTDs, resolve nothing and cap the document at 65535
        // characters.
        XDocument xml = XDocument.Load(reader);
        XName mpName = XName.Get("MotionPhoto", Camera);
        if (Attr(xml, mpName) is { } motionPhoto)
        {
            // A MotionPhoto value other than "1" returns 0 and the MicroVideo form is not
            // consulted.
            if (motionPhoto.Trim() != "1") return 0;
            XElement? video = xml.Descendants(XName.Get("Item", Container)).LastOrDefault();
            // NumberStyles.None accepts digits only, so a sign, whitespace or separators make the
            // entry invalid.
            if (video is null || GetItemValue(video, "Semantic") != "MotionPhoto"
                || GetItemValue(video, "Mime") is not ("video/mp4" or "video/quicktime")
                || !long.TryParse(GetItemValue(video, "Length"), NumberStyles.None,
                    CultureInfo.InvariantCulture, out long videoLength))
            {
                throw new InvalidDataException("Motion Photo has no valid video directory entry.");
            }
            return videoLength;
        }
        // Older files carry only MicroVideo, whose offset is also counted from the end of the file
        // and so serves as the length.
        if (Attr(xml, XName.Get("MicroVideo", Camera))?.Trim() == "1")
        {
            return long.TryParse(Attr(xml, XName.Get("MicroVideoOffset", Camera)),
                NumberStyles.None, CultureInfo.InvariantCulture, out long offset)
                ? offset
                : throw new InvalidDataException("MicroVideo has no valid offset.");
        }
        return null;
    }

    /// <summary>
    /// RDF allows a property as an attribute or as an element, so both are tried; the first in
    /// document order wins and the attribute form takes precedence.
    /// </summary>
    private static string? Attr(XDocument xml, XName name) =>
        xml.Descendants().Attributes(name).FirstOrDefault()?.Value
        ?? xml.Descendants(name).FirstOrDefault()?.Value;

    /// <summary>
    /// Same attribute-then-element lookup, limited to one directory item's own attributes and
    /// direct children.
    /// </summary>
    internal static string? GetItemValue(XElement item, string name) =>
        item.Attribute(XName.Get(name, Item))?.Value
        ?? item.Element(XName.Get(name, Item))?.Value;

    /// <summary>
    /// Walks top-level boxes from start towards start + length and returns the range covered by the
    /// boxes that fit. A trailing run that does not parse as a box is dropped. Example: from
    /// 750,000, an ftyp of 24, a moov of 5,000 and an mdat of 244,976 reach 1,000,000, giving
    /// (750,000, 250,000).
    /// </summary>
    private static (long Start, long Length) Checked(Stream file, long start, long length)
    {
        long end = start + length, position = start;
        bool found = false;
        Span<byte> header = stackalloc byte[16];
        while (end - position >= 8)
        {
            file.Position = position;
            file.ReadExactly(header[..8]);
            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            string type = Encoding.Latin1.GetString(header.Slice(4, 4));
            // Size 1 means a 64-bit size follows. Values above long.MaxValue are clamped so the
            // range test below rejects them rather than going negative. If fewer than 16 bytes
            // remain, size stays 1 and fails the size < 8 test.
            if (size == 1 && end - position >= 16)
            {
                file.ReadExactly(header[8..16]);
                ulong wide = BinaryPrimitives.ReadUInt64BigEndian(header[8..]);
                size = wide > long.MaxValue ? long.MaxValue : (long)wide;
            }
            else if (size == 0)
            {
                // Size 0 means the box runs to the end of the range.
                size = end - position;
            }
            // The first box must be ftyp; otherwise nothing is accepted and the next check throws.
            if (size < 8 || size > end - position || position == start && type != "ftyp")
            {
                break;
            }
            found |= type == "moov";
            position += size;
        }
        if (position == start)
        {
            throw new InvalidDataException("The picture no longer contains its declared Motion Photo video.");
        }
        if (!found)
        {
            throw new InvalidDataException("The Motion Photo video has no movie header.");
        }
        return (start, position - start);
    }
}

internal readonly record struct MovieBox(string Type, long Start, long Length, int HeaderLength)
{
    public long End => checked(Start + Length);
}

internal static class MovieBoxes
{
    /// <summary>
    /// Reads at the current position and leaves the stream just after the 8- or 16-byte header.
    /// Length includes the header.
    /// </summary>
    public static MovieBox ReadHeader(Stream file)
    {
        long start = file.Position;
        Span<byte> bytes = stackalloc byte[8];
        file.ReadExactly(bytes);
        long size = BinaryPrimitives.ReadUInt32BigEndian(bytes);
        string type = Encoding.Latin1.GetString(bytes.Slice(4));
        int header = 8;
        if (size == 1)
        {
            file.ReadExactly(bytes);
            ulong wide = BinaryPrimitives.ReadUInt64BigEndian(bytes);
            if (wide > long.MaxValue) throw new InvalidDataException("Media box is too large.");
            size = (long)wide; header = 16;
        }
        else if (size == 0) size = file.Length - start;
        // The box must at least cover its own header and must not run past the end of the stream.
        if (size < header || size > file.Length - start) throw new InvalidDataException("Media box extends outside its container.");
        return new(type, start, size, header);
    }

    /// <summary>
    /// Parses consecutive boxes in data starting at skip and copies each payload out. Any malformed
    /// box throws instead of being skipped.
    /// </summary>
    public static List<(string Type, byte[] Content)> Children(byte[] data, int skip = 0)
    {
        using var stream = new MemoryStream(data); stream.Position = skip;
        var result = new List<(string, byte[])>();
        while (stream.Position < stream.Length)
        {
            var box = ReadHeader(stream);
            byte[] payload = new byte[checked((int)(box.Length - box.HeaderLength))];
            stream.ReadExactly(payload);
            result.Add((box.Type, payload));
        }
        return result;
    }

    /// <summary>
    /// The size field is the total length, including the 8-byte header.
    /// </summary>
    public static byte[] Box(string type, params byte[][] parts)
    {
        byte[] box = new byte[checked(8 + parts.Sum(p => p.Length))];
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
        // Fewer than four encoded bytes fails here. Longer types fail in GetBytes, whose
        // destination has only four bytes after the size.
        if (Encoding.Latin1.GetBytes(type.AsSpan(), box.AsSpan(4)) != 4) throw new ArgumentException("A box type has four characters.", nameof(type));
        int at = 8;
        foreach (var part in parts) { part.CopyTo(box, at); at += part.Length; }
        return box;
    }

    /// <summary>
    /// The version sits in the top byte and the flags in the low 24 bits; for example, version 1
    /// with flags 3 gives 0x01000003.
    /// </summary>
    public static byte[] FullBox(string type, byte version, uint flags, params byte[][] parts) =>
        Box(type, [U32((uint)version << 24 | flags & 0xFFFFFF), .. parts]);

    /// <summary>
    /// The checked cast throws for values outside 0..65535.
    /// </summary>
    public static byte[] U16(int value) { byte[] b = new byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, checked((ushort)value)); return b; }
    public static byte[] U32(uint value) { byte[] b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, value); return b; }
    public static byte[] U64(ulong value) { byte[] b = new byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, value); return b; }

    /// <summary>
    /// Follows trak → mdia → hdlr. The handler type sits after the 4 bytes of version and flags and
    /// the 4-byte pre_defined field, so it is read at payload offset 8. Returns null if any step is
    /// missing.
    /// </summary>
    public static string? HandlerOf(byte[] trak)
    {
        byte[]? mdia = Children(trak).FirstOrDefault(c => c.Type == "mdia").Content;
        byte[]? hdlr = mdia is null ? null : Children(mdia).FirstOrDefault(c => c.Type == "hdlr").Content;
        return hdlr is { Length: >= 12 } ? Encoding.Latin1.GetString(hdlr, 8, 4) : null;
    }

    /// <summary>
    /// Uses the first "vide" track that has an stsz. The sample count follows version/flags and
    /// sample_size, so it is read at offset 8.
    /// </summary>
    public static uint VideoSampleCount(byte[] moov)
    {
        foreach (byte[] trak in Children(moov).Where(c => c.Type == "trak").Select(c => c.Content))
        {
            if (HandlerOf(trak) != "vide") continue;
            byte[]? stbl = Descend(trak, "mdia", "minf", "stbl");
            byte[]? stsz = stbl is null ? null : Children(stbl).FirstOrDefault(c => c.Type == "stsz").Content;
            if (stsz is { Length: >= 12 }) return BinaryPrimitives.ReadUInt32BigEndian(stsz.AsSpan(8));
        }
        throw new InvalidDataException("The movie has no video track.");
    }

    /// <summary>
    /// Takes the first matching child at each level and yields null as soon as one level is
    /// missing.
    /// </summary>
    private static byte[]? Descend(byte[] parent, params string[] path)
    {
        byte[]? cursor = parent;
        foreach (string type in path)
            cursor = cursor is null ? null : Children(cursor).FirstOrDefault(c => c.Type == type).Content;
        return cursor;
    }

    /// <summary>
    /// Scans top-level boxes from offset 0. The limit applies to moov's full length, header
    /// included, and the stream is left just after moov.
    /// </summary>
    public static (MovieBox Header, byte[] Payload) ReadMovieHeader(Stream file, int limit = 16 * 1024 * 1024)
    {
        file.Position = 0;
        while (file.Position < file.Length)
        {
            var box = ReadHeader(file);
            if (box.Type == "moov")
            {
                if (box.Length > limit) throw new InvalidDataException("The movie header is too large.");
                byte[] payload = new byte[checked((int)(box.Length - box.HeaderLength))];
                file.ReadExactly(payload);
                return (box, payload);
            }
            file.Position = box.End;
        }
        throw new InvalidDataException("The file has no movie header.");
    }

    /// <summary>
    /// Copies exactly count bytes from the source's current position. A source that ends early
    /// throws instead of leaving a short copy.
    /// </summary>
    public static async Task CopyRangeAsync(Stream source, Stream target, long count, CancellationToken ct)
    {
        byte[] buffer = new byte[81920];
        while (count > 0)
        {
            int read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(count, buffer.Length)), ct);
            if (read == 0) throw new EndOfStreamException();
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            count -= read;
        }
    }
}
