/*
 * Copies the icon stored inside a Windows PE executable into a standalone ICO file, passing each
 * stored image through byte for byte. Read opens the file and hands the handle to Reader. Reader
 * walks the DOS and PE headers to the section table and the resource directory, then descends from
 * the type level to the group-icon and icon subdirectories. The first group-icon resource lists
 * images by id, and Assemble looks each one up among the icon resources and lays them out behind a
 * new ICO header. Structures that fail its checks end in a ConversionRefusedException rather than
 * a partial result.
 */
using System.Buffers.Binary;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Microsoft.Win32.SafeHandles;

namespace Pelritor.Engines.Magick;

/// <summary>
/// Takes a program's icon out of the executable as an ICO, without repainting
/// it: the icon exists once per size inside the file.
/// </summary>
internal static class ProgramIcon
{
    /// <summary>One entry of a resource directory, pointing either deeper or at the data.</summary>
    private sealed record Entry(bool IsName, uint Id, bool IsDirectory, uint Target);

    /// <summary>
    /// Resource type ids at the top level of the resource tree: 14 is the group that orders the
    /// images, 3 the images themselves.
    /// </summary>
    private const uint GroupIconType = 14;
    private const uint IconType = 3;

    /// <summary>The largest picture worth taking over.</summary>
    private const int MaxImageBytes = 16 * 1024 * 1024;

    /// <summary>What the result may grow to.</summary>
    private const long MaxIconBytes = 64 * 1024 * 1024;

    /// <summary>
    /// Caps named plus id entries of one directory, which keeps the row buffer read in Directory to
    /// at most 128 KiB (16384 rows of 8 bytes).
    /// </summary>
    private const int MaxDirectoryEntries = 16 * 1024;

    public static byte[] Read(string path)
    {
        // FileShare.Read | Delete lets others read, rename or delete the file while it is open.
        // Reader reads through this handle, so the ICO must be complete before the using ends.
        using var hin = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        return new Reader(hin).Icon();
    }

    /// <summary>
    /// Whether the options ask for nothing beyond the icon as <c>Read</c>
    /// hands it out: no edits, no size limits and the default ICO sizes.
    /// </summary>
    public static bool KeptAsItIs(ImageOptions options)
    {
        // The size lists are compared as sets against a freshly built ImageOptions, so a reordered
        // or duplicated copy of the default list still counts as default. Any positive size bound
        // rules the shortcut out.
        return !options.EditsPicture &&
            !options.ReworksPixels &&
            options.MaxSizeMb <= 0 &&
            options.MinSizeMb <= 0 &&
            options.IcoSizes.ToHashSet().SetEquals(new ImageOptions().IcoSizes);
    }

    public static IReadOnlyList<string> Save(ConversionStep step, IProgress<double>? progress)
    {
        // The icon is read before any output path is requested, so an executable without an icon
        // fails first. Reporting half means the whole ICO is already in memory.
        var icon = Read(step.InputPath);
        progress?.Report(0.5);

        var output = step.Output.Allocate("ico");
        if (output is null)
        {
            // A null allocation yields an empty list, and no file is written.
            return [];
        }

        File.WriteAllBytes(output, icon);
        progress?.Report(1.0);
        return [output];
    }

    /// <summary>Reads the icon resources of a PE file.</summary>
    private sealed class Reader(SafeFileHandle handle)
    {
        private readonly long _length = RandomAccess.GetLength(handle);
        /// <summary>
        /// One row per section header, giving where the section lies in memory and how many of its
        /// bytes are on disk at PointerToRaw. Headers fills this list and Offset searches it, so
        /// Headers must run before any resource read.
        /// </summary>
        private readonly List<(uint VirtualAddress, uint VirtualSize, uint RawSize, uint PointerToRaw)> _sections = [];
        /// <summary>
        /// Virtual address of the resource directory. Resource adds its tree-relative offsets to
        /// this value, so it is set only after Headers returns a nonzero one.
        /// </summary>
        private uint _resources;

        public byte[] Icon()
        {
            var resources = Headers();
            if (resources == 0)
            {
                throw new ConversionRefusedException("error.exe_no_icon");
            }

            _resources = resources;
            // The top level is keyed by resource type, and Subdirectory accepts only id entries
            // that point at directories.
            var types = Directory(0);
            var group = Subdirectory(types, GroupIconType);
            var images = Subdirectory(types, IconType);
            if (group is null || images is null)
            {
                throw new ConversionRefusedException("error.exe_no_icon");
            }

            // The second level lists the group-icon resources. Only the first is used, and Data
            // descends into its first language.
            var names = Directory(group.Value);
            if (names.Count == 0)
            {
                throw new ConversionRefusedException("error.exe_no_icon");
            }

            var ordering = Data(names[0]);
            var frames = new Dictionary<uint, Entry>();
            // Images are matched by numeric id, since group entries refer to them by number. Named
            // entries are ignored, and when ids repeat, TryAdd keeps the first.
            foreach (var entry in Directory(images.Value).Where(e => !e.IsName))
            {
                frames.TryAdd(entry.Id, entry);
            }

            return Assemble(ordering, frames);
        }

