/*
 * Turns an animated cursor file into a Magick image collection that can be written as an
 * animation, and also reports where the first step's cursor points or saves that cursor untouched.
 * Parse supplies the frames, each holding raw icon or cursor bytes and its directory entries, and
 * the steps, each a frame index with a time in jiffies. Decode keeps the largest picture of each
 * frame. Canvas takes the widest width and tallest height over those pictures, and every page is
 * padded to that size. Read and Hotspot own the decoded pictures and dispose of them in finally,
 * while the pages Read returns are clones that belong to the caller.
 */
using System.Buffers.Binary;
using System.Text;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using ImageMagick;

namespace Pelritor.Engines.Magick;

/// <summary>
/// The animated cursor (.ani) is a RIFF file, like .wav or .avi, holding the little cursor bitmaps with the time each holds and the order they play in.
/// </summary>
internal static partial class Ani
{
    private const long MaxFileBytes = 64 * 1024 * 1024;
    private const int MaxFrames = 1024;
    private const int MaxSteps = 4096;
    private const int MaxSide = 1024;
    private const int MaxSizesPerFrame = 32;
    /// <summary>
    /// Caps the pixels summed over every page; 4096 steps of 128×128 come to exactly this many.
    /// </summary>
    private const long MaxAnimationPixels = 67108864;

    /// <summary>
    /// Delay clamps to this because a gif stores each delay in 16 bits.
    /// </summary>
    private const uint MaxDelay = 65535;

    private const uint IconFlag = 1;

    /// <summary>
    /// Every row of the sequence becomes a page of the animated picture: the frame it shows, the time it stays and where the last page puts it back.
    /// </summary>
    public static MagickImageCollection Read(string path)
    {
        var (frames, steps) = Parse(path);
        var pictures = Decode(frames);
        try
        {
            var (width, height) = Canvas(pictures);

            // The long cast keeps the product from overflowing int: 4096 steps of 1024×1024 would
            // pass int.MaxValue.
            if (steps.Count * (long)width * height > MaxAnimationPixels)
            {
                throw new InvalidDataException("This animated cursor has too many steps or too large pictures to convert.");
            }

            var result = new MagickImageCollection();
            try
            {
                // There is one page per step, so a frame shown by three steps is cloned three
                // times.
                foreach (var (index, jiffies) in steps)
                {
                    var (picture, _) = pictures[index];
                    // Cloning is needed because the finally block disposes every decoded picture.
                    var image = (MagickImage)picture.Clone();
                    // Smaller pictures grow at the right and bottom with transparency, keeping
                    // their top left at the origin; a 32×32 picture on a 48×48 canvas gains a
                    // 16-pixel strip on both sides.
                    if (image.Width != width || image.Height != height)
                    {
                        image.BackgroundColor = MagickColors.Transparent;
                        image.Extent(width, height, Gravity.Northwest);
                    }

                    image.Page = new MagickGeometry(0, 0, width, height);
                    // The rate is 100 ticks per second so that Delay's hundredths are read as they
                    // are meant.
                    image.AnimationTicksPerSecond = 100;
                    image.AnimationDelay = Delay(jiffies);
                    // Zero iterations makes the animation loop without end.
                    image.AnimationIterations = 0;
                    // Background disposal clears each page before the next one, so transparent
                    // areas never show the page before.
                    image.GifDisposeMethod = GifDisposeMethod.Background;
                    result.Add(image);
                }

                return result;
            }
            catch
            {
                // Pages that were already built are disposed before the exception goes on.
                result.Dispose();
                throw;
            }
        }
        finally
        {
            foreach (var (picture, _) in pictures)
            {
                picture.Dispose();
            }
        }
    }

    /// <summary>
    /// A time is kept in jiffies, 1/60 of a second, where a gif keeps them in hundredths.
    /// </summary>
    internal static uint Delay(uint jiffies) =>
        (uint)Math.Min(MaxDelay, Math.Round(jiffies * 100.0 / 60));

    /// <summary>
    /// The place the cursor of the first step points at, with the canvas size; null when that frame is an icon.
    /// </summary>
    public static (int X, int Y, uint Width, uint Height)? Hotspot(string path)
    {
        var (frames, steps) = Parse(path);
        var pictures = Decode(frames);
        try
        {
            var (width, height) = Canvas(pictures);
            // The hotspot comes from the entry paired with the largest size that Decode kept.
            var (_, entry) = pictures[steps[0].Frame];
            // For an icon, directory bytes 4 to 7 hold no hotspot, so none is reported.
            return frames[steps[0].Frame].IsCursor
                ? (entry.HotspotX, entry.HotspotY, width, height)
                : null;
        }
        finally
        {
            foreach (var (picture, _) in pictures)
            {
                picture.Dispose();
            }
        }
    }

