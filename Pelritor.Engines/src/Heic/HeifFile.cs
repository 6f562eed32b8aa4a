/*
 * Assembles the meta box of a HEIF image as nested byte arrays. Meta writes hdlr, dinf, pitm,
 * iloc, iinf, an optional iref and the iprp that Properties builds. Every box goes through Box or
 * FullBox, which run a body callback against a fresh BoxWriter and then prefix the size and type.
 * Item ids, tile ids and the Exif id come from the caller, and the offsets dictionary must already
 * hold each payload's absolute file position, because iloc only copies it. GridDescription and
 * ExifPayload build the ImageGrid description bytes and the Exif item bytes, separate from the
 * meta box.
 */
using System.Buffers.Binary;

namespace Pelritor.Engines.Heic;

/// <summary>
/// ISOBMFF/HEIF box assembly (ISO/IEC 14496-12). Emits the minimal structure a HEIF reader needs:
/// ftyp → meta (hdlr, dinf, pitm, iloc, iinf, iref, iprp) → mdat at the position iloc promises. A grid
/// is a derivation: the grid item's image is the mosaic of its tiles, which are hidden items that each
/// carry the codec configuration and the tile dimensions.
/// </summary>
internal static class HeifFile
{
    /// <summary>
    /// Item id of the primary image; pitm uses this constant, while the iref entries and the ipma
    /// associations refer to the same item through the literal 1.
    /// </summary>
    private const int Primary = 1;

    /// <summary>
    /// The whole file: ftyp, then meta, then one mdat holding the grid description (for a grid), every
    /// picture and the Exif item, at the offsets iloc names.
    /// </summary>
    public static byte[] Write(HeifImage image)
    {
        if (image.Stream.Pictures.Count != (image.IsGrid ? image.Columns * image.Rows : 1))
            throw new InvalidDataException("The HEVC stream does not hold one picture per tile.");
        var items = new List<(int Id, byte[] Payload)>();
        var tileIds = new List<int>();
        if (image.IsGrid)
        {
            items.Add((Primary, GridDescription(image)));
            foreach (var picture in image.Stream.Pictures)
            {
                tileIds.Add(items.Count + 1);
                items.Add((items.Count + 1, picture));
            }
        }
        else
        {
            items.Add((Primary, image.Stream.Pictures[0]));
        }
        var exifId = 0;
        if (ExifPayload(image.Exif) is { } exif)
        {
            exifId = items.Count + 1;
            items.Add((exifId, exif));
        }

        var ftyp = Box("ftyp", w => { w.Text("heic"); w.U32(0); w.Text("mif1"); w.Text("heic"); });
        // The meta box is as long with any offsets, so it is measured once and then written with them.
        var metaLength = Meta(image, items, tileIds, exifId, []).Length;
        var offsets = new Dictionary<int, long>();
        long at = ftyp.Length + metaLength + 8;
        foreach (var (id, payload) in items)
        {
            offsets[id] = at;
            at += payload.Length;
        }
        if (at > uint.MaxValue) throw new InvalidOperationException("The picture is too large for a HEIF file.");

        using var file = new MemoryStream();
        file.Write(ftyp);
        file.Write(Meta(image, items, tileIds, exifId, offsets));
        Span<byte> header = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(header, (uint)(8 + items.Sum(i => (long)i.Payload.Length)));
        "mdat"u8.CopyTo(header[4..]);
        file.Write(header);
        foreach (var (_, payload) in items) file.Write(payload);
        return file.ToArray();
    }