        /// <summary>Reads the section table and returns the resource directory's address, or 0 where the file has none.</summary>
        private uint Headers()
        {
            // The 64-byte DOS header holds the PE signature's file offset at byte 60.
            var dos = Read(0, 64);
            if (dos[0] != 'M' || dos[1] != 'Z')
            {
                throw Unreadable();
            }

            var pe = (long)BinaryPrimitives.ReadUInt32LittleEndian(dos.AsSpan(60));

            // These 24 bytes are the "PE\0\0" signature plus the 20-byte COFF header, which holds
            // the section count at 6 and the optional header size at 20.
            var head = Read(pe, 24);
            if (!head.AsSpan(0, 4).SequenceEqual("PE\0\0"u8))
            {
                throw Unreadable();
            }

            var sections = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(6));
            var width = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(20));
            if (sections == 0 || width < 2)
            {
                throw Unreadable();
            }

            var header = Read(pe + 24, width);
            var bits = BinaryPrimitives.ReadUInt16LittleEndian(header);
            int directory, meta;
            // The optional header's magic picks the layout: PE32 (0x10b) or PE32+ (0x20b). They
            // differ in where the data-directory count and the directories begin.
            switch (bits)
            {
                case 0x10b: (directory, meta) = (92, 96); break;
                case 0x20b: (directory, meta) = (108, 112); break;
                default: throw Unreadable();
            }

            // The section table follows the optional header directly, at 40 bytes per section.
            // VirtualSize, VirtualAddress, SizeOfRawData and PointerToRawData sit at 8, 12, 16 and
            // 20.
            var table = Read(pe + 24 + width, sections * 40);
            for (var i = 0; i < sections; i++)
            {
                var row = table.AsSpan(i * 40);
                _sections.Add((
                    VirtualAddress: BinaryPrimitives.ReadUInt32LittleEndian(row[12..]),
                    VirtualSize: BinaryPrimitives.ReadUInt32LittleEndian(row[8..]),
                    RawSize: BinaryPrimitives.ReadUInt32LittleEndian(row[16..]),
                    PointerToRaw: BinaryPrimitives.ReadUInt32LittleEndian(row[20..])));
            }

