/*
 * Pairs a Live Photo's still and movie through one shared GUID. The still holds it as an ASCII
 * value in an Apple MakerNote, and the movie holds it as a content-identifier item in a QuickTime
 * keys/ilst meta box. ReadMakerNote parses the layout that MakerNote builds, and MovieIdentifier
 * reads the item that TagMovie writes through MovieMetadata. TagMovie also rewrites the file's
 * trailing moov, adding a one-sample timed-metadata track from StillImageTrack whose sample goes
 * in a new mdat just before it. Readers return the GUID in lowercase "D" form, while writers store
 * it uppercase.
 */
using System.Buffers.Binary;
using System.Text;

namespace Pelritor.Engines.Media;

/// <summary>
/// Reads and writes the content identifier that pairs an Apple Live Photo's still image with its movie.
/// The still carries it in its MakerNote, the movie as a QuickTime metadata item.
/// </summary>
internal static class AppleLivePhoto
{
    // Apple's public QuickTime metadata keys.
    internal const string ContentIdentifier = "com.apple.quicktime.content.identifier";
    /// <summary>
    /// Key of the single sample in the track StillImageTrack builds; the marker box TagMovie writes
    /// is that sample.
    /// </summary>
    internal const string StillImageTime = "com.apple.quicktime.still-image-time";

    // Upper bound on the movie header read into memory.
    private const int MaxMovieHeader = 16 << 20;

    // Apple MakerNote tag 0x11 holds the still image's copy of the shared content identifier.
    private const ushort ContentIdentifierTag = 0x11;

    // QuickTime well-known data type of a signed 8-bit integer.
    private const uint WellKnownInt8 = 65;

    /// <summary>The still image's content identifier, read without decoding its pixels.</summary>
    public static string? ImageIdentifier(string imagePath)
    {
        using var header = new ImageMagick.MagickImage();
        // Ping loads attributes and profiles without decoding pixels; a missing EXIF profile or
        // MakerNote reaches ReadMakerNote as null.
        header.Ping(imagePath);
        return ReadMakerNote(header.GetExifProfile()
            ?.GetValue(ImageMagick.ExifTag.MakerNote)?.Value);
    }