    /// <summary>
    /// An exifId of 0 means there is no Exif item, and any item id missing from offsets is written
    /// with offset 0.
    /// </summary>
    private static byte[] Meta(HeifImage image, List<(int Id, byte[] Payload)> items, List<int> tileIds, int exifId, Dictionary<int, long> offsets)
    {
        return FullBox("meta", 0, 0, w =>
        {
            w.Raw(FullBox("hdlr", 0, 0, h =>
            {
                // hdlr body: a zero pre_defined field, handler type pict, then 12 reserved zero
                // bytes before the name.
                h.U32(0);
                h.Text("pict");
                h.Zeros(12);
                h.Raw([0]); // name (NUL-terminated, empty)
            }));
            w.Raw(Box("dinf", d => d.Raw(FullBox("dref", 0, 0, r =>
            {
                // One data reference entry; the url box's flag 1 marks the media data as contained
                // in this same file.
                r.U32(1);
                r.Raw(FullBox("url ", 0, 1, _ => { }));
            }))));
            w.Raw(FullBox("pitm", 0, 0, p => p.U16(Primary)));
            w.Raw(FullBox("iloc", 0, 0, l =>
            {
                l.Raw([0x44, 0]); // offset_size 4, length_size 4; base_offset_size 0, index_size 0
                // Version 0 iloc has no construction_method field, so each entry is the item id,
                // data reference index, extent count, then a 4-byte offset and a 4-byte length.
                l.U16(items.Count);
                foreach (var (id, payload) in items)
                {
                    l.U16(id);
                    l.U16(0);                    // data_reference_index: this file
                    l.U16(1);                    // one extent
                    l.U32((uint)offsets.GetValueOrDefault(id)); // the absolute offset a reader seeks to
                    l.U32((uint)payload.Length);
                }
            }));
            w.Raw(FullBox("iinf", 0, 0, l =>
            {
                l.U16(items.Count);
                foreach (var (id, _) in items)
                {
                    // Tiles are HIDDEN so a picker shows only the grid image; the primary item and
                    // the Exif item stay visible.
                    var type = id == exifId ? "Exif" : id == Primary && image.IsGrid ? "grid" : "hvc1";
                    var hidden = image.IsGrid && id != Primary && id != exifId;
                    // infe version 2 carries a 16-bit item id and a four-character item type; flag
                    // 1 is the hidden bit.
                    l.Raw(FullBox("infe", 2, hidden ? 1 : 0, e =>
                    {
                        e.U16(id);
                        e.U16(0);            // item_protection_index: unprotected
                        e.Text(type);         // item_type — the payload's codec
                        e.Raw([0]);           // item_name (empty)
                    }));
                }
            }));
            // iref is written only when something needs linking: dimg ties the grid item to its
            // tiles in the order given, and cdsc ties the Exif item to the primary item it
            // describes.
            if (image.IsGrid || exifId != 0)
            {
                w.Raw(FullBox("iref", 0, 0, refs =>
                {
                    if (image.IsGrid)
                        refs.Raw(Box("dimg", d => References(d, 1, tileIds)));
                    if (exifId != 0)
                        refs.Raw(Box("cdsc", d => References(d, exifId, [1])));
                }));
            }
            w.Raw(Properties(image, tileIds));
        });
    }

    /// <summary>
    /// One reference entry with 16-bit ids: the source id, the count, then the target ids.
    /// </summary>
    private static void References(BoxWriter w, int from, List<int> to)
    {
        w.U16(from);
        w.U16(to.Count);
        foreach (var id in to) w.U16(id);
    }

    private static byte[] Properties(HeifImage image, List<int> tileIds)
    {
        // ipma refers to properties by their 1-based position in ipco, so this list order fixes
        // the indices: hvcC 1, tile ispe 2, pixi 3, colr 4.
        var depth = image.Stream.BitDepth;
        // colr holds the ICC profile when there is one; otherwise it is an nclx box with
        // colour_primaries 1, transfer_characteristics 13, matrix_coefficients 6 and a byte whose
        // top bit is the full_range_flag.
        var properties = new List<byte[]>
        {
            // Copied verbatim from the source hvcC: parameter sets and every array intact is the whole
            // point — re-deriving them would throw the profile/tier/level away.
            Box("hvcC", w => w.Raw(image.Stream.Configuration)),
            FullBox("ispe", 0, 0, w => { w.U32((uint)image.TileWidth); w.U32((uint)image.TileHeight); }),
            FullBox("pixi", 0, 0, w => w.Raw([3, (byte)depth, (byte)depth, (byte)depth])),
            image.IccProfile is { } icc
                ? Box("colr", w => { w.Text("prof"); w.Raw(icc); })
                : Box("colr", w => { w.Text("nclx"); w.U16(1); w.U16(13); w.U16(6); w.Raw([0x80]); })
        };

        var associations = new List<(int Id, (int Index, bool Essential)[] Props)>();
        if (image.IsGrid)
        {
            // The grid item advertises the full image size; each tile keeps the codec box (essential)
            // and the tile size.
            properties.Add(FullBox("ispe", 0, 0, w => { w.U32((uint)image.Width); w.U32((uint)image.Height); }));
            // The full-size ispe was just appended, so properties.Count is 5 and points at it; the
            // grid item takes that size plus pixi and colr, none marked essential.
            associations.Add((Primary, [(properties.Count, false), (3, false), (4, false)]));
            associations.AddRange(tileIds.Select(id => (id, new[] { (1, true), (2, false) })));
        }
        else
        {
            // A single picture uses the ispe at index 2 as its own size, so TileWidth and
            // TileHeight carry the full dimensions here; hvcC is marked essential.
            associations.Add((Primary, new[] { (1, true), (2, false), (3, false), (4, false) }));
        }

        return Box("iprp", w =>
        {
            w.Raw(Box("ipco", c => { foreach (var p in properties) c.Raw(p); }));
            w.Raw(FullBox("ipma", 0, 0, m =>
            {
                // In ipma version 0 with flags 0, each association is one byte packing the
                // essential bit 0x80 with a 7-bit index. For example, an essential hvcC at index 1
                // becomes 0x81.
                m.U32((uint)associations.Count);
                foreach (var (id, props) in associations)
                {
                    m.U16(id);
                    m.Raw(new[] { (byte)props.Length });
                    foreach (var (index, essential) in props)
                        m.Raw(new[] { (byte)((essential ? 0x80 : 0) | index) });
                }
            }));
        });
    }

