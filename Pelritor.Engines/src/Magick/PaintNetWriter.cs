/*
 * Turns an ImageMagick image, or a layered PSD/PSB read through ImageMagick, into a .pdn file.
 * Layers are first brought to full-canvas straight BGRA buffers, each with a name, visibility,
 * opacity and blend mode. Write then checks the size and composes the visible layers into a base64
 * PNG thumbnail for the XML header. It emits a hand-built object graph through the nested
 * Serializer, then each layer's pixel chunks in the same order as the graph's layer list, which is
 * the order the deferred memory blocks are filled in. Serializer shares one id counter between
 * objects, libraries and strings, and writes referenced objects breadth first from a queue.
 */
namespace Pelritor.Engines.Magick;

/// <summary>
/// Paint.NET's <c>.pdn</c>, written from scratch. The file holds, in order:
/// <list type="bullet">
/// <item>the magic <c>PDN3</c>;</item>
/// <item>a three-byte little-endian length, then an XML header with the size, the layer count and a PNG thumbnail;</item>
/// <item>the bytes <c>0x00 0x01</c>;</item>
/// <item>one .NET binary serialization stream describing the document and its layers;</item>
/// <item>each layer's BGRA pixels in gzipped chunks.</item>
/// </list>
/// The object graph follows the classes of Paint.NET 4.21. Each layer's
/// <c>MemoryBlock</c> is marked deferred, so its pixels come from the chunks that
/// follow the stream.
/// </summary>
internal static class PaintNetWriter
{
    /// <summary>
    /// Document splits this on dots into the four System.Version fields, so it must stay four
    /// integers; it is also written as the header's savedWithVersion.
    /// </summary>
    private const string SavedWith = "4.21.6589.7045";
    /// <summary>
    /// Assembly names written as BinaryLibrary records; each distinct name is written once and
    /// afterwards referred to by its id.
    /// </summary>
    private const string DataLibrary = "PaintDotNet.Data, Version=4.21.6589.7045, Culture=neutral, PublicKeyToken=null";
    private const string CoreLibrary = "PaintDotNet.Core, Version=4.21.6589.7045, Culture=neutral, PublicKeyToken=null";
    /// <summary>
    /// Element type of the metadata arrays; both arrays are empty, so only this name is written for
    /// them.
    /// </summary>
    private const string StringPairs = "System.Collections.Generic.KeyValuePair`2[[System.String, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089],"
        + "[System.String, mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089]]";
    /// <summary>
    /// Uncompressed bytes per gzip chunk, also written ahead of each layer's chunks: 262,144 bytes,
    /// or 65,536 pixels.
    /// </summary>
    private const int ChunkSize = 256 * 1024;
    /// <summary>
    /// Longest side of the thumbnail; pictures no larger keep their own size.
    /// </summary>
    private const int ThumbnailSide = 256;

    /// <summary>At most this on a side — a limit of Paint.NET itself.</summary>
    public const int MaxSide = 65535;

    /// <summary>One flat master in a single-layer picture.</summary>
    public static void Write(ImageMagick.IMagickImage<byte> image, string path)
    {
        Write(path, (int)image.Width, (int)image.Height,
            [new("Background", ToBgra(image))]);
    }

    /// <summary>
    /// A Photoshop document as a layered Paint.NET picture: its layers in order with
    /// their names, visibility, opacity and blend mode, and the visible layers
    /// flattened into the thumbnail.
    /// </summary>
    public static IReadOnlyList<string> SaveLayered(
        Pelritor.Core.Conversion.ConversionStep step, IProgress<double>? progress, CancellationToken ct)
    {
        var (width, height, layers) = ReadPsdLayers(step, ct);
        // The ImageMagick compose operator becomes a blend mode here; operators BlendOf does not
        // list fall back to Normal.
        var pdn = layers.Select(l => new Layer(
            l.Name, l.Bgra, l.Visible, l.Opacity, BlendOf(l.Compose))).ToList();
        progress?.Report(0.6);
        var output = step.Output.Allocate("pdn");
        // With no output allocated nothing is written and an empty list is returned.
        if (output is null)
            return [];
        Write(output, width, height, pdn);
        progress?.Report(1);
        return [output];
    }

