/*
 * Reads an animated cursor file into its frames and the order they play in. After a size check and
 * a RIFF ACON header check, it walks the top-level chunks: anih gives the step count, default rate
 * and flags, rate and seq give per-step values, and each icon chunk inside a fram list becomes a
 * frame. The steps are then built from the sequence, or from the frames in their own order, and
 * each is checked against the frame list.
 */
using System.Buffers.Binary;

namespace Pelritor.Engines.Magick;

internal static partial class Ani
{
    /// <summary>
    /// The frames of the file and the steps they play in: the <c>anih</c> header, the optional <c>rate</c> and
    /// <c>seq </c> lists, and the <c>icon</c> chunks of the <c>fram</c> list.
    /// </summary>
    private static (List<Frame> Frames, List<Step> Steps) Parse(string path)
    {
        // The size is checked on disk before anything is read, so an oversized file is never
        // loaded into memory.
        if (new FileInfo(path).Length > MaxFileBytes)
        {
            throw new InvalidDataException("This animated cursor is too large to be a cursor.");
        }

        var data = File.ReadAllBytes(path);
        if (data.Length < 12 || !data.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !data.AsSpan(8, 4).SequenceEqual("ACON"u8))
        {
            throw new InvalidDataException("This is not an animated cursor: it has no RIFF ACON header.");
        }

        // The RIFF size counts from byte 8. Adding it as a long cannot overflow, and clamping to
        // the array stops a declared size larger than the file from walking past the data.
        var end = (int)Math.Min(data.Length, 8L + BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(4)));
        uint declaredSteps = 0, rate = 0, flags = 0;
        uint[]? rates = null, sequence = null;
        var frames = new List<Frame>();
        foreach (var (id, body) in Chunks(data, 12, end))
        {
            switch (id)
            {
                // A header shorter than 36 bytes is skipped, which leaves the steps, rate and
                // flags at 0.
                case "anih" when body.Length >= 36:
                    declaredSteps = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(body.Start + 8));
                    rate = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(body.Start + 28));
                    flags = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(body.Start + 32));
                    break;
                case "rate":
                    rates = Numbers(data, body);
                    break;
                case "seq ":
                    sequence = Numbers(data, body);
                    break;
                case "LIST" when body.Length >= 4 && data.AsSpan(body.Start, 4).SequenceEqual("fram"u8):
                    foreach (var (inner, icon) in Chunks(data, body.Start + 4, body.End))
                    {
                        if (inner != "icon")
                        {
                            continue;
                        }

                        // This is checked before each add, so the list never holds more than
                        // MaxFrames.
                        if (frames.Count == MaxFrames)
                        {
                            throw new InvalidDataException($"This animated cursor has more than {MaxFrames:N0} frames.");
                        }

                        frames.Add(ReadFrame(data[icon.Start..icon.End]));
                    }

                    break;
            }
        }

        // A file with no anih chunk keeps its flags at 0, so it fails here too.
        if ((flags & IconFlag) == 0 || frames.Count == 0)
        {
            throw Damaged();
        }

        // Without a sequence the frames play in their own order, as many steps as the header names.
        var count = sequence?.Length ?? (int)Math.Min(declaredSteps == 0 ? (uint)frames.Count : declaredSteps, (uint)frames.Count);
        // Example: 5 frames with a header naming 8 steps give 5 steps, and a header naming 0 also
        // gives 5. A seq list of 3 entries gives 3 steps, whatever the header says.
        if (count == 0 || count > MaxSteps)
        {
            throw Damaged();
        }

        var steps = new List<Step>(count);
        for (var i = 0; i < count; i++)
        {
            var frame = sequence is null ? (uint)i : sequence[i];
            if (frame >= frames.Count)
            {
                throw Damaged();
            }

            // If the rate list is shorter than the steps, the remaining steps fall back to the
            // header rate.
            steps.Add(new Step((int)frame, rates is not null && i < rates.Length ? rates[i] : rate));
        }

        return (frames, steps);
    }
}
