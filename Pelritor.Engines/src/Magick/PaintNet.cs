/*
 * Reads a layered .pdn document in two stages over one stream. First the serialized object graph,
 * decoded as records, gives the canvas size and each layer's name, visibility, opacity, blend mode
 * and declared pixel figures. Then the chunked pixel data that follows is read layer by layer,
 * lazily, as the caller enumerates. Sizes are checked before any pixel is decompressed, and every
 * malformed part ends in the one InvalidDataException message. The layers are either blended in
 * order onto a BGRA canvas or handed to ImageMagick as PSD layers behind that composite, after
 * which each written layer record's flags byte is rewritten to match the layer's visibility.
 */
using ImageMagick;
using System.Buffers.Binary;
using System.Formats.Nrbf;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Text;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;

namespace Pelritor.Engines.Magick;

/// <summary>
/// Paint.NET's own .pdn document, read from its serialized object stream with the BCL's
/// NRBF decoder and from Paint.NET's chunked pixel data: a picture opens as layers, each one
/// keeping its name, visibility, opacity and blend mode. Layered Photoshop output writes every
/// one of the document's layers into one .psd or .psb; flattened output blends the layers and
/// writes one picture. A document that lacks any part this reader expects is refused.
/// </summary>
internal static class PaintNet
{
    /// <summary>The most a .pdn may declare for its width and for its height.</summary>
    private const int MaxSide = 65535;

    /// <summary>The most layers a document may hold.</summary>
    private const int MaxLayers = 4096;

    /// <summary>The most a declared canvas may hold, judged before one pixel is decompressed.</summary>
    internal const long MaxPixels = 256L * 1024 * 1024;

    /// <summary>The most decompressed bytes one packed byte of chunk data may stand for.</summary>
    private const long MaxPackingRatio = 1100;

    /// <summary>The chunk size below which a layer's chunk count is limited.</summary>
    private const int MinChunkSize = 4096;

    /// <summary>The one error for any .pdn data this reader cannot take.</summary>
    private static readonly InvalidDataException Damaged = new("This Paint.NET file is damaged or of an unknown kind. Open it in Paint.NET and save it again.");

    /// <summary>A layer's mode, in the order the document stores them.</summary>
    internal enum BlendMode { Normal, Multiply, Additive, ColorBurn, ColorDodge, Reflect, Glow, Overlay, Difference, Negation, Lighten, Darken, Screen, Xor }

    /// <summary>One of the document's layers, its name, flags and pixels read for good.</summary>
    internal sealed record Layer(string Name, bool Visible, byte Opacity, BlendMode Blend, byte[] Bgra);