    /// <summary>The ImageGrid derivation's own description: version and flags bytes, tile shape, and the output size.</summary>
    private static byte[] GridDescription(HeifImage image)
    {
        var wide = image.Width > 65535 || image.Height > 65535; // flag bit 0: 32-bit output dimensions
        var w = new BoxWriter();
        // Version 0, the flags byte, then rows and columns each stored minus one in one byte, so
        // counts from 1 to 256 fit. For example, 2 rows, 3 columns and 4000x3000 give 00 00 01 02
        // followed by 0F A0 0B B8.
        w.Raw([0, (byte)(wide ? 1 : 0), (byte)(image.Rows - 1), (byte)(image.Columns - 1)]);
        if (wide)
        {
            w.U32((uint)image.Width);
            w.U32((uint)image.Height);
        }
        else
        {
            w.U16(image.Width);
            w.U16(image.Height);
        }
        return w.ToArray();
    }

    /// <summary>
    /// Keeps the Exif block as it is and prefixes the 4-byte offset from the block's start to the TIFF
    /// byte-order tag, searched for within the first 16 bytes.
    /// </summary>
    internal static byte[]? ExifPayload(byte[]? exif)
    {
        if (exif is null) return null;
        var tiff = -1;
        // Scans offsets 0 through 15 for the little-endian II*\0 or big-endian MM\0* header and
        // stops at the first match; a block shorter than 4 bytes never enters the loop.
        for (var i = 0; i + 3 < exif.Length && i < 16 && tiff < 0; i++)
            if (exif[i] is 0x49 && exif[i + 1] is 0x49 && exif[i + 2] is 0x2A && exif[i + 3] is 0x00 ||
                exif[i] is 0x4D && exif[i + 1] is 0x4D && exif[i + 2] is 0x00 && exif[i + 3] is 0x2A)
                tiff = i;
        if (tiff < 0) return null; // not actually TIFF-shaped; nothing a reader could interpret

        // The offset goes first as a big-endian 32-bit value. For example, a block starting
        // Exif\0\0 followed by II*\0 gives tiff 6, so the payload begins 00 00 00 06 and the
        // unchanged block follows.
        var payload = new byte[4 + exif.Length];
        BinaryPrimitives.WriteUInt32BigEndian(payload, (uint)tiff);
        exif.CopyTo(payload, 4);
        return payload;
    }

    /// <summary>A box is a 32-bit size — which counts itself — followed by a four-character type.</summary>
    private static byte[] Box(string type, Action<BoxWriter> body)
    {
        var w = new BoxWriter();
        body(w);
        var payload = w.ToArray();
        var box = new byte[8 + payload.Length];
        // The size counts the whole box including this 8-byte header, so an empty body yields 8;
        // the type is expected to be four ASCII characters filling bytes 4 to 7.
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
        System.Text.Encoding.ASCII.GetBytes(type.AsSpan(), box.AsSpan(4));
        payload.CopyTo(box, 8);
        return box;
    }

    /// <summary>A full box adds an 8-bit version and 24 flag bits ahead of the payload.</summary>
    private static byte[] FullBox(string type, int version, int flags, Action<BoxWriter> body) =>
        Box(type, w => { w.U32((uint)((version << 24) | flags)); body(w); });

    /// <summary>
    /// Appends big-endian fields to an in-memory stream. U16 is checked, so an id or count above
    /// 65535 throws OverflowException instead of wrapping. Text writes the ASCII bytes with no
    /// length prefix or terminator.
    /// </summary>
    private sealed class BoxWriter
    {
        private readonly MemoryStream _stream = new();
        public void Raw(ReadOnlySpan<byte> bytes) => _stream.Write(bytes);
        public void Text(string fourCc) => _stream.Write(System.Text.Encoding.ASCII.GetBytes(fourCc));
        public void Zeros(int count) => _stream.Write(new byte[count]);
        public void U16(int value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, checked((ushort)value)); _stream.Write(b); }
        public void U32(uint value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, value); _stream.Write(b); }
        public byte[] ToArray() => _stream.ToArray();
    }
}