    /// <summary>
    /// Returns the canvas size and one full-canvas layer per ImageMagick layer image in collection
    /// order, named from the file's own layer records when their count matches.
    /// </summary>
    internal static (int Width, int Height, List<PaintNet.PsdLayer> Layers) ReadPsdLayers(
        Pelritor.Core.Conversion.ConversionStep step, CancellationToken ct)
    {
        // The reader format is chosen from step.From: psb for PSB, otherwise PSD.
        using var stack = new ImageMagick.MagickImageCollection();
        stack.Read(step.InputPath, new ImageMagick.MagickReadSettings
        {
            Format = step.From == "psb" ? ImageMagick.MagickFormat.Psb : ImageMagick.MagickFormat.Psd,
        });
        // The flattened image 0 gives the canvas size.
        var width = (int)stack[0].Width;
        var height = (int)stack[0].Height;
        List<PsdLayerRecords.Record>? records;
        // Names come from a separate parse of the raw file; a null result or a count that differs
        // from the layer images drops all of them, and each layer then falls back to PsdLayerName.
        using (var file = File.OpenRead(step.InputPath))
            records = PsdLayerRecords.Read(file, step.From == "psb");
        // Index 1.. — the composited picture ImageMagick carries as image 0 is the
        // flattened result, whereas 1.. are the psd:* layer images in stack order.
        if (records?.Count != stack.Count - 1)
            records = null;
        var layers = new List<PaintNet.PsdLayer>();
        for (var i = 1; i < stack.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            layers.Add(FromPsdLayer(stack[i], width, height, records?[i - 1].Name));
        }
        // A file with no layer images yields a single visible, fully opaque Background layer taken
        // from the flattened image.
        if (layers.Count == 0)
            layers.Add(new("Background", ToBgra(stack[0]), true, 255, ImageMagick.CompositeOperator.Over));
        return (width, height, layers);
    }

    /// <summary>
    /// One of ImageMagick's own psd layers as a full-canvas layer: its opacity taken
    /// back out of the alpha, and its pixels placed at its page offset within the canvas.
    /// </summary>
    private static PaintNet.PsdLayer FromPsdLayer(
        ImageMagick.IMagickImage<byte> image, int width, int height,
        string? name)
    {
        // The opacity comes from the psd:layer.opacity artifact, 255 when it is missing or
        // unparsable.
        byte opacity = byte.TryParse(image.GetArtifact("psd:layer.opacity"), out var o) ? o : (byte)255;
        var bgra = ToBgra(image);
        // The alpha here has the layer opacity multiplied in, and dividing it back out with
        // rounding restores the layer's own alpha. For opacity 128, alpha 64 gives (64·255 + 64) /
        // 128 = 128, and alpha 200 gives 398, capped at 255. Opacities 0 and 255 skip this, which
        // also keeps the division away from zero.
        if (opacity > 0 && opacity < 255)
        {
            for (var i = 3; i < bgra.Length; i += 4)
                bgra[i] = (byte)Math.Min(255, (bgra[i] * 255 + opacity / 2) / opacity);
        }

        // The layer is copied into a transparent canvas-sized buffer, clipped on all four sides.
        var canvas = new byte[width * height * 4];
        var w = (int)image.Width;
        var h = (int)image.Height;
        var (x, y) = (image.Page.X, image.Page.Y);
        // x0..x1 is the span of source columns that lands inside the canvas. On a 100-wide canvas,
        // a 50-wide layer at x = -10 copies columns 10..49 to canvas 0..39; at x = 80 it copies
        // columns 0..19 to 80..99.
        var x0 = Math.Max(0, -x);
        var x1 = Math.Min(w, width - x);
        if (x1 > x0)
        {
            // Rows above the canvas are skipped by starting at -y, and rows past the bottom end
            // the loop; a layer wholly outside copies nothing and stays transparent.
            for (var sy = Math.Max(0, -y); sy < h && y + sy < height; sy++)
                Array.Copy(bgra, (sy * w + x0) * 4,
                    canvas, ((y + sy) * width + x + x0) * 4, (x1 - x0) * 4);
        }

        // Compose operator No is taken as a hidden layer: Visible becomes false and the operator
        // is replaced by Over, which BlendOf maps to Normal.
        var blend = image.Compose != ImageMagick.CompositeOperator.No;
        return new(name ?? PsdLayerName(image), canvas, blend,
            opacity, blend ? image.Compose : ImageMagick.CompositeOperator.Over);
    }

