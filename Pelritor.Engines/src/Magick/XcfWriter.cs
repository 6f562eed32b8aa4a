/*
 * Turns layered pictures into a GIMP .xcf file. The PDN and PSD entry points read each source
 * layer as full-canvas BGRA, crop it to its visible pixels and map its blend mode to a number.
 * Save then asks the step's output for a path and passes the layers to Write. Write emits the
 * header and a table of layer offsets, filling each offset only once that layer's position in the
 * stream is known; WriteLayer does the same for its hierarchy, level and tile offsets. Each tile
 * is reordered to RGBA and compressed plane by plane with PackRle, all through a buffered
 * big-endian writer that seeks back to patch offsets.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ImageMagick;
using Pelritor.Core.Conversion;

namespace Pelritor.Engines.Magick;

/// <summary>Writes a GIMP picture file (.xcf).</summary>
/// <remarks>
/// Layers are written top first, each cropped to the area that holds anything visible and placed
/// at its offset, with the blend modes that have a GIMP equivalent. Pixels are stored as RLE tiles.
/// </remarks>
internal static class XcfWriter
{
    public const int MaxSide = 524288;
    private const int Tile = 64;

    /// <summary>
    /// Writes a flattened image as one visible, fully opaque, normal-mode layer covering the whole
    /// canvas, without cropping it.
    /// </summary>
    public static void Write(IMagickImage<byte> image, string path)
    {
        int width = (int)image.Width;
        int height = (int)image.Height;
        Write(path, width, height, new SingleItemList<Layer>(new Layer("Background", 0, 0, width, height, PaintNetWriter.ToBgra(image), true, 255, 0)));
    }

    /// <summary>
    /// Progress reaches 0.6 once every layer is cropped, and 1 after the file is written;
    /// cancellation is checked only between layers, not during Save.
    /// </summary>
    public static IReadOnlyList<string> SaveFromPdn(ConversionStep step, IProgress<double> progress, CancellationToken ct)
    {
        var (width, height, sourceLayers) = PaintNet.Open(step.InputPath);
        var layers = new List<Layer>();
        foreach (PaintNet.Layer layer in sourceLayers)
        {
            ct.ThrowIfCancellationRequested();
            layers.Add(Cropped(layer.Name, layer.Bgra, width, height, layer.Visible, layer.Opacity, ModeOf(layer.Blend)));
        }

        progress?.Report(0.6);
        return Save(step, width, height, layers, progress);
    }

    public static IReadOnlyList<string> SaveFromPsd(ConversionStep step, IProgress<double> progress, CancellationToken ct)
    {
        var (width, height, psdLayers) = PaintNetWriter.ReadPsdLayers(step, ct);
        List<Layer> layers = psdLayers
            .Select(l => Cropped(l.Name, l.Bgra, width, height, l.Visible, l.Opacity, ModeOf(l.Compose)))
            .ToList();

        progress?.Report(0.6);
        return Save(step, width, height, layers, progress);
    }

    /// <summary>
    /// When the output allocates no path, nothing is written and an empty list is returned instead
    /// of throwing.
    /// </summary>
    private static IReadOnlyList<string> Save(ConversionStep step, int width, int height, List<Layer> layers, IProgress<double> progress)
    {
        string path = step.Output.Allocate("xcf", null);
        if (path == null)
        {
            return Array.Empty<string>();
        }

        Write(path, width, height, layers);
        progress?.Report(1d);
        return new SingleItemList<string>(path);
    }

    /// <summary>Crops a full-canvas BGRA layer to the bounds of its non-transparent pixels.</summary>
    internal static Layer Cropped(string name, byte[] bgra, int width, int height, bool visible, byte opacity, int mode)
    {
        // The bounds start inverted (left at width, right at -1), so the first opaque pixel sets
        // all four; right still being -1 afterwards means no pixel had nonzero alpha.
        int left = width;
        int top = height;
        int right = -1;
        int bottom = -1;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                if (bgra[(y * width + x) * 4 + 3] != 0)
                {
                    left = Math.Min(left, x);
                    right = Math.Max(right, x);
                    top = Math.Min(top, y);
                    bottom = Math.Max(bottom, y);
                }
            }
        }

        // A fully transparent layer keeps the whole canvas rather than shrinking to nothing,
        // because Write rejects layers with zero width or height.
        if (right < 0)
        {
            return new Layer(name, 0, 0, width, height, bgra, visible, opacity, mode);
        }

        // Example: on a 10×10 canvas with only pixel (3,4) opaque, left = right = 3 and top =
        // bottom = 4, giving a 1×1 layer placed at offset (3,4).
        int croppedWidth = right - left + 1;
        int croppedHeight = bottom - top + 1;
        if (croppedWidth == width && croppedHeight == height)
        {
            return new Layer(name, 0, 0, width, height, bgra, visible, opacity, mode);
        }

        byte[] pixels = new byte[croppedWidth * croppedHeight * 4];
        for (int row = 0; row < croppedHeight; row++)
        {
            // Copies one cropped row at a time, from canvas row top+row starting at column left,
            // into consecutive rows of the new buffer.
            Array.Copy(bgra, ((top + row) * width + left) * 4, pixels, row * croppedWidth * 4, croppedWidth * 4);
        }

        return new Layer(name, left, top, croppedWidth, croppedHeight, pixels, visible, opacity, mode);
    }

    /// <summary>
    /// Blend modes without a listed equivalent become 0, the same value a Layer gets by default.
    /// </summary>
    internal static int ModeOf(PaintNet.BlendMode blend) => blend switch
    {
        PaintNet.BlendMode.Multiply => 3,
        PaintNet.BlendMode.Additive => 7,
        PaintNet.BlendMode.ColorBurn => 17,
        PaintNet.BlendMode.ColorDodge => 16,
        PaintNet.BlendMode.Overlay => 23,
        PaintNet.BlendMode.Difference => 6,
        PaintNet.BlendMode.Lighten => 10,
        PaintNet.BlendMode.Darken => 9,
        PaintNet.BlendMode.Screen => 4,
        _ => 0,
    };

    internal static int ModeOf(CompositeOperator compose) => compose switch
    {
        CompositeOperator.Dissolve => 1,
        CompositeOperator.Multiply => 3,
        CompositeOperator.Screen => 4,
        CompositeOperator.Overlay => 23,
        CompositeOperator.Difference => 6,
        CompositeOperator.LinearDodge => 7,
        CompositeOperator.Darken => 9,
        CompositeOperator.Lighten => 10,
        CompositeOperator.Hue => 11,
        CompositeOperator.Saturate => 12,
        CompositeOperator.Colorize => 13,
        CompositeOperator.Luminize => 14,
        CompositeOperator.ColorDodge => 16,
        CompositeOperator.ColorBurn => 17,
        CompositeOperator.HardLight => 18,
        CompositeOperator.SoftLight => 19,
        CompositeOperator.VividLight => 48,
        CompositeOperator.PinLight => 49,
        CompositeOperator.LinearLight => 50,
        CompositeOperator.HardMix => 51,
        CompositeOperator.Exclusion => 52,
        CompositeOperator.LinearBurn => 53,
        _ => 0,
    };

    /// <summary>The lowest file version that knows every mode used.</summary>
    private static int VersionFor(IEnumerable<int> modes)
    {
        // Mode values of 19–22 need version 2, 23–27 need 9, and 28 and above need 10. Example: a
        // single Overlay layer (23) gives 9, so the header reads "gimp xcf v009"; with no modes or
        // only low ones the result is 0 and the plain "gimp xcf file" header is used.
        return modes
            .Select(mode => mode >= 28 ? 10 : mode >= 23 ? 9 : mode >= 19 ? 2 : 0)
            .DefaultIfEmpty(0)
            .Max();
    }

    public static void Write(string path, int width, int height, IReadOnlyList<Layer> layers)
    {
        if (width < 1 || width > MaxSide || height < 1 || height > MaxSide)
        {
            throw new InvalidOperationException($"GIMP opens pictures of at most {MaxSide:N0} pixels on a side; this one is {width:N0} × {height:N0}.");
        }

        // Each layer's pixel buffer must hold exactly Width × Height BGRA quadruples, which is
        // what WriteLayer indexes into.
        if (layers.Count == 0 || layers.Any(l => l.Width < 1 || l.Height < 1 || l.Bgra.Length != l.Width * l.Height * 4))
        {
            throw new ArgumentException("Every layer must have its pixels.", nameof(layers));
        }

        int version = VersionFor(layers.Select(l => l.Mode));
        using var file = new BinaryBigEndian(File.Create(path));

        file.Bytes(version == 0 ? "gimp xcf file\0"u8 : Encoding.ASCII.GetBytes($"gimp xcf v{version:D3}\0"));
        file.U32((uint)width);
        file.U32((uint)height);
        file.U32(0);
        // The extra header word is written only for file version 4 and above, so the versions
        // chosen by VersionFor (0, 2, 9, 10) include it only for 9 and 10.
        if (version >= 4)
        {
            file.U32(150);
        }

        // Image properties are written as an id, a payload length in bytes, then the payload; the
        // zero id and zero length that follow end the list.
        file.U32(17);
        file.U32(1);
        file.Byte(1);
        file.U32(0);
        file.U32(0);

        long layerPointers = file.Position;
        // Reserves one offset slot per layer plus a final slot that stays zero and ends the table.
        for (int i = 0; i <= layers.Count; i++)
        {
            file.U32(0);
        }

        // One more zero word follows the terminated layer table.
        file.U32(0);

        for (int i = 0; i < layers.Count; i++)
        {
            // Layers fill the table from the back: with 3 layers, layers[0] goes in slot 2 and
            // layers[2] in slot 0, so the last list entry is referenced first.
            file.Patch(layerPointers + 4 * (layers.Count - 1 - i), file.Position);
            WriteLayer(file, layers[i]);
        }
    }

    private static void WriteLayer(BinaryBigEndian file, Layer layer)
    {
        file.U32((uint)layer.Width);
        file.U32((uint)layer.Height);
        file.U32(1);
        byte[] name = Encoding.UTF8.GetBytes(layer.Name);
        file.U32((uint)(name.Length + 1));
        file.Bytes(name);
        file.Byte(0);

        // Layer properties use the same id, length, payload shape; opacity, visibility and mode
        // each take four bytes, and the X and Y offsets share one eight-byte payload.
        file.U32(6);
        file.U32(4);
        file.U32(layer.Opacity);
        file.U32(8);
        file.U32(4);
        file.U32(layer.Visible ? 1u : 0u);
        file.U32(15);
        file.U32(8);
        file.U32((uint)layer.X);
        file.U32((uint)layer.Y);
        file.U32(7);
        file.U32(4);
        file.U32((uint)layer.Mode);
        file.U32(0);
        file.U32(0);

        // Two offset words are reserved; the first is patched to point straight after itself,
        // because the hierarchy follows immediately, and the second stays zero.
        long hierarchyPointer = file.Position;
        file.U32(0);
        file.U32(0);
        file.Patch(hierarchyPointer, file.Position);
        file.U32((uint)layer.Width);
        file.U32((uint)layer.Height);
        // Four bytes per pixel, matching the RGBA planes packed below.
        file.U32(4);

        // Likewise, the level follows straight after this offset and the next zero word ends the
        // level list.
        long levelPointer = file.Position;
        file.U32(0);
        file.U32(0);
        file.Patch(levelPointer, file.Position);
        file.U32((uint)layer.Width);
        file.U32((uint)layer.Height);

        // Tiles are 64×64, rounded up at the edges: a width of 130 gives 3 columns, the last only
        // 2 pixels wide.
        int columns = (layer.Width + Tile - 1) / Tile;
        int rows = (layer.Height + Tile - 1) / Tile;
        long tilePointers = file.Position;
        // One slot per tile plus a trailing zero that ends the tile table.
        for (int i = 0; i <= columns * rows; i++)
        {
            file.U32(0);
        }

        // The tile buffer is reused; only its first tileWidth × tileHeight pixels are filled and
        // packed, so leftovers from a larger earlier tile are never read.
        byte[] tile = new byte[Tile * Tile * 4];
        var packed = new List<byte>(20480);
        for (int t = 0; t < columns * rows; t++)
        {
            file.Patch(tilePointers + 4 * t, file.Position);
            int tileX = t % columns * Tile;
            int tileY = t / columns * Tile;
            int tileWidth = Math.Min(Tile, layer.Width - tileX);
            int tileHeight = Math.Min(Tile, layer.Height - tileY);
            for (int y = 0; y < tileHeight; y++)
            {
                for (int x = 0; x < tileWidth; x++)
                {
                    int source = ((tileY + y) * layer.Width + tileX + x) * 4;
                    int target = (y * tileWidth + x) * 4;
                    // Swaps blue and red so the tile holds RGBA.
                    tile[target] = layer.Bgra[source + 2];
                    tile[target + 1] = layer.Bgra[source + 1];
                    tile[target + 2] = layer.Bgra[source];
                    tile[target + 3] = layer.Bgra[source + 3];
                }
            }

            packed.Clear();
            for (int plane = 0; plane < 4; plane++)
            {
                // Each tile is stored as all its red bytes, then green, blue and alpha, each plane
                // compressed separately.
                PackRle(tile, plane, tileWidth * tileHeight, packed);
            }

            file.Bytes(CollectionsMarshal.AsSpan(packed));
        }
    }

    /// <summary>Packs one channel of interleaved RGBA pixels with GIMP's tile RLE.</summary>
    internal static void PackRle(byte[] pixels, int plane, int count, List<byte> output)
    {
        int index = 0;
        int literalStart = -1;

        // Emits the pending literal bytes from literalStart up to end: a count byte of 256 −
        // length for up to 127 bytes, otherwise 128 followed by a 16-bit big-endian length.
        void FlushLiteral(int end)
        {
            if (literalStart < 0)
            {
                return;
            }

            int length = end - literalStart;
            if (length <= 127)
            {
                output.Add((byte)(256 - length));
            }
            else
            {
                output.Add(128);
                output.Add((byte)(length >> 8));
                output.Add((byte)length);
            }

            for (int i = literalStart; i < end; i++)
            {
                output.Add(pixels[i * 4 + plane]);
            }

            literalStart = -1;
        }

        while (index < count)
        {
            byte value = pixels[index * 4 + plane];
            int run = 1;
            // A run is capped at 65535 so its length fits the 16-bit long form.
            while (index + run < count && run < 65535 && pixels[(index + run) * 4 + plane] == value)
            {
                run++;
            }

            // Runs of three or more are encoded as a repeat; shorter ones join the pending
            // literal. Example: the values A A A A B C give 3, A for the run, then 254, B, C for
            // the two-byte literal.
            if (run >= 3)
            {
                FlushLiteral(index);
                // A short run stores run − 1; a longer one stores 127 followed by its 16-bit
                // big-endian length, and either form ends with the repeated value.
                if (run <= 127)
                {
                    output.Add((byte)(run - 1));
                }
                else
                {
                    output.Add(127);
                    output.Add((byte)(run >> 8));
                    output.Add((byte)run);
                }

                output.Add(value);
                index += run;
            }
            else
            {
                if (literalStart < 0)
                {
                    literalStart = index;
                }

                index += run;
            }
        }

        // Writes any literal still pending at the end of the plane.
        FlushLiteral(count);
    }

    internal sealed record Layer(string Name, int X, int Y, int Width, int Height, byte[] Bgra, bool Visible = true, byte Opacity = 255, int Mode = 0);

    private sealed class BinaryBigEndian : IDisposable
    {
        private readonly BufferedStream _stream;

        public BinaryBigEndian(Stream stream)
        {
            // Writing through a BufferedStream lets Patch seek back; the buffered bytes are
            // flushed before the position moves, so no pending data is lost.
            _stream = new BufferedStream(stream, 65536);
        }

        public long Position => _stream.Position;

        public void Byte(byte value) => _stream.WriteByte(value);

        public void Bytes(ReadOnlySpan<byte> bytes) => _stream.Write(bytes);

        public void U32(uint value)
        {
            Span<byte> buffer = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
            _stream.Write(buffer);
        }

        public void Patch(long at, long target)
        {
            // Offsets are stored as 32-bit words, so any position beyond uint.MaxValue cannot be
            // recorded.
            if (target > uint.MaxValue)
            {
                throw new InvalidOperationException("This picture is too large for a GIMP file of this kind (4 GB).");
            }

            // Restores the write position after patching, so later writes continue at the end of
            // the stream.
            long position = _stream.Position;
            _stream.Position = at;
            U32((uint)target);
            _stream.Position = position;
        }

        public void Dispose() => _stream.Dispose();
    }
}