    /// <summary>
    /// True when the options neither edit the picture, rework its pixels nor set a file size limit.
    /// </summary>
    public static bool KeptAsItIs(ImageOptions options) =>
        !options.EditsPicture && !options.ReworksPixels &&
        options.MaxSizeMb <= 0 && options.MinSizeMb <= 0;

    /// <summary>
    /// Writes the cursor of the first step to a .cur file as it stands; null when that frame is an icon.
    /// </summary>
    public static IReadOnlyList<string>? SaveFirstCursor(ConversionStep step, IProgress<double>? progress)
    {
        var (frames, steps) = Parse(step.InputPath);
        var frame = frames[steps[0].Frame];
        if (!frame.IsCursor)
        {
            return null;
        }

        progress?.Report(0.5);
        // When Allocate gives no path, nothing is written and an empty list comes back; null is
        // kept for the icon case.
        var output = step.Output.Allocate("cur");
        if (output is null)
        {
            return [];
        }

        // The frame's bytes are written whole, so the .cur file is byte for byte the one inside
        // the animation.
        File.WriteAllBytes(output, frame.Data);

        progress?.Report(1);
        return [output];
    }

    /// <summary>
    /// Max throws on an empty list, so this needs at least one decoded frame.
    /// </summary>
    private static (uint Width, uint Height) Canvas(List<(MagickImage Picture, Entry Entry)> pictures) =>
        (pictures.Max(p => p.Picture.Width), pictures.Max(p => p.Picture.Height));

    private static List<(MagickImage Picture, Entry Entry)> Decode(List<Frame> frames)
    {
        var pictures = new List<(MagickImage, Entry)>(frames.Count);
        try
        {
            foreach (var frame in frames)
            {
                var sizes = frame.Sizes;
                using var sizesOfFrame = new MagickImageCollection();
                try
                {
                    // The format is set from the frame's type rather than sniffed from the bytes.
                    sizesOfFrame.Read(frame.Data, new MagickReadSettings
                    {
                        Format = frame.IsCursor ? MagickFormat.Cur : MagickFormat.Ico,
                    });
                }
                catch (MagickException exception)
                {
                    throw new InvalidDataException(
                        "A frame of this animated cursor is damaged. (" + exception.Message + ")",
                        exception);
                }

                if (sizesOfFrame.Count == 0)
                {
                    throw Damaged();
                }

                // The largest size is chosen by area, computed in long; on a tie, MaxBy keeps the
                // first.
                var largest = Enumerable.Range(0, (int)sizesOfFrame.Count)
                    .MaxBy(i => (long)sizesOfFrame[i].Width * sizesOfFrame[i].Height);
                if (sizesOfFrame[largest].Width > MaxSide || sizesOfFrame[largest].Height > MaxSide)
                {
                    throw new InvalidDataException("A frame of this animated cursor is too large to be a cursor.");
                }

                // The clone outlives sizesOfFrame, which is disposed at the end of this pass. The
                // entry is paired by index, and an image beyond the directory gets a default entry
                // whose hotspot is 0,0.
                pictures.Add((
                    (MagickImage)sizesOfFrame[largest].Clone(),
                    largest < sizes.Count ? sizes[largest] : default));
            }

            return pictures;
        }
        catch
        {
            foreach (var (picture, _) in pictures)
            {
                picture.Dispose();
            }

            throw;
        }
    }