    private static PaintNet.BlendMode BlendOf(ImageMagick.CompositeOperator compose) => compose switch
    {
        ImageMagick.CompositeOperator.Multiply => PaintNet.BlendMode.Multiply,
        ImageMagick.CompositeOperator.LinearDodge => PaintNet.BlendMode.Additive,
        ImageMagick.CompositeOperator.ColorBurn => PaintNet.BlendMode.ColorBurn,
        ImageMagick.CompositeOperator.ColorDodge => PaintNet.BlendMode.ColorDodge,
        ImageMagick.CompositeOperator.Overlay => PaintNet.BlendMode.Overlay,
        ImageMagick.CompositeOperator.Difference => PaintNet.BlendMode.Difference,
        ImageMagick.CompositeOperator.Lighten => PaintNet.BlendMode.Lighten,
        ImageMagick.CompositeOperator.Darken => PaintNet.BlendMode.Darken,
        ImageMagick.CompositeOperator.Screen => PaintNet.BlendMode.Screen,
        _ => PaintNet.BlendMode.Normal,
    };

    /// <summary>
    /// An ImageMagick layer's name: the UTF-16 name of its <c>luni</c> block when it
    /// has one, else its label, else "Layer".
    /// </summary>
    internal static string PsdLayerName(ImageMagick.IMagickImage<byte> image)
    {
        // The profile is a run of blocks, each with a 12-byte header of four skipped bytes, a
        // four-character key and a big-endian length, followed by that many bytes.
        var profile = image.GetProfile("psd:additional-info");
        var blocks = profile?.ToByteArray();
        int i = 0;
        while (blocks != null && i + 12 <= blocks.Length)
        {
            var key = System.Text.Encoding.ASCII.GetString(blocks, i + 4, 4);
            // The length is capped at int.MaxValue before the cast so it can't turn negative; a
            // block running past the end stops the scan.
            var length = (int)Math.Min(System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(blocks.AsSpan(i + 8)), int.MaxValue);
            i += 12;
            if (length > blocks.Length - i)
                break;
            // A luni block starts with a big-endian count of UTF-16 units, used only if that many
            // units fit: a 12-byte block holds at most (12 - 4) / 2 = 4 units. Trailing NULs are
            // trimmed.
            if (key == "luni" && length >= 4)
            {
                var count = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(blocks.AsSpan(i));
                if ((ulong)count <= ((uint)length - 4) / 2)
                    return System.Text.Encoding.BigEndianUnicode.GetString(blocks, i + 4, (int)count * 2)
                        .TrimEnd('\0');
            }
            // Other blocks, and luni blocks whose count doesn't fit, are skipped by their length.
            i += length;
        }
        return string.IsNullOrEmpty(image.Label) ? "Layer" : image.Label;
    }

    /// <summary>Four BGRA bytes per pixel, top and left first, alpha straight.</summary>
    public static byte[] ToBgra(ImageMagick.IMagickImage<byte> image)
    {
        // Works on a clone so the caller's image keeps its colour space and type.
        using var clone = image.Clone();
        if (clone.ColorSpace != ImageMagick.ColorSpace.sRGB)
            clone.TransformColorSpace(ImageMagick.ColorProfiles.SRGB);
        // Forcing TrueColorAlpha gives every image an alpha channel, so grey or opaque input still
        // maps to exactly four bytes per pixel.
        clone.ColorType = ImageMagick.ColorType.TrueColorAlpha;
        using var pixels = clone.GetPixelsUnsafe();
        return pixels.ToByteArray(ImageMagick.PixelMapping.BGRA);
    }