    /// <summary>The picture opened, its canvas size and its layers, the pixels read lazily.</summary>
    public static (int Width, int Height, IEnumerable<Layer> Layers) Open(string path)
    {
        // On success the stream is not disposed here: it goes with the lazy layer sequence, whose
        // enumeration closes it. Every failure path below closes it instead.
        var stream = File.OpenRead(path);
        try
        {
            // Only header, record and size checks run in this call; pixels are read later, during
            // enumeration, outside this try.
            return Open(stream);
        }
        // A picture whose object stream is short of the members it should have is not
        // one this route reads: refuse it as damaged, whatever fall-over the reading tripped.
        catch (Exception e) when (e is KeyNotFoundException or InvalidOperationException or InvalidCastException)
        {
            stream.Dispose();
            // The original exception is kept as the inner one, so the cause survives behind the
            // uniform message.
            throw new InvalidDataException(Damaged.Message, e);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    private static (int Width, int Height, IEnumerable<Layer> Layers) Open(FileStream stream)
    {
        // content is either the file stream itself or a gzip stream over it, left where the
        // decoder stopped, which is where ReadPixels expects the first layer's chunk data.
        var content = OpenDocument(stream, out var document);
        var width = document.GetInt32("width");
        var height = document.GetInt32("height");
        // Both sides must lie in 1..65535, so a zero or negative value read from the record is
        // refused before any multiplication.
        if (width is < 1 or > MaxSide || height is < 1 or > MaxSide) throw Damaged;

        var layers = Layers(document);
        // Zero layers still count as one canvas. Example: 4000 x 3000 with 3 layers gives
        // 36,000,000 pixels, under the 268,435,456 limit. Because this total is capped, width *
        // height * 4 later fits in an int, at most about 1 GiB.
        var pixels = (long)width * height * Math.Max(1, layers.Count);
        if (pixels > MaxPixels) throw new InvalidDataException("This Paint.NET picture is too large to convert.");
        // A picture this small may still hide a compressed bomb - millions of pixels in next to
        // nothing. Where the document is not compressed as a whole, the pixels it declares may
        // stand for no more than MaxPackingRatio times what is left of the file.
        if (ReferenceEquals(content, stream) && pixels * 4 > (stream.Length - stream.Position) * MaxPackingRatio) throw Damaged;

        // Nothing is decompressed yet: ReadPixels is an iterator and runs only when the layers are
        // enumerated, in stored order.
        return (width, height, ReadPixels(stream, content, layers, width, height));
    }

    /// <summary>The picture blended flat - the document's layers laid together one over the other.</summary>
    public static MagickImage ReadFlattened(string path)
    {
        var (width, height, layers) = Open(path);
        // Starts all zero, fully transparent, so a layer at full opacity lands with its own colour
        // and alpha unchanged wherever the canvas is still empty.
        var canvas = new byte[width * height * 4];
        // Hidden layers are still read, because the next layer's data lies behind theirs in the
        // stream; each layer's buffer can be dropped once blended.
        foreach (var layer in layers)
            if (layer.Visible) Blend(canvas, layer.Bgra, layer.Opacity, layer.Blend);
        // The canvas holds straight (non-premultiplied) alpha, as Blend produces it.
        return FromBgra(canvas, width, height);
    }

    /// <summary>Whether the options leave the pixels as they are, so the document's own layers can be kept.</summary>
    public static bool KeepsLayers(ImageOptions options) => !options.EditsPicture && !options.ReworksPixels && options.MaxSizeMb <= 0 && options.MinSizeMb <= 0;

    /// <summary>
    /// Every one of the document's layers is written into one .psd or .psb - name, visibility,
    /// opacity and blend mode - so the layered editor opens the picture as Paint.NET had it.
    /// Paint.NET's own file stays untouched.
    /// </summary>
    public static IReadOnlyList<string> SaveLayered(ConversionStep step, IProgress<double>? progress, CancellationToken ct)
    {
        // The layers are enumerated only inside WritePsd, through Path, so the pixel stream is
        // read once, in order, while the PSD layers are built.
        var (width, height, layers) = Open(step.InputPath);
        // Shared by the iterator, which blends into it, and by the lambda, which WritePsd calls
        // only after it has drawn every layer.
        var canvas = new byte[width * height * 4];
        return WritePsd(step, width, height, Path(), () => canvas, progress);

        IEnumerable<PsdLayer> Path()
        {
            foreach (var layer in layers)
            {
                // Checked after each layer's pixels have been read and before they are blended or
                // handed on.
                ct.ThrowIfCancellationRequested();
                // The flattened picture is blended as the layers go by, so it is whole once
                // the last layer has been handed on.
                if (layer.Visible) Blend(canvas, layer.Bgra, layer.Opacity, layer.Blend);
                // Hidden layers still go into the Photoshop file, carrying their visibility; only
                // the composite leaves them out.
                yield return new PsdLayer(layer.Name, layer.Bgra, layer.Visible, layer.Opacity, ComposeOf(layer.Blend));
            }
        }
    }

    /// <summary>Writes flattened and per-layer Photoshop pictures left to right, the flattened one in front, and reports the progress.</summary>
    internal static IReadOnlyList<string> WritePsd(ConversionStep step, int width, int height, IEnumerable<PsdLayer> layers, Func<byte[]> merged, IProgress<double>? progress)
    {
        // Disposing the collection disposes the layer images and the composite inserted into it.
        using var document = new MagickImageCollection();
        // Each layer's visibility in order, for the file's layer records to be put right again
        // after the library has written them.
        var visible = new List<bool>();
        // Enumerating the layers here is what reads their pixels and, for SaveLayered, completes
        // the composite; merged must not be called before this loop ends.
        foreach (var layer in layers)
        {
            document.Add(ToPsdLayer(layer, width, height));
            visible.Add(layer.Visible);
        }
        // The composite goes first in the collection, ahead of every layer; the visible list holds
        // only the layers, so its indices match the written layer records, not this image.
        document.Insert(0, FromBgra(merged(), width, height));
        progress?.Report(.7);

        // Any target other than psb is written as PSD.
        var format = step.To == "psb" ? MagickFormat.Psb : MagickFormat.Psd;
        var path = step.Output.Allocate(step.To)!;
        // With no path allocated, nothing is written and an empty list is returned.
        if (path is null) return [];

        foreach (var image in document)
        {
            // Writes each layer's additional information blocks, its Unicode name among them.
            image.Settings.SetDefine(MagickFormat.Psd, "additional-info", "all");
            image.Settings.Compression = CompressionMethod.RLE;
            // Every .pdn layer covers the whole canvas, so each image is placed at the origin with
            // a page the size of the canvas.
            image.Page = new MagickGeometry(0, 0, (uint)width, (uint)height);
        }
        // The library chooses each record's flags byte; SetLayerFlags then rewrites those bytes in
        // the finished file, so it must run after this write and with the same psb choice as the
        // format.
        document.Write(path, format);
        SetLayerFlags(path, visible, format == MagickFormat.Psb);
        progress?.Report(1);
        return [path];
    }

    /// <summary>
    /// A Paint.NET picture starts with "PDN3" and a three-byte length of the header that
    /// follows; behind that header stands the serialized PaintDotNet.Document, either
    /// gzip-compressed together with the pixels or, after the marker 00 01, uncompressed.
    /// The object stream is read with the BCL's NRBF decoder, which builds no objects.
    /// </summary>
    private static Stream OpenDocument(Stream stream, out ClassRecord document)
    {
        // Seven bytes: the four-byte magic and the three-byte header length.
        Span<byte> header = stackalloc byte[7];
        if (stream.ReadAtLeast(header, 7, throwOnEndOfStream: false) < 7 || !header[..4].SequenceEqual("PDN3"u8)) throw Damaged;

        // Little-endian 24 bits, so at most 16,777,215 header bytes are skipped; the header's
        // contents are never read.
        var declared = header[4] | header[5] << 8 | header[6] << 16;
        // Seek returns the new position, which must leave room for the two marker bytes; a length
        // running past the end is refused here.
        if (stream.Seek(declared, SeekOrigin.Current) > stream.Length - 2) throw Damaged;

        Span<byte> mark = stackalloc byte[2];
        stream.ReadExactly(mark);
        Stream content;
        // 1F 8B is the gzip magic, so the marker itself opens the compressed member.
        if (mark[0] == 0x1F && mark[1] == 0x8B)
        {
            // Stepping back two bytes lets the gzip stream read its own header.
            stream.Seek(-2, SeekOrigin.Current);
            // leaveOpen keeps the file open when the gzip stream is disposed; ReadPixels disposes
            // both itself.
            content = new GZipStream(stream, CompressionMode.Decompress, leaveOpen: true);
        }
        else if (mark[0] == 0x00 && mark[1] == 0x01)
        {
            // Uncompressed: the object graph and the pixel chunks are read straight from the file.
            content = stream;
        }
        else
        {
            throw Damaged;
        }

        try
        {
            // The picture comes out as the records its layout put together - primitive values
            // a ClassRecord reads by name.
            document = NrbfDecoder.Decode(content, out _, new PayloadOptions(), leaveOpen: true) as ClassRecord ?? throw Damaged;
        }
        catch (Exception e) when (e is SerializationException or NotSupportedException or EndOfStreamException or DecoderFallbackException or FormatException)
        {
            // The decoder's failures on malformed input are reported with the same message as
            // every other refusal.
            throw new InvalidDataException(Damaged.Message, e);
        }

        // Only a root whose type name is exactly PaintDotNet.Document is accepted; the returned
        // stream is where the pixel data continues.
        return document.TypeName.FullName != "PaintDotNet.Document" ? throw Damaged : content;
    }

    private static List<(string Name, bool Visible, byte Opacity, BlendMode Blend, long Length, int Stride)> Layers(ClassRecord document)
    {
        // The layers member is an ArrayList record: a count and a backing array that may be longer
        // than the count.
        var list = document.GetClassRecord("layers") ?? throw Damaged;
        // Serialized members may carry the declaring class's prefix; either spelling is accepted,
        // and the value must be a stored int.
        var count = Member<int>(list, "ArrayList+_size", "_size");
        if (count is < 0 or > MaxLayers) throw Damaged;

        // The backing array allows null slots, which occur past the count; a null within the count
        // is refused below.
        var items = (list.GetSerializationRecord(MemberName(list, "ArrayList+_items", "_items")) as SZArrayRecord<SerializationRecord>)?.GetArray(allowNulls: true);
        // Example: a backing array of 8 with _size 3 yields three items; an array shorter than the
        // count is refused.
        if (items is null || items.Length < count) throw Damaged;

        var layers = new List<(string Name, bool Visible, byte Opacity, BlendMode Blend, long Length, int Stride)>(count);
        for (var index = 0; index < count; index++)
        {
            if (items[index] is not ClassRecord item) throw Damaged;
            // properties may also be stored under the Layer+ prefix.
            var properties = item.GetClassRecord(MemberName(item, "Layer+properties", "properties")) ?? throw Damaged;
            var surface = item.GetClassRecord("surface") ?? throw Damaged;
            // Only scan0's length64 is taken from this record; the pixels themselves come later
            // from the pixel stream.
            var chunks = surface.GetClassRecord("scan0") ?? throw Damaged;

            // A null name becomes empty. An absent or mistyped flag, opacity, length or stride
            // throws from the record accessors, and Open maps the exception kinds it filters on to
            // the damaged-file error.
            layers.Add((
                properties.GetString("name") ?? "",
                properties.GetBoolean("visible"),
                properties.GetByte("opacity"),
                BlendOf(item, properties),
                chunks.GetInt64("length64"),
                surface.GetInt32("stride")));
        }
        return layers;
    }

    /// <summary>A layer's mode - its own BlendMode, or the blend op class an older document names.</summary>
    private static BlendMode BlendOf(ClassRecord layer, ClassRecord properties)
    {
        // Newer documents store the mode on the properties record.
        if (properties.HasMember("blendMode"))
        {
            var value = properties.GetRawValue("blendMode");
            // The enum may arrive as a class record holding value__ or as a plain int; anything
            // else counts as 0, Normal.
            var declared = value is ClassRecord wrapped && wrapped.HasMember("value__") ? wrapped.GetInt32("value__") : value is int plain ? plain : 0;
            // Out-of-range numbers fall back to Normal rather than failing. Example: 13 is Xor, 14
            // becomes Normal.
            return Enum.IsDefined((BlendMode)declared) ? (BlendMode)declared : BlendMode.Normal;
        }

        // Otherwise the mode is taken from a blendOp object under the layer's unprefixed
        // properties member.
        if (layer.HasMember("properties") && layer.GetClassRecord("properties") is { } own && own.HasMember("blendOp") && own.GetClassRecord("blendOp") is { } op)
        {
            // The op's class name, less its "BlendOp" suffix, names the mode.
            var type = op.TypeName.FullName;
            // Nested class names use '+', so only the part after the last one is matched. Example:
            // 'Outer+MultiplyBlendOp' gives 'MultiplyBlendOp', then 'Multiply'.
            var separator = type.LastIndexOf('+');
            var full = separator < 0 ? type : type[(separator + 1)..];
            // The match is case-sensitive; a name with no matching member falls through to Normal.
            if (full.EndsWith("BlendOp", StringComparison.Ordinal) && Enum.TryParse(full[..^"BlendOp".Length], out BlendMode mode)) return mode;
        }

        return BlendMode.Normal;
    }

    /// <summary>
    /// Every layer's pixels, read in turn and judged against the figures its surface declared:
    /// a layer must be exactly the canvas's size, four bytes a pixel.
    /// </summary>
    private static IEnumerable<Layer> ReadPixels(Stream file, Stream data, List<(string, bool, byte, BlendMode, long Length, int Stride)> layers, int width, int height)
    {
        // Both streams are disposed when enumeration finishes or the enumerator is disposed early;
        // when data is the file itself, null is given so it is not disposed twice.
        using (file)
        using (ReferenceEquals(data, file) ? null : data)
        {
            // Layers are read strictly in stored order, since each one's chunk data follows the
            // previous one's in the stream.
            foreach (var (name, visible, opacity, blend, length, stride) in layers)
            {
                // Example: a 100 x 50 canvas requires length 20,000 and stride 400; a surface with
                // row padding or another size is refused.
                if (length != (long)width * height * 4 || stride != width * 4) throw Damaged;
                byte[] bgra;
                try
                {
                    // The cast cannot overflow: length equals width * height * 4, already capped
                    // near 1 GiB.
                    bgra = ReadLayer(data, (int)length);
                }
                catch (EndOfStreamException e)
                {
                    // A stream that ends mid-layer surfaces here as the damaged-file error.
                    throw new InvalidDataException(Damaged.Message, e);
                }

                yield return new Layer(name, visible, opacity, blend, bgra);
            }
        }
    }

    /// <summary>A layer's Paint.NET chunking: a compression flag and the chunk size, then each chunk's index, its stored size and its bytes.</summary>
    private static byte[] ReadLayer(Stream data, int length)
    {
        var bgra = new byte[length];
        // Flag byte 0 means compressed chunks and 1 raw chunks; end of stream gives -1 and is
        // refused too.
        var compressed = data.ReadByte() switch { 0 => true, 1 => false, _ => throw Damaged };
        var chunk = ReadUInt32(data);
        // A zero chunk size would divide by zero below.
        if (chunk == 0) throw Damaged;

        // Ceiling division in long arithmetic, since chunk is unsigned. Example: 4,000,000 bytes
        // in 65,536-byte chunks gives 62 chunks, the last covering 2,304 bytes.
        var chunks = (int)((length + chunk - 1) / chunk);
        // Tiny chunks are refused when they would make for more chunks than a layer of this
        // size needs.
        if (chunk < 4096 && chunks > Math.Max(64, length / 4096)) throw Damaged;

        // Chunks may arrive in any order, but each index only once; with the loop count fixed,
        // distinct indices cover the whole layer.
        var seen = new bool[chunks];
        for (var part = 0; part < chunks; part++)
        {
            var index = ReadUInt32(data);
            var size = ReadUInt32(data);
            if (index >= chunks || seen[index]) throw Damaged;
            seen[index] = true;

            // index is below chunks, so index * chunk stays under length and fits an int.
            var start = (int)(index * chunk);
            var target = bgra.AsSpan(start, (int)Math.Min((long)chunk, length - start));
            // A stored chunk may be at most a little larger than the bytes it unpacks to.
            if (size > (long)target.Length + target.Length / 8 + 1024) throw Damaged;
            ReadChunk(data, (int)size, compressed, target);
        }
        return bgra;
    }

    private static uint ReadUInt32(Stream data)
    {
        Span<byte> buffer = stackalloc byte[4];
        data.ReadExactly(buffer);
        // Chunk fields are big-endian, unlike the three-byte header length.
        return BinaryPrimitives.ReadUInt32BigEndian(buffer);
    }

    private static void ReadChunk(Stream data, int size, bool compressed, Span<byte> target)
    {
        if (!compressed)
        {
            // A raw chunk must be exactly its target's length.
            if (size != target.Length) throw Damaged;
            data.ReadExactly(target);
            return;
        }

        var packed = new byte[size];
        data.ReadExactly(packed);
        // Each compressed chunk is a gzip member of its own, decompressed from an in-memory copy
        // so it cannot read past its stored size.
        using var deflate = new GZipStream(new MemoryStream(packed), CompressionMode.Decompress);
        try
        {
            deflate.ReadExactly(target);
            // The chunk must decompress to exactly the target: short output ends in
            // EndOfStreamException, and any extra byte is refused.
            if (deflate.ReadByte() != -1) throw Damaged;
        }
        catch (EndOfStreamException e)
        {
            throw new InvalidDataException(Damaged.Message, e);
        }
    }

    /// <summary>Lays a layer over the canvas: source-over with the layer's opacity, the mode's colour used where layer and canvas overlap.</summary>
    internal static void Blend(byte[] canvas, byte[] layer, byte opacity, BlendMode mode)
    {
        // Both buffers are BGRA with straight alpha and of equal length; the layer's alpha is
        // first scaled by the layer opacity.
        for (var pixel = 0; pixel < canvas.Length; pixel += 4)
        {
            var source = Scale(layer[pixel + 3], opacity);
            if (source == 0) continue;
            var backdrop = canvas[pixel + 3];
            // both is the overlap coverage, onBackdrop the canvas seen alone and overSource the
            // layer seen alone; the three add up to the resulting alpha.
            var both = Scale(backdrop, source);
            var onBackdrop = backdrop - both;
            var overSource = source - both;
            // Example: backdrop 255 and source 128 give both 128, onBackdrop 127, overSource 0,
            // alpha 255. Alpha is at least source, so it is never zero here.
            var alpha = onBackdrop + source;
            for (var channel = 0; channel < 3; channel++)
            {
                var back = canvas[pixel + channel];
                var over = layer[pixel + channel];
                // The mode's colour counts only where the two overlap; over an empty canvas the
                // result is simply the layer's colour.
                var modes = both == 0 ? 0 : Function(mode, back, over);
                // A weighted average of the three parts, rounded by adding half the divisor,
                // divided back to straight alpha.
                canvas[pixel + channel] = (byte)((back * onBackdrop + over * overSource + modes * both + alpha / 2) / alpha);
            }
            canvas[pixel + 3] = (byte)alpha;
        }
    }

    /// <summary>v/255 * a/255, rounded, on the 0-255 scale.</summary>
    private static int Scale(int value, int alpha)
    {
        // Integer form of v * a / 255, rounded; the + binds tighter than >>. Example: Scale(255,
        // 255) = 255 and Scale(128, 128) = 64.
        var product = value * alpha + 128;
        return product + (product >> 8) >> 8;
    }

    /// <summary>The function each of the document's blend modes lays its colour by, per channel.</summary>
    private static int Function(BlendMode mode, int a, int b) => mode switch
    {
        BlendMode.Multiply => Scale(a, b),
        BlendMode.Additive => Math.Min(255, a + b),
        BlendMode.ColorBurn => b == 0 ? 0 : Math.Max(0, 255 - (255 - a) * 255 / b),
        BlendMode.ColorDodge => b == 255 ? 255 : Math.Min(255, a * 255 / (255 - b)),
        BlendMode.Reflect => b == 255 ? 255 : Math.Min(255, a * a / (255 - b)),
        BlendMode.Glow => a == 255 ? 255 : Math.Min(255, b * b / (255 - a)),
        BlendMode.Overlay => a < 128 ? Scale(2 * a, b) : 255 - Scale(2 * (255 - a), 255 - b),
        BlendMode.Difference => Math.Abs(a - b),
        BlendMode.Negation => 255 - Math.Abs(255 - a - b),
        BlendMode.Lighten => Math.Max(a, b),
        BlendMode.Darken => Math.Min(a, b),
        BlendMode.Screen => a + b - Scale(a, b),
        BlendMode.Xor => a ^ b,
        _ => b,
    };

    private static MagickImage FromBgra(byte[] bgra, int width, int height)
    {
        var image = new MagickImage();
        // StorageType.Char reads one byte per channel, in B, G, R, A order.
        image.ReadPixels(bgra, new PixelReadSettings((uint)width, (uint)height, StorageType.Char, PixelMapping.BGRA));
        return image;
    }

    /// <summary>One of a .pdn's layers as a PSD layer: its pixels with the opacity laid into the alpha, its name as an ASCII label and as a Unicode name block, and its blend mode.</summary>
    private static MagickImage ToPsdLayer(PsdLayer layer, int width, int height)
    {
        var bgra = layer.Bgra;
        if (layer.Opacity < 255)
        {
            // Copied before the alpha is scaled, so the record's own pixel array is left as it
            // was.
            bgra = (byte[])bgra.Clone();
            // Example: alpha 200 at opacity 128 is stored as 100.
            for (var pixel = 3; pixel < bgra.Length; pixel += 4) bgra[pixel] = (byte)Scale(bgra[pixel], layer.Opacity);
        }

        var image = FromBgra(bgra, width, height);
        // Example: 'Café ☕' becomes the label 'Cafe _'.
        image.Label = AsciiName(layer.Name);
        // The label holds ASCII only: the full name goes into the layer's additional
        // information as a Unicode name block.
        image.SetProfile(new ImageProfile("psd:additional-info", UnicodeName(layer.Name)));
        // The layer's opacity, given to the PSD writer as an artifact.
        if (layer.Opacity < 255) image.SetArtifact("psd:layer.opacity", layer.Opacity.ToString(CultureInfo.InvariantCulture));
        image.Compose = layer.Compose;
        return image;
    }

    /// <summary>One layer as it goes into the Photoshop file: its name, its pixels, its visibility, its opacity and its composite operator.</summary>
    internal sealed record PsdLayer(string Name, byte[] Bgra, bool Visible, byte Opacity, CompositeOperator Compose);

    /// <summary>The ImageMagick composite operator behind one .pdn mode; modes without a counterpart are written as Over.</summary>
    internal static CompositeOperator ComposeOf(BlendMode blend) => blend switch
    {
        BlendMode.Multiply => CompositeOperator.Multiply,
        BlendMode.Additive => CompositeOperator.LinearDodge,
        BlendMode.ColorBurn => CompositeOperator.ColorBurn,
        BlendMode.ColorDodge => CompositeOperator.ColorDodge,
        BlendMode.Overlay => CompositeOperator.Overlay,
        BlendMode.Difference => CompositeOperator.Difference,
        BlendMode.Lighten => CompositeOperator.Lighten,
        BlendMode.Darken => CompositeOperator.Darken,
        BlendMode.Screen => CompositeOperator.Screen,
        _ => CompositeOperator.Over,
    };

    /// <summary>Sets each layer record's flags byte to its visibility, whatever the library wrote there. Leaves the file as it is when its layer records do not match the layers given.</summary>
    internal static void SetLayerFlags(string path, IReadOnlyList<bool> visible, bool psb)
    {
        // Opened for read and write, since the same stream both locates the records and patches
        // them in place.
        using var stream = File.Open(path, FileMode.Open, FileAccess.ReadWrite);
        var records = PsdLayerRecords.Read(stream, psb);
        // An unparsed file, or a record count other than the layer count, which excludes the
        // composite, leaves the file untouched.
        if (records is null || records.Count != visible.Count) return;
        for (var i = 0; i < records.Count; i++)
        {
            // On or off, no other bits: visible on, every further flag off, transparency not protected.
            stream.Position = records[i].FlagsOffset;
            // 2 sets only bit 1, which in a PSD layer record marks the layer hidden; 0 clears
            // every flag.
            stream.WriteByte(visible[i] ? (byte)0 : (byte)2);
        }
    }

    /// <summary>An ASCII rendering of a name for a bounded field - diacritics dropped, every other character outside printable ASCII a placeholder, at most 250 characters, "Layer" when nothing is left.</summary>
    internal static string AsciiName(string name)
    {
        var ascii = new StringBuilder();
        // FormD splits accented letters into a base letter and a combining mark, so 'é' leaves 'e'
        // once the mark is skipped.
        var decomposed = name.Normalize(NormalizationForm.FormD);
        for (var i = 0; i < decomposed.Length; i++)
        {
            var c = decomposed[i];
            if (char.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Each remaining char is judged alone, so a surrogate pair becomes two underscores.
            ascii.Append(c is >= ' ' and <= '~' ? c : '_');
            if (ascii.Length == 250) break;
        }
        // An empty name, or one made only of marks, becomes 'Layer'.
        return ascii.Length == 0 ? "Layer" : ascii.ToString();
    }

    /// <summary>A PSD Unicode layer-name block: the "8BIM" "luni" header, the data size padded to four, the character count (at most 1000), the name itself in UTF-16BE.</summary>
    internal static byte[] UnicodeName(string name)
    {
        // Cut to 1000 UTF-16 code units, the count written below.
        if (name.Length > 1000) name = name[..1000];
        var utf16 = Encoding.BigEndianUnicode.GetBytes(name);
        // Four count bytes plus the name, rounded up to a multiple of four. Example: 'Sky' is 6
        // bytes of UTF-16, so size is 12 and the block is 24 bytes, the last two zero padding.
        var size = (4 + utf16.Length + 3) & ~3;
        var block = new byte[12 + size];
        "8BIMluni"u8.CopyTo(block);
        // The size leaves out the 12-byte signature, key and size header.
        BinaryPrimitives.WriteUInt32BigEndian(block.AsSpan(8), (uint)size);
        BinaryPrimitives.WriteUInt32BigEndian(block.AsSpan(12), (uint)name.Length);
        utf16.CopyTo(block, 16);
        return block;
    }

    /// <summary>A member may be stored under its declaring class's name or plainly: a member's name is whichever of the spellings the record holds.</summary>
    private static string MemberName(ClassRecord record, params string[] names) => names.FirstOrDefault(record.HasMember) ?? throw Damaged;
    /// <summary>
    /// The stored value must already be boxed as T; another primitive type, such as a long where an
    /// int is wanted, counts as damaged.
    /// </summary>
    private static T Member<T>(ClassRecord record, params string[] names) where T : struct => record.GetRawValue(MemberName(record, names)) is T value ? value : throw Damaged;
}
