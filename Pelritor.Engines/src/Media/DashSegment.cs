/*
 * Refuses conversion of .m4s files that are DASH fragments lacking their initialization segment:
 * ThrowIfNeedsInitSegment filters by extension, opens the file and asks NeedsInitSegment, which
 * scans box headers from the stream's current position. Open or read failures end the check
 * quietly, leaving the converter to report them.
 */
using Pelritor.Core.Conversion;

namespace Pelritor.Engines.Media;

// A .m4s file may be a DASH media segment that cannot be decoded without its
// initialization segment. This probe walks the top-level boxes, one header at a
// time, to tell which kind of file it is.
internal static class DashSegment {
    /// <summary>
    /// After this many headers with neither box seen, the file is treated as needing no init
    /// segment.
    /// </summary>
    private const int MaxBoxes = 4096;

    public static void ThrowIfNeedsInitSegment(string path) {
        if (!Path.GetExtension(path).Equals(".m4s", StringComparison.OrdinalIgnoreCase)) return;

        bool needsInit;
        try {
            using var file = File.OpenRead(path);
            needsInit = NeedsInitSegment(file);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            return;
        }
        if (needsInit) throw new ConversionRefusedException("error.m4s_needs_init");
    }

    // True when the stream reaches a "moof" box before any "moov" box, that is a
    // media fragment without the initialization segment that declares it.
    // A file this cannot read is reported as not needing one.
    public static bool NeedsInitSegment(Stream file) {
        try {
            // Fewer than 8 bytes left cannot hold a box header, so the scan stops there.
            for (int i = 0; i < MaxBoxes && file.Length - file.Position >= 8; i++) {
                MovieBox box = MovieBoxes.ReadHeader(file);
                switch (box.Type) {
                    case "moov": return false;
                    case "moof": return true;
                }
                file.Position = box.End;
            }
        } catch (Exception ex) when (ex is InvalidDataException or EndOfStreamException or OverflowException) {
        }
        return false;
    }
}