    public static void Write(string path, int width, int height, IReadOnlyList<Layer> layers)
    {
        // Checked before the file is created, so a picture out of range leaves no file behind.
        if (width is < 1 or > MaxSide || height is < 1 or > MaxSide)
            throw new InvalidOperationException(
                $"Paint.NET opens pictures of at most {MaxSide:N0} pixels on a side; this one is {width:N0} × {height:N0}.");
        // Each layer must match the canvas byte for byte, since every memory block in the graph
        // claims width·height·4 bytes.
        if (layers.Count == 0 || layers.Any(l => l.Bgra.Length != width * height * 4))
            throw new ArgumentException("Every layer must cover the canvas.", nameof(layers));

        using var file = File.Create(path);
        // The thumbnail comes first because its base64 text sits inside the header, whose length
        // is written ahead of it; base64 has no characters that need XML escaping.
        var thumbnail = Thumbnail(width, height, layers);
        var header = System.Text.Encoding.UTF8.GetBytes(
            $"<pdnImage width=\"{width}\" height=\"{height}\" layers=\"{layers.Count}\" savedWithVersion=\"{SavedWith}\">" +
            $"<custom><thumb png=\"{thumbnail}\" /></custom></pdnImage>");
        file.Write("PDN3"u8);
        // The header length as three little-endian bytes: a header of 0x012345 bytes is written 45
        // 23 01.
        file.Write([(byte)header.Length, (byte)(header.Length >> 8), (byte)(header.Length >> 16)]);
        file.Write(header);
        file.Write([0x00, 0x01]);
        // The graph lists layers in list order, and the deferred pixel chunks follow in that same
        // order.
        new Serializer(file).Write(Document(width, height, layers));
        foreach (var layer in layers)
            WritePixels(file, layer.Bgra);
    }

    private static string Thumbnail(int width, int height, IReadOnlyList<Layer> layers)
    {
        // A zeroed, fully transparent raster onto which each visible layer is blended in turn with
        // its opacity and blend mode.
        var raster = new byte[width * height * 4];
        foreach (var layer in layers.Where(l => l.Visible))
            PaintNet.Blend(raster, layer.Bgra, layer.Opacity, layer.Blend);

        using var sheet = new ImageMagick.MagickImage();
        sheet.ReadPixels(raster, new ImageMagick.PixelReadSettings(
            (uint)width, (uint)height, ImageMagick.StorageType.Char, ImageMagick.PixelMapping.BGRA));
        // Only pictures larger than 256 on a side are shrunk; a one-number MagickGeometry fits the
        // picture within 256 × 256, keeping its aspect ratio.
        if (Math.Max(width, height) > ThumbnailSide)
            sheet.Thumbnail(new ImageMagick.MagickGeometry((uint)ThumbnailSide));
        return Convert.ToBase64String(sheet.ToByteArray(ImageMagick.MagickFormat.Png));
    }