    /// <summary>
    /// The sizes inside the icon or cursor of one frame, each with its hotspot and its width and height.
    /// </summary>
    private static List<Entry> Entries(byte[] icon)
    {
        // ReadFrame has already checked for the six header bytes, so the count at offset 4 can be
        // read.
        var count = BinaryPrimitives.ReadUInt16LittleEndian(icon.AsSpan(4));
        // The header takes 6 bytes and each directory record takes 16; two sizes need at least 38
        // bytes.
        if (count == 0 || 6 + count * 16 > icon.Length)
        {
            throw Damaged();
        }

        if (count > MaxSizesPerFrame)
        {
            throw new InvalidDataException(
                $"A frame of this animated cursor has more than {MaxSizesPerFrame} sizes, which no cursor has.");
        }

        var entries = new List<Entry>(count);
        for (var i = 0; i < count; i++)
        {
            // Bytes 4 and 6 of a record hold the cursor hotspot, byte 8 the image length and byte
            // 12 its offset.
            var directory = icon.AsSpan(6 + i * 16, 16);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(directory[8..]);
            var offset = BinaryPrimitives.ReadUInt32LittleEndian(directory[12..]);
            // Checking the offset first keeps the subtraction non-negative, and the long keeps it
            // from overflowing, so both int casts below fit.
            if (length == 0 || offset > icon.Length || length > icon.Length - (long)offset)
            {
                throw Damaged();
            }

            var bitmap = icon.AsSpan((int)offset, (int)length);

            long width, height;
            // A PNG image keeps its width and height in the IHDR chunk, at bytes 16 and 20, in
            // big-endian order.
            if (bitmap.Length >= 24 && bitmap[..8].SequenceEqual(PngSignature))
            {
                width = BinaryPrimitives.ReadUInt32BigEndian(bitmap[16..]);
                height = BinaryPrimitives.ReadUInt32BigEndian(bitmap[20..]);
            }
            else
            {
                if (bitmap.Length < 12)
                {
                    throw Damaged();
                }

                // A bitmap header stores a doubled height because the AND mask follows the colour
                // rows; a 32×32 cursor stores 64. Abs also accepts negative values.
                width = Math.Abs((long)BinaryPrimitives.ReadInt32LittleEndian(bitmap[4..]));
                height = Math.Abs((long)BinaryPrimitives.ReadInt32LittleEndian(bitmap[8..])) / 2;
            }

            if (width > MaxSide || height > MaxSide)
            {
                throw new InvalidDataException("A frame of this animated cursor is too large to be a cursor.");
            }

            entries.Add(new Entry(
                BinaryPrimitives.ReadUInt16LittleEndian(directory[4..]),
                BinaryPrimitives.ReadUInt16LittleEndian(directory[6..]),
                width,
                height));
        }

        return entries;
    }

    private static ReadOnlySpan<byte> PngSignature => [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>
    /// Each RIFF chunk is a four-letter id, a little-endian size, and a body padded to an even
    /// length. This is a lazy iterator, so CutShort is thrown only while the chunks are enumerated.
    /// </summary>
    private static IEnumerable<(string Id, Part Body)> Chunks(byte[] data, int start, int end)
    {
        var position = start;
        while (position + 8 <= end)
        {
            var id = Encoding.ASCII.GetString(data, position, 4);
            var size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(position + 4));
            // The 8L keeps the sum from overflowing int before it is compared.
            if (size > end - (position + 8L))
            {
                throw CutShort();
            }

            var bodyStart = position + 8;
            yield return (id, new Part(bodyStart, bodyStart + (int)size));
            // The odd-size padding is skipped: a 5-byte body moves the position 6 bytes past
            // bodyStart. Fewer than 8 trailing bytes end the loop silently.
            position = bodyStart + (int)size + ((int)size & 1);
        }
    }

    /// <summary>
    /// Reads the part as little-endian uint32 values. Bytes left over after a multiple of four are
    /// ignored, so 10 bytes give 2 numbers.
    /// </summary>
    private static uint[] Numbers(byte[] data, Part part)
    {
        var bytes = data.AsSpan(part.Start, part.Length);
        if (bytes.Length / 4 > MaxSteps)
        {
            throw new InvalidDataException($"This animated cursor has more than {MaxSteps:N0} steps.");
        }

        var numbers = new uint[bytes.Length / 4];
        for (var i = 0; i < numbers.Length; i++)
        {
            numbers[i] = BinaryPrimitives.ReadUInt32LittleEndian(bytes[(i * 4)..]);
        }

        return numbers;
    }

    private static Frame ReadFrame(byte[] icon)
    {
        // The first word of an icon or cursor header must be zero; the second gives the type, 1
        // for an icon and 2 for a cursor.
        if (icon.Length < 6 || BinaryPrimitives.ReadUInt16LittleEndian(icon) != 0)
        {
            throw Damaged();
        }

        return BinaryPrimitives.ReadUInt16LittleEndian(icon.AsSpan(2)) switch
        {
            1 => new Frame(icon, false, Entries(icon)),
            2 => new Frame(icon, true, Entries(icon)),
            _ => throw Damaged(),
        };
    }

    private static InvalidDataException Damaged() =>
        new("This animated cursor is damaged: a frame or the order of its steps can't be read.");

    private static InvalidDataException CutShort() =>
        new("This animated cursor is cut short or damaged: a part of it runs past the end of the file.");

    private sealed record Frame(byte[] Data, bool IsCursor, List<Entry> Sizes);

    private readonly record struct Step(int Frame, uint Jiffies);

    private readonly record struct Entry(int HotspotX, int HotspotY, long Width, long Height);

    /// <summary>
    /// End is exclusive, as Chunks builds it, so Length is the body size without padding.
    /// </summary>
    private readonly record struct Part(int Start, int End)
    {
        public int Length => End - Start;
    }
}