            // The resource directory is data directory 2, eight bytes at meta + 16. A count below
            // 3, or an optional header too short to reach it (under 136 bytes for PE32+), means no
            // resources.
            if (width < meta + 24 || BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(directory)) < 3)
            {
                return 0;
            }

            // Only the address is taken; Offset bounds reads by the section instead of by the
            // directory's size.
            return BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(meta + 16));
        }

        private List<Entry> Directory(uint offset)
        {
            // A resource directory is a 16-byte header, with named and id counts at 12 and 14,
            // followed by 8-byte rows with the named ones first.
            var head = Resource(offset, 16);
            var named = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(12));
            var ids = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(14));
            if (named + ids > MaxDirectoryEntries)
            {
                throw Unreadable();
            }

            var rows = Resource(offset + 16, (named + ids) * 8);
            var entries = new List<Entry>(named + ids);
            for (var i = 0; i < named + ids; i++)
            {
                var name = BinaryPrimitives.ReadUInt32LittleEndian(rows.AsSpan(i * 8));
                var pointer = BinaryPrimitives.ReadUInt32LittleEndian(rows.AsSpan(i * 8 + 4));
                // The high bit of the first word marks a name, and that of the second a
                // subdirectory. The low 31 bits are offsets within the resource tree.
                entries.Add(new Entry(
                    IsName: (name & 0x8000_0000) != 0,
                    Id: name & 0x7fff_ffff,
                    IsDirectory: (pointer & 0x8000_0000) != 0,
                    Target: pointer & 0x7fff_ffff));
            }

            return entries;
        }

        private static uint? Subdirectory(List<Entry> types, uint type)
        {
            var entry = types.FirstOrDefault(e => !e.IsName && e.Id == type && e.IsDirectory);
            return entry is { IsDirectory: true } ? entry.Target : null;
        }

        /// <summary>The bytes a resource entry points at; a directory hands back its first data entry.</summary>
        private byte[] Data(Entry entry)
        {
            if (entry.IsDirectory)
            {
                // Whatever language comes first.
                entry = Directory(entry.Target).FirstOrDefault(e => !e.IsDirectory)
                    ?? throw Unreadable();
            }

            // A data entry is 16 bytes. Its first word is a full virtual address rather than a
            // tree offset, so it goes through Offset directly instead of Resource.
            var row = Resource(entry.Target, 16);
            var rva = BinaryPrimitives.ReadUInt32LittleEndian(row);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(row.AsSpan(4));
            // The 16 MiB cap bounds this one allocation before any image bytes are read.
            if (size > MaxImageBytes)
            {
                throw Unreadable();
            }

            return Read(Offset(rva, size), (int)size);
        }

        /// <summary>Builds an ICO from the group entries and the frames behind them.</summary>
        private byte[] Assemble(byte[] group, Dictionary<uint, Entry> images)
        {
            // A group resource starts with three 16-bit words: reserved, type and count. Type 1
            // marks icons.
            if (group.Length < 6 || BinaryPrimitives.ReadUInt16LittleEndian(group.AsSpan(2)) != 1)
            {
                throw Unreadable();
            }

            var declared = BinaryPrimitives.ReadUInt16LittleEndian(group.AsSpan(4));
            // Each group entry is 14 bytes. The first 8 describe the image, the next 4 hold its
            // size and the last 2 its image id, where an ICO entry has a 4-byte file offset.
            if (group.Length < 6 + declared * 14)
            {
                throw Unreadable();
            }

            var frames = new List<(byte[] Meta, byte[] Data)>();
            long total = 0;
            for (var i = 0; i < declared; i++)
            {
                var entry = group.AsSpan(6 + i * 14, 14);

                if (!images.TryGetValue(BinaryPrimitives.ReadUInt16LittleEndian(entry[12..]), out var image))
                {
                    // An id with no matching image drops the entry, so the output count is the
                    // number kept, not the number declared.
                    continue;
                }

                var bytes = Data(image);

                // An empty picture is skipped.
                if (bytes.Length == 0)
                {
                    continue;
                }

                // The running total is checked after each frame, which also keeps the result's
                // length within range.
                total += bytes.Length;
                if (total > MaxIconBytes)
                {
                    throw Unreadable();
                }

                frames.Add((entry[..12].ToArray(), bytes));
            }

            // Nothing usable left: the same answer as a file with no icon at all.
            if (frames.Count == 0)
            {
                throw new ConversionRefusedException("error.exe_no_icon");
            }

            // The layout is a 6-byte header, a 16-byte entry per frame, then the images in frame
            // order. With images of 1000 and 2000 bytes the result is 6 + 32 + 3000 = 3038 bytes,
            // and the images start at 38 and 1038.
            var result = new byte[6 + frames.Count * 16 + total];
            BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(2), 1);
            BinaryPrimitives.WriteUInt16LittleEndian(result.AsSpan(4), (ushort)frames.Count);
            var position = 6 + frames.Count * 16;
            for (var i = 0; i < frames.Count; i++)
            {
                var (meta, bytes) = frames[i];
                var row = result.AsSpan(6 + i * 16, 16);
                // The size comes from the bytes actually read rather than from the group entry,
                // and the file offset takes the place of the image id.
                meta.AsSpan(0, 8).CopyTo(row);
                BinaryPrimitives.WriteUInt32LittleEndian(row[8..], (uint)bytes.Length);
                BinaryPrimitives.WriteUInt32LittleEndian(row[12..], (uint)position);
                bytes.CopyTo(result.AsSpan(position));
                position += bytes.Length;
            }

            return result;
        }

        /// <summary>
        /// Tree offsets are relative to the resource directory, so its base address is added first.
        /// The widening to long keeps the sum from wrapping.
        /// </summary>
        private byte[] Resource(uint offset, int count) => Read(Offset((long)_resources + offset, (uint)count), count);

        /// <summary>Where a virtual address lies on disk, if any section holds it.</summary>
        private long Offset(long address, uint count)
        {
            // A section matches over the larger of its memory and disk sizes, but the bytes must
            // lie in its disk part. For example, a section at 0x3000 holding 0x1000 raw bytes at
            // file offset 0x800 maps 0x3100 with 0x40 bytes to 0x900, while 0x3FF0 with 0x40 bytes
            // throws.
            foreach (var (rva, virtualSize, raw, pointer) in _sections)
            {
                if (address >= rva && address < (long)rva + Math.Max(virtualSize, raw))
                {
                    var shifted = address - rva;
                    if (shifted + count > raw)
                    {
                        throw Unreadable();
                    }

                    return pointer + shifted;
                }
            }

            throw Unreadable();
        }

        private byte[] Read(long offset, int count)
        {
            // Bounds are checked against the length taken at construction, before count bytes are
            // allocated.
            if (offset < 0 || count < 0 || offset + count > _length)
            {
                throw Unreadable();
            }

            var bytes = new byte[count];
            var read = 0;
            // RandomAccess.Read may return fewer bytes than asked, so it repeats. A zero return
            // means the file ended early and counts as unreadable.
            while (read < count)
            {
                var moved = RandomAccess.Read(handle, bytes.AsSpan(read), offset + read);
                if (moved == 0)
                {
                    throw Unreadable();
                }

                read += moved;
            }

            return bytes;
        }

        /// <summary>
        /// Structural failures share one refusal key, distinct from the missing-icon key.
        /// </summary>
        private static ConversionRefusedException Unreadable()
        {
            return new ConversionRefusedException("error.exe_unreadable");
        }
    }
}