    /// <summary>
    /// One layer's pixels: a zero byte and the chunk size, then for each chunk of at
    /// most <see cref="ChunkSize"/> bytes its index, its compressed length and its own
    /// gzip stream; numbers big-endian.
    /// </summary>
    private static void WritePixels(Stream file, byte[] bgra)
    {
        file.WriteByte(0);
        WriteUInt32(file, ChunkSize);
        using var compressed = new MemoryStream();
        // The bound is compared as long so tile·ChunkSize can't overflow. A 1000 × 1000 layer of
        // 4,000,000 bytes gives 16 chunks, the last of 4,000,000 - 15·262,144 = 67,840 bytes.
        for (int tile = 0; tile * (long)ChunkSize < bgra.Length; tile++)
        {
            var offset = tile * ChunkSize;
            // One buffer serves every chunk: it is cleared each time, leaveOpen keeps it alive,
            // and the gzip stream is disposed before the length is read, so the gzip trailer is
            // counted.
            compressed.SetLength(0);
            using (var gzip = new System.IO.Compression.GZipStream(compressed, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
                gzip.Write(bgra, offset, Math.Min(ChunkSize, bgra.Length - offset));
            WriteUInt32(file, (uint)tile);
            WriteUInt32(file, (uint)compressed.Length);
            compressed.WriteTo(file);
        }
    }

    private static void WriteUInt32(Stream stream, uint value)
    {
        // Big-endian, as the pixel section needs, unlike the little-endian integers BinaryWriter
        // puts into the serialization stream.
        Span<byte> bytes = stackalloc byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
        stream.Write(bytes);
    }

    /// <summary>
    /// Builds Document, then LayerList, then an object array of BitmapLayers, each holding
    /// properties, a Surface over a deferred MemoryBlock, and layer properties.
    /// </summary>
    private static Obj Document(int width, int height, IReadOnlyList<Layer> layers)
    {
        // One empty metadata array shared by every layer; the serializer gives it an id once, and
        // later layers refer to that id.
        var noMetadata = new EmptyArray(StringPairs);
        var document = new Obj("PaintDotNet.Document", DataLibrary);
        var list = new Obj("PaintDotNet.LayerList", DataLibrary);
        // Only the first layer is marked as the background layer.
        var items = new ObjectArray([.. layers.Select((layer, i) => BitmapLayer(layer, i == 0, width, height, noMetadata))]);
        list.Members.AddRange([
            new("parent", new Ref(document)),
            new("ArrayList+_items", new Ref(items)),
            new("ArrayList+_size", layers.Count),
            new("ArrayList+_version", layers.Count),
        ]);
        var savedWith = new Obj("System.Version", null);
        // SavedWith gives 4, 21, 6589 and 7045 for the four version fields; a string without four
        // numeric parts would throw here.
        var parts = SavedWith.Split('.').Select(int.Parse).ToArray();
        savedWith.Members.AddRange([
            new("_Major", parts[0]),
            new("_Minor", parts[1]),
            new("_Build", parts[2]),
            new("_Revision", parts[3]),
        ]);
        document.Members.AddRange([
            new("isDisposed", false),
            new("layers", new Ref(list)),
            new("width", width),
            new("height", height),
            new("savedWith", new Ref(savedWith)),
            new("userMetadataItems", new Ref(new EmptyArray(StringPairs))),
        ]);
        return document;
    }

    private static Obj BitmapLayer(Layer layer, bool background, int width, int height,
        EmptyArray noMetadata)
    {
        // The class name is built from the enum name, so Multiply gives
        // PaintDotNet.UserBlendOps+MultiplyBlendOp; each enum name has to match such a class.
        var blend = new Obj($"PaintDotNet.UserBlendOps+{layer.Blend}BlendOp", DataLibrary);
        var properties = new Obj("PaintDotNet.BitmapLayer+BitmapLayerProperties", DataLibrary);
        properties.Members.Add(new("blendOp", new Ref(blend)));
        var memory = new Obj("PaintDotNet.MemoryBlock", CoreLibrary);
        memory.Members.AddRange([
            new("length64", (long)width * height * 4),
            new("hasParent", false),
            new("deferred", true),
        ]);
        var surface = new Obj("PaintDotNet.Surface", CoreLibrary);
        surface.Members.AddRange([
            new("width", width),
            new("height", height),
            new("stride", width * 4),
            new("scan0", new Ref(memory)),
        ]);
        // An inline value, not a Ref, so the serializer writes it in place inside the layer
        // properties record.
        var mode = new Obj("PaintDotNet.LayerBlendMode", DataLibrary);
        mode.Members.Add(new("value__", (int)layer.Blend));
        var layerProperties = new Obj("PaintDotNet.Layer+LayerProperties", DataLibrary);
        layerProperties.Members.AddRange([
            new("name", layer.Name),
            new("userMetadataItems", new Ref(noMetadata)),
            new("visible", layer.Visible),
            new("isBackground", background),
            new("opacity", layer.Opacity),
            new("blendMode", mode),
        ]);
        var target = new Obj("PaintDotNet.BitmapLayer", DataLibrary);
        target.Members.AddRange([
            new("properties", new Ref(properties)),
            new("surface", new Ref(surface)),
            new("Layer+isDisposed", false),
            new("Layer+width", width),
            new("Layer+height", height),
            new("Layer+properties", new Ref(layerProperties)),
        ]);
        return target;
    }

    /// <param name="Bgra">four BGRA bytes per pixel, top and left first</param>
    internal sealed record Layer(string Name, byte[] Bgra, bool Visible = true,
        byte Opacity = 255, PaintNet.BlendMode Blend = PaintNet.BlendMode.Normal);

    /// <summary>One object graph node. <see cref="Obj"/> has no library when its type is a system type.</summary>
    private sealed class Obj(string type, string? library)
    {
        public string Type { get; } = type;
        public string? Library { get; } = library;
        /// <summary>
        /// Members in write order; each value is a bool, byte, int, long, string, an Obj written
        /// inline, or a Ref.
        /// </summary>
        public List<Member> Members { get; } = [];
    }

    private sealed record Member(string Name, object Value);

    /// <summary>
    /// A member holding a Ref is written as the target's id; the target itself is queued and
    /// written later at top level.
    /// </summary>
    private sealed record Ref(object Target);

    /// <summary>
    /// Elements are written as references, so each must be a node the serializer can write: Obj,
    /// ObjectArray or EmptyArray.
    /// </summary>
    private sealed record ObjectArray(object[] Items);

    /// <summary>
    /// A zero-length array whose element type is a system class name.
    /// </summary>
    private sealed record EmptyArray(string ElementType);

    /// <summary>
    /// A writer of the .NET binary serialization format: objects are written breadth
    /// first, each class's metadata once and reused by later objects of the same
    /// shape, and references are given ids as they are first met.
    /// </summary>
    private sealed class Serializer
    {
        private readonly BinaryWriter _writer;
        private readonly Queue<object> _queue;
        /// <summary>
        /// Keyed by reference, so records that are equal by value, such as two
        /// EmptyArray(StringPairs), stay separate objects.
        /// </summary>
        private readonly Dictionary<object, int> _ids;
        private readonly Dictionary<string, int> _libraries;
        /// <summary>
        /// Maps a metadata key to the id of the first object that carried it; ClassWithId records
        /// point to that id.
        /// </summary>
        private readonly Dictionary<string, int> _metadata;
        /// <summary>
        /// One counter for objects, libraries, strings and inline objects, so no id is handed out
        /// twice.
        /// </summary>
        private int _next;

        public Serializer(Stream stream)
        {
            _writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
            _queue = new Queue<object>();
            _ids = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
            _libraries = [];
            _metadata = [];
            _next = 1;
        }

        public void Write(Obj root)
        {
            // The root takes id 1 before anything else, matching the root id in the header.
            Id(root);
            _writer.Write((byte)0); // SerializedStreamHeader
            // Header fields: root id 1, header id -1, format version 1.0.
            _writer.Write(1);
            _writer.Write(-1);
            _writer.Write(1);
            _writer.Write(0);
            _queue.Enqueue(root);
            // Breadth first: each dequeued node may queue targets it refers to for the first time,
            // and the loop ends when no new ones appear.
            while (_queue.TryDequeue(out var item))
            {
                switch (item)
                {
                    case Obj obj:
                        WriteObject(obj, _ids[obj]);
                        break;
                    case ObjectArray array:
                        _writer.Write((byte)16); // ArraySingleObject
                        _writer.Write(_ids[array]);
                        _writer.Write(array.Items.Length);
                        // Each element becomes a MemberReference; elements seen for the first time
                        // are queued behind the nodes already waiting.
                        foreach (var element in array.Items)
                            WriteReference(element);
                        break;
                    case EmptyArray array:
                        _writer.Write((byte)7); // BinaryArray
                        _writer.Write(_ids[array]);
                        // Binary array type, rank 1 and length 0, then element type SystemClass
                        // with its name; no elements follow.
                        _writer.Write((byte)0); // single-dimensional
                        _writer.Write(1);
                        _writer.Write(0);
                        _writer.Write((byte)3); // SystemClass
                        _writer.Write(array.ElementType);
                        break;
                }
            }
            _writer.Write((byte)11); // MessageEnd
            _writer.Flush();
        }

        private int Id(object target)
        {
            // The same object keeps the same id; a new object takes the next counter value.
            if (!_ids.TryGetValue(target, out var id))
                _ids[target] = id = _next++;
            return id;
        }

        private void WriteReference(object target)
        {
            // A target met for the first time gets an id now and is written when dequeued; later
            // references reuse that id.
            if (!_ids.ContainsKey(target))
            {
                Id(target);
                _queue.Enqueue(target);
            }
            _writer.Write((byte)9); // MemberReference
            _writer.Write(_ids[target]);
        }

        /// <summary>
        /// Writes the library record straight into the stream on first use, so callers must do this
        /// before starting any record that names the id.
        /// </summary>
        private int Library(string name)
        {
            if (_libraries.TryGetValue(name, out var id))
                return id;
            _libraries[name] = id = _next++;
            _writer.Write((byte)12); // BinaryLibrary
            _writer.Write(id);
            _writer.Write(name);
            return id;
        }

        private void WriteObject(Obj obj, int id)
        {
            var types = obj.Members.Select(m => MemberType(m.Value)).ToList();
            // Every library this record needs, its own and those of its class-typed members, is
            // written first, because a library record can't sit in the middle of a class record.
            foreach (var library in types.Select(t => t.Library).Append(obj.Library).OfType<string>())
                Library(library);
            // Records with the same type name and the same member types, infos and libraries share
            // metadata, so a second BitmapLayer is written as ClassWithId pointing to the first.
            var metadata = obj.Type + "|" + string.Join("|", types.Select(t => $"{t.Type}:{t.Value}:{t.Library}"));
            if (_metadata.TryGetValue(metadata, out var metadataId))
            {
                _writer.Write((byte)1); // ClassWithId
                _writer.Write(id);
                _writer.Write(metadataId);
            }
            else
            {
                _metadata[metadata] = id;
                _writer.Write(obj.Library is null
                    ? (byte)4  // SystemClassWithMembersAndTypes
                    : (byte)5); // ClassWithMembersAndTypes
                _writer.Write(id);
                _writer.Write(obj.Type);
                _writer.Write(obj.Members.Count);
                foreach (var member in obj.Members)
                    _writer.Write(member.Name);
                foreach (var (type, _, _) in types)
                    _writer.Write(type);
                // Additional info: a type code for primitives, the class name for system classes,
                // and the class name plus library id for classes; strings and object arrays have
                // none.
                foreach (var (type, value, library) in types)
                    switch (type)
                    {
                        case 0: _writer.Write((byte)value!); break;
                        case 3: _writer.Write((string)value!); break;
                        case 4: _writer.Write((string)value!); _writer.Write(_libraries[library!]); break;
                    }
                // A class record ends with its library id; system classes have none.
                if (obj.Library is not null)
                    _writer.Write(_libraries[obj.Library]);
            }
            // Values follow in member order: primitives raw and little-endian, strings as records
            // of their own, inline objects as nested records, and references as ids.
            foreach (var member in obj.Members)
                switch (member.Value)
                {
                    case bool b: _writer.Write(b); break;
                    case byte b: _writer.Write(b); break;
                    case int i: _writer.Write(i); break;
                    case long l: _writer.Write(l); break;
                    case string s:
                        _writer.Write((byte)6); // BinaryObjectString
                        // Each string takes a fresh id, so the same text written twice becomes two
                        // records.
                        _writer.Write(_next++);
                        _writer.Write(s);
                        break;
                    // An inline object takes the negation of a counter value, so its id can't
                    // match a positive top-level id.
                    case Obj o: WriteObject(o, -_next++); break;
                    case Ref reference: WriteReference(reference.Target); break;
                }
        }

        /// <summary>
        /// A member's binary type (0 primitive, 1 string, 3 system class, 4 class,
        /// 5 object array), its additional info and the library of a class.
        /// </summary>
        private static (byte Type, object? Value, string? Library) MemberType(object value) => value switch
        {
            bool => (0, (byte)1, null),
            byte => (0, (byte)2, null),
            int => (0, (byte)8, null),
            long => (0, (byte)9, null),
            string => (1, null, null),
            Obj { Library: null } o => (3, o.Type, null),
            Obj { Library: not null } o => (4, o.Type, o.Library),
            Ref { Target: Obj { Library: null } o } => (3, o.Type, null),
            Ref { Target: Obj { Library: not null } o } => (4, o.Type, o.Library),
            Ref { Target: ObjectArray } => (5, null, null),
            Ref { Target: EmptyArray a } => (3, a.ElementType + "[]", null),
            _ => throw new NotSupportedException(value.GetType().Name),
        };
    }
}