    /// <summary>
    /// Expects a 10-byte signature, two version bytes, an "II" or "MM" mark at 12, an entry count
    /// at 14, then 12-byte entries from 16, with value offsets counted from the MakerNote's start.
    /// </summary>
    internal static string? ReadMakerNote(byte[]? data)
    {
        if (data is null || data.Length < 16 || !data.AsSpan().StartsWith("Apple iOS\0"u8))
            return null;

        var little = data.AsSpan(12, 2).SequenceEqual("II"u8);
        ushort Read16(int at) => little
            ? BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(at))
            : BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(at));
        uint Read32(int at) => little
            ? BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(at))
            : BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
        if (!little && !data.AsSpan(12, 2).SequenceEqual("MM"u8)) return null;

        var count = Read16(14);
        // Computed in ulong so a large count can't overflow; one entry needs 16 + 12 = 28 bytes.
        if (16 + count * 12UL > (ulong)data.Length) return null;
        for (var i = 0; i < count; i++)
        {
            var entry = 16 + i * 12;
            // Only tag 0x11 with type 2 (ASCII) is considered.
            if (Read16(entry) != ContentIdentifierTag || Read16(entry + 2) != 2) continue;

            var length = Read32(entry + 4);
            var offset = Read32(entry + 8);
            // 36 is the length of a "D"-form GUID, so MakerNote's 37-byte value passes. The offset
            // is checked before the length is compared with what remains, so offset plus length
            // never wraps. A bad first match ends the search with null.
            if (length is < 36 or > 128
                || offset > (ulong)data.Length || length > (ulong)data.Length - offset
                || !Guid.TryParse(Encoding.ASCII.GetString(data, (int)offset, (int)length)
                    .TrimEnd('\0'), out var parsed))
                return null;

            // TryParse accepts other GUID forms; "D" normalizes them to lowercase hyphenated text.
            return parsed.ToString("D");
        }
        return null;
    }

    /// <summary>The MakerNote that carries the content identifier on a Live Photo still.</summary>
    internal static byte[] MakerNote(string identifier)
    {
        // Parse throws on text that isn't a GUID; a valid one always yields 37 bytes with the NUL.
        var id = Encoding.ASCII.GetBytes(
            Guid.Parse(identifier).ToString("D").ToUpperInvariant() + '\0');
        var body = new List<byte>();
        foreach (var b in "Apple iOS\0"u8) body.Add(b);
        body.Add(0); body.Add(1);                        // maker-note version 1
        foreach (var b in "MM"u8) body.Add(b);           // big-endian
        body.AddRange(MovieBoxes.U16(1));                // one IFD entry
        body.AddRange(MovieBoxes.U16(ContentIdentifierTag));
        body.AddRange(MovieBoxes.U16(2));                // ASCII
        body.AddRange(MovieBoxes.U32((uint)id.Length));  // length includes the terminator
        // 32 is 16 header bytes, plus one 12-byte entry, plus the 4-byte next-IFD word.
        body.AddRange(MovieBoxes.U32(32));               // value follows the IFD
        body.AddRange(MovieBoxes.U32(0));                // no next IFD
        body.AddRange(id);
        return [.. body];
    }

    /// <summary>The shared identifier Apple writes as a QuickTime metadata item.</summary>
    public static string? MovieIdentifier(string path)
    {
        using var file = File.OpenRead(path);
        var identifiers = new List<byte[]>();

        // Collects every content-identifier value in one meta box without parsing it yet.
        void ReadMeta(byte[] meta)
        {
            // A QuickTime meta atom may carry a four-byte version before its children.
            var children = MovieBoxes.Children(meta, meta.Length >= 4
                && meta.AsSpan(0, 4).SequenceEqual(stackalloc byte[4]) ? 4 : 0);
            // Only the first keys and ilst children are used. Without both, or with keys shorter
            // than its 8-byte version, flags and count prefix, the box is ignored.
            var keys = children.FirstOrDefault(c => c.Type == "keys").Content;
            var list = children.FirstOrDefault(c => c.Type == "ilst").Content;
            if (keys is not { Length: >= 8 } || list is null) return;

            var table = MovieBoxes.Children(keys, 8);
            // ilst items name keys by 1-based position, so FindIndex's -1 for no match becomes 0.
            var index = table.FindIndex(
                key => key.Type == "mdta" && Encoding.UTF8.GetString(key.Content) == ContentIdentifier) + 1;
            if (index == 0) return;
            // The item type is the index's four U32 bytes as Latin1, the form LocalKey builds, so
            // index 1 matches LocalKey(1).
            foreach (var entry in MovieBoxes.Children(list)
                .Where(child => child.Type == Encoding.Latin1.GetString(MovieBoxes.U32((uint)index))))
            {
                var value = MovieBoxes.Children(entry.Content)
                    .FirstOrDefault(child => child.Type == "data").Content;
                // The first 8 bytes of a data box's content are the type and locale words
                // MovieMetadata writes.
                if (value is not null && value.Length > 8)
                    identifiers.Add(value[8..]);
            }
        }

        var (_, movie) = MovieBoxes.ReadMovieHeader(file, MaxMovieHeader);
        var movieChildren = MovieBoxes.Children(movie);
        foreach (var (type, payload) in movieChildren)
            if (type == "meta") ReadMeta(payload);
        // Top-level meta boxes were read first, so their identifiers take precedence below.
        foreach (var (type, payload) in movieChildren)
            if (type == "udta")
                foreach (var (childType, childPayload) in MovieBoxes.Children(payload))
                    if (childType == "meta") ReadMeta(childPayload);

        // Unparsable values are skipped; the first GUID wins.
        foreach (var identifier in identifiers)
            if (Guid.TryParse(Encoding.UTF8.GetString(identifier), out var parsed))
                return parsed.ToString("D");
        return null;
    }

    /// <summary>
    /// Rewrites the trailing moov so it carries the identifier and a still-image-time track,
    /// converting stillSeconds to the movie timescale. Throws InvalidDataException on a moov that
    /// isn't last, a short or inconsistent mvhd, or no video track.
    /// </summary>
    public static void TagMovie(string path, string identifier, double stillSeconds)
    {
        using var file = new FileStream(
            path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        var (moov, prefixBytes) = MovieBoxes.ReadMovieHeader(file, MaxMovieHeader);
        // Everything from moov.Start is truncated later, so data after the moov would be lost.
        if (moov.End != file.Length)
            throw new InvalidDataException("The movie header must end the file.");
        var children = MovieBoxes.Children(prefixBytes);
        // Single throws unless exactly one mvhd exists. Version 1 has 64-bit times, which moves
        // timescale from 12 to 20 and widens duration.
        var movieHeader = children.Single(child => child.Type == "mvhd").Content;
        if (movieHeader.Length < 100)
            throw new InvalidDataException("Invalid movie header.");

        var v1 = movieHeader[0] == 1;
        var timescale = BinaryPrimitives.ReadUInt32BigEndian(movieHeader.AsSpan(v1 ? 20 : 12));
        var duration = v1
            ? BinaryPrimitives.ReadUInt64BigEndian(movieHeader.AsSpan(24))
            : BinaryPrimitives.ReadUInt32BigEndian(movieHeader.AsSpan(16));
        var created = v1 ? 0u : BinaryPrimitives.ReadUInt32BigEndian(movieHeader.AsSpan(4));
        var nextTrack = BinaryPrimitives.ReadUInt32BigEndian(movieHeader.AsSpan(^4));
        if (timescale == 0 || nextTrack is 0 or uint.MaxValue)
            throw new InvalidDataException("Invalid movie timescale or next track id.");
        // movieHeader is the same array as the mvhd child, so this bump reaches the rewritten
        // moov, while the new track takes the old id.
        BinaryPrimitives.WriteUInt32BigEndian(
            movieHeader.AsSpan(^4), nextTrack + 1);

        var sourceTrack = children.FirstOrDefault(child =>
            child.Type == "trak"
            && MovieBoxes.HandlerOf(child.Content) == "vide");
        if (sourceTrack.Content is null)
            throw new InvalidDataException("The movie has no video track.");
        var trackHeader = MovieBoxes.Children(sourceTrack.Content)
            .Single(child => child.Type == "tkhd").Content;
        var trackV1 = trackHeader[0] == 1;
        var sourceTrackId = BinaryPrimitives.ReadUInt32BigEndian(
            trackHeader.AsSpan(trackV1 ? 20 : 12));

        // Math.Round sends halves to even, and negative times become 0. For example, 5 s at
        // timescale 600 gives 3000, which is clamped to 1799 when duration is 1800.
        var still = (ulong)Math.Round(Math.Max(0, stillSeconds) * timescale);
        if (duration > 0) still = Math.Min(still, duration - 1);
        // still + 1 is also written as the new track's duration, so it must fit a uint.
        if (still >= uint.MaxValue)
            throw new InvalidDataException("The still image time is outside the movie.");

        // A single-byte item keyed by local id 1, matching the key StillImageTrack declares.
        var marker = MovieBoxes.Box(LocalKey(1), [[255]]);
        var mdat = MovieBoxes.Box("mdat", [marker]);
        // The sample starts right after mdat's header, counted as eight bytes, since mdat is
        // written at moov.Start.
        var offset = (ulong)(moov.Start + 8);
        var trak = StillImageTrack(
            nextTrack, sourceTrackId, created, timescale,
            (uint)still, offset, (uint)marker.Length);

        // The last trak of any handler; the new track is inserted right after it.
        var lastVideo = children.FindLastIndex(child => child.Type == "trak");
        var output = new List<byte[]>();
        for (var i = 0; i < children.Count; i++)
        {
            // Old top-level meta boxes are dropped in favour of the one appended below; other
            // children are re-boxed unchanged.
            if (children[i].Type != "meta")
                output.Add(MovieBoxes.Box(children[i].Type, [children[i].Content]));
            if (i == lastVideo) output.Add(trak);
        }
        output.Add(MovieMetadata(identifier));

        // Truncating discards the old moov. mdat must land at its start for the computed offset to
        // hold, and the new moov then ends the file.
        file.SetLength(moov.Start);
        file.Position = moov.Start;
        file.Write(mdat);
        file.Write(MovieBoxes.Box("moov", output.ToArray()));
    }

    private static string LocalKey(uint id) =>
        Encoding.Latin1.GetString(MovieBoxes.U32(id));

    private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

    private static byte[] Pascal(string text)
    {
        // Apple's pascal string carries its own length instead of a terminating NUL. The byte-cast
        // length is deliberate: the strings written here are far below 256 bytes.
        var bytes = Encoding.ASCII.GetBytes(text);
        return [(byte)text.Length, .. bytes];
    }

    /// <summary>
    /// Writes one keys entry for ContentIdentifier and one ilst item for key 1, with type word 1
    /// and locale word 0 before the uppercase identifier.
    /// </summary>
    private static byte[] MovieMetadata(string identifier)
    {
        var data = Encoding.UTF8.GetBytes(identifier.ToUpperInvariant());
        return MovieBoxes.Box("meta",
            MovieBoxes.Box("hdlr", new byte[8], Ascii("mdta"), new byte[14]),
            MovieBoxes.FullBox("keys", 0, 0,
                MovieBoxes.U32(1),
                MovieBoxes.Box("mdta", Encoding.UTF8.GetBytes(ContentIdentifier))),
            MovieBoxes.Box("ilst",
                MovieBoxes.Box(LocalKey(1), MovieBoxes.Box("data", MovieBoxes.U32(1), MovieBoxes.U32(0), data))));
    }

    /// <summary>
    /// Builds a timed-metadata trak whose single sample of sampleSize bytes lies at offset;
    /// tref/cdsc ties it to videoId.
    /// </summary>
    private static byte[] StillImageTrack(uint id, uint videoId, uint created,
        uint timescale, uint still, ulong offset, uint sampleSize)
    {
        // An elst entry made of a duration in movie ticks, a media time where -1 means empty, and
        // rate 1.0 as 16.16 in two halves.
        byte[] Edit(uint length, int mediaTime)
        {
            var payload = new List<byte>();
            payload.AddRange(MovieBoxes.U32(length));
            payload.AddRange(MovieBoxes.U32((uint)mediaTime));
            payload.AddRange(MovieBoxes.U16(1));
            payload.AddRange(MovieBoxes.U16(0));
            return payload.ToArray();
        }

        var matrixPayload = new List<byte>();
        matrixPayload.AddRange(MovieBoxes.U32(0x0001_0000));
        matrixPayload.AddRange(MovieBoxes.U32(0));
        matrixPayload.AddRange(MovieBoxes.U32(0));
        matrixPayload.AddRange(MovieBoxes.U32(0));
        matrixPayload.AddRange(MovieBoxes.U32(0x0001_0000));
        matrixPayload.AddRange(MovieBoxes.U32(0));
        matrixPayload.AddRange(MovieBoxes.U32(0));
        matrixPayload.AddRange(MovieBoxes.U32(0));
        matrixPayload.AddRange(MovieBoxes.U32(0x4000_0000));
        var matrix = matrixPayload.ToArray();
        var tkhd = MovieBoxes.FullBox("tkhd", 0, 0x0F,
            MovieBoxes.U32(created), MovieBoxes.U32(created),
            MovieBoxes.U32(id), MovieBoxes.U32(0), MovieBoxes.U32(still + 1),
            new byte[8], MovieBoxes.U16(0), MovieBoxes.U16(0),
            MovieBoxes.U16(0), MovieBoxes.U16(0), matrix,
            MovieBoxes.U32(0), MovieBoxes.U32(0));

        // An empty edit of still ticks delays the one-tick sample. With still 900, the edits are
        // (900, -1) then (1, 0), so the sample plays at tick 900.
        byte[][] edits = still == 0
            ? [Edit(1, 0)]
            : [Edit(still, -1), Edit(1, 0)];
        var edts = MovieBoxes.FullBox("elst", 0, 0, [MovieBoxes.U32((uint)edits.Length), .. edits]);

        var keyType = Ascii("mdta");
        // Declares local key 1 as StillImageTime with type WellKnownInt8, which binds the marker's
        // item type to this key.
        var desc = MovieBoxes.Box("mebx", new byte[6], MovieBoxes.U16(1),
            MovieBoxes.Box("keys", MovieBoxes.Box(LocalKey(1),
                MovieBoxes.Box("keyd", keyType, Encoding.UTF8.GetBytes(StillImageTime)),
                MovieBoxes.Box("dtyp", MovieBoxes.U32(0), MovieBoxes.U32(WellKnownInt8)))));
        // stco holds 32-bit offsets; beyond uint.MaxValue the 64-bit co64 table is required.
        var chunk = offset <= uint.MaxValue
            ? MovieBoxes.FullBox("stco", 0, 0, MovieBoxes.U32(1), MovieBoxes.U32((uint)offset))
            : MovieBoxes.FullBox("co64", 0, 0, MovieBoxes.U32(1), MovieBoxes.U64(offset));
        // Each table has one entry: one sample of duration 1, in one chunk using description 1,
        // with an explicit size.
        var stbl = MovieBoxes.Box("stbl",
            MovieBoxes.FullBox("stsd", 0, 0, MovieBoxes.U32(1), desc),
            MovieBoxes.FullBox("stts", 0, 0, MovieBoxes.U32(1), MovieBoxes.U32(1), MovieBoxes.U32(1)),
            MovieBoxes.FullBox("stsc", 0, 0, MovieBoxes.U32(1), MovieBoxes.U32(1),
                MovieBoxes.U32(1), MovieBoxes.U32(1)),
            MovieBoxes.FullBox("stsz", 0, 0, MovieBoxes.U32(0), MovieBoxes.U32(1),
                MovieBoxes.U32(sampleSize)),
            chunk);
        var minf = MovieBoxes.Box("minf",
            MovieBoxes.Box("gmhd", MovieBoxes.FullBox("gmin", 0, 0,
                MovieBoxes.U16(0x40), MovieBoxes.U16(0x8000), MovieBoxes.U16(0x8000),
                MovieBoxes.U16(0x8000), MovieBoxes.U16(0), MovieBoxes.U16(0))),
            MovieBoxes.FullBox("hdlr", 0, 0,
                Ascii("dhlr"), Ascii("alis"), Ascii("appl"),
                MovieBoxes.U32(0), MovieBoxes.U32(0), Pascal("Core Media Data Handler")),
            MovieBoxes.Box("dinf", MovieBoxes.FullBox("dref", 0, 0,
                MovieBoxes.U32(1), MovieBoxes.FullBox("alis", 0, 1))),
            stbl);
        var mdia = MovieBoxes.Box("mdia",
            MovieBoxes.FullBox("mdhd", 0, 0,
                MovieBoxes.U32(created), MovieBoxes.U32(created), MovieBoxes.U32(timescale),
                MovieBoxes.U32(1), MovieBoxes.U16(0x55C4), MovieBoxes.U16(0)),
            MovieBoxes.FullBox("hdlr", 0, 0,
                Ascii("mhlr"), Ascii("meta"), Ascii("appl"),
                MovieBoxes.U32(1), MovieBoxes.U32(0), Pascal("Core Media Metadata")),
            minf);
        return MovieBoxes.Box("trak",
            tkhd,
            MovieBoxes.Box("edts", edts),
            MovieBoxes.Box("tref", MovieBoxes.Box("cdsc", MovieBoxes.U32(videoId))),
            mdia);
    }
}
