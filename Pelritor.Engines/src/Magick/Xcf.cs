/*
 * Reads GIMP XCF files into a tree of layers, then either merges the visible layers into one BGRA
 * picture or turns the tree into full-canvas layers for the layered PSD and Paint.NET savers. Open
 * runs a Reader over the file in a fixed order: header, image properties, layer headers, a size
 * budget check, the tree built from item paths, and finally the tile data (raw, RLE or zlib) for
 * each layer as 8-bit BGRA. Merge builds a Merger, which first reduces pass-through groups and
 * plans a clip box for each layer, then composites the canvas one float RGBA row at a time while
 * tracking the row's colour space through XcfBlend. The two savers call Open, choose between split
 * layers and one merged layer by a pixel budget, and map GIMP mode ids onto their own blend modes.
 * Low-level read failures reach callers as InvalidDataException.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Threading;
using ImageMagick;
using Pelritor.Core.Conversion;
using CompressionMode = System.IO.Compression.CompressionMode;
using ZLibStream = System.IO.Compression.ZLibStream;

namespace Pelritor.Engines.Magick;

/// <summary>
/// GIMP's own file.  Reads the layer tree, merges it into one picture, or hands its layers
/// on one by one to the layered PSD and Paint.NET savers.
/// </summary>
internal static class Xcf
{
// ---- Limits -----------------------------------------------------------------

    public const int MaxSide = 1 << 19;

    /// <summary>
    /// Caps the number of layer pointers Read accepts: the check runs before each add, so at most
    /// 4096 pointers are kept and one more non-zero pointer throws.
    /// </summary>
    const int MaxLayers = 4096;

    /// <summary>The whole-merge cap: canvas pixels times visible layers.</summary>
    internal const long MaxMergeWork = 1L << 32;

    /// <summary>
    /// Layer names longer than this many bytes are cut by Text, at a UTF-8 character boundary.
    /// </summary>
    const int MaxNameBytes = 1024;

    /// <summary>
    /// 1 &lt;&lt; 28 is 268,435,456 pixels. It caps the canvas area in Read, the summed layer and
    /// mask pixels in CheckBudget, and canvas area times flat layer count in LayersOrMerged.
    /// </summary>
    internal const long MaxPixels = 1L << 28;

    /// <summary>
    /// Limits how many entries an item path may have, and so how deep groups can nest.
    /// </summary>
    const int MaxDepth = 64;
    /// <summary>
    /// Pixel data is stored in tiles of this side; tiles on the right and bottom edges are cut to
    /// the pixels that remain.
    /// </summary>
    const int Tile = 64;

    /// <summary>
    /// Property type ids in the image and layer property lists. Only these are read; any other
    /// property is skipped by seeking past its declared size.
    /// </summary>
    const uint PropEnd = 0;
    const uint PropColormap = 1;
    const uint PropFloatingSelection = 5;
    const uint PropOpacity = 6;
    const uint PropMode = 7;
    const uint PropVisible = 8;
    const uint PropApplyMask = 11;
    const uint PropOffsets = 15;
    const uint PropCompression = 17;
    const uint PropGroupItem = 29;
    const uint PropItemPath = 30;
    const uint PropFloatOpacity = 33;
    const uint PropCompositeMode = 35;
    const uint PropCompositeSpace = 36;
    const uint PropBlendSpace = 37;

    // Layer mode ids.
    const int LegacyNormalMode = 0;
    /// <summary>
    /// Legacy normal is turned into this id by NormalizeMode, and merged groups written to the
    /// savers fall back to it.
    /// </summary>
    const int NormalMode = 28;
    /// <summary>
    /// Marks a group whose children draw straight onto the backdrop rather than into a group buffer
    /// of their own.
    /// </summary>
    const int PassThroughMode = 61;

    /// <summary>Reads an XCF file.  Throws <see cref="InvalidDataException"/> when
    /// the file is damaged or not one GIMP wrote.</summary>
    public static Picture Open(string path)
    {
        // The stream is disposed once Read returns or throws, so Reader must finish all its reads,
        // pixels included, inside this block.
        using (var file = File.OpenRead(path))
        {
            try
            {
                return new Reader(file).Read();
            }
            catch (Exception e) when (e is EndOfStreamException
                                       or OverflowException
                                       or IndexOutOfRangeException
                                       or ArgumentOutOfRangeException)
            {
                // Truncation, overflowing casts and out-of-range indexing inside the decoders
                // become the one damaged-file message, with the original exception kept as the
                // inner one. An InvalidDataException thrown directly is not caught here and passes
                // through unchanged.
                throw new InvalidDataException(Damaged.Message, e);
            }
        }
    }

    /// <summary>
    /// One shared instance, thrown as "throw Damaged" from many places. Inflate compares against
    /// this instance by reference so it does not wrap it a second time.
    /// </summary>
    static readonly InvalidDataException Damaged = new(
        "This GIMP file is damaged or of an unknown kind. Open it in GIMP and save it again.");

    /// <summary>
    /// The visible layers merged into one picture.
    /// </summary>
    public static MagickImage ReadFlattened(string path, CancellationToken ct = default)
    {
        // Open returns every layer already decoded to BGRA, so the merge below reads no more from
        // the file.
        var picture = Open(path);
        var image = FromBgra(Merge(picture, picture.Layers, ct), picture.Width, picture.Height);
        // Grayscale pictures are still merged as colour BGRA; this only tells Magick to treat the
        // result as gray with alpha.
        if (picture.Grayscale) image.ColorType = ColorType.GrayscaleAlpha;
        return image;
    }

    // ---- The merge ----------------------------------------------------------------

    /// <summary>
    /// Merges <paramref name="layers"/> (top-first) into a canvas-sized BGRA buffer, one row at a time.
    /// </summary>
    internal static byte[] Merge(Picture picture, List<Layer> layers, CancellationToken ct = default)
    {
        // Read limits the canvas to MaxPixels, so width times height times 4 is at most 2^30 and
        // fits in an int.
        int width = picture.Width;
        var canvas = new byte[width * picture.Height * 4];

        // The Merger keys its plan by Layer reference, so the same layers list must be passed to
        // both the constructor and Draw.
        var m = new Merger(picture, layers);

        // One float RGBA row is reused for every y. It is cleared on each pass so each row starts
        // fully transparent.
        var row = new float[width * 4];
        for (int y = 0; y < picture.Height; y++)
        {
            ct.ThrowIfCancellationRequested();
            Array.Clear(row);

            // A cleared row counts as perceptual. Draw may convert the row to other spaces and
            // updates this variable to match.
            var space = XcfBlend.Space.Perceptual;

            // Depth 0 means nested groups take their scratch rows from GroupRow starting at index
            // 0.
            m.Draw(layers, y, row, ref space, 0);

            // Whatever space the last layer left the row in, it is brought back to perceptual
            // before quantising to bytes.
            XcfBlend.Convert(row, space, XcfBlend.Space.Perceptual);

            // Byte offset of the row in the canvas; for example width 100 and y 2 give 800.
            int at = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                // The row is RGBA; the canvas is stored BGRA.
                int i = x * 4;
                canvas[at + i] = ToByte(row[i + 2]);
                canvas[at + i + 1] = ToByte(row[i + 1]);
                canvas[at + i + 2] = ToByte(row[i]);
                canvas[at + i + 3] = ToByte(row[i + 3]);
            }
        }
        return canvas;
    }

    /// <summary>
    /// NaN becomes 0; any other value is clamped to [0,1], scaled and rounded half up, so 0.5 gives
    /// 128 and 1.2 gives 255.
    /// </summary>
    static byte ToByte(float value)
    {
        if (float.IsNaN(value)) return 0;
        return (byte)(Math.Clamp(value, 0f, 1f) * 255f + 0.5f);
    }

    /// <summary>
    /// Char storage with BGRA mapping reads the buffer as one byte per channel in blue, green, red,
    /// alpha order.
    /// </summary>
    static MagickImage FromBgra(byte[] bgra, int width, int height)
    {
        var image = new MagickImage();
        image.ReadPixels(bgra, new PixelReadSettings((uint)width, (uint)height, StorageType.Char, PixelMapping.BGRA));
        return image;
    }

    // ---- Canvas-sized layers --------------------------------------------------------

    /// <summary>
    /// Every layer as a full-canvas BGRA buffer, in draw order.  Groups whose look survives
    /// being taken apart are split into their children; the rest are merged into one layer.
    /// </summary>
    internal static List<FlatLayer> FlatLayers(Picture picture, CancellationToken ct = default)
    {
        // Walks the tree, which is kept bottom-first, so the list comes out bottom layer first.
        var flat = new List<FlatLayer>();
        // Top-level layers start with no name prefix, visible, at full opacity.
        Add(picture.Layers, "", true, 1f);
        return flat;

        // Visibility is ANDed and opacity multiplied down through groups, and names gain a "Group
        // / " prefix for each level.
        void Add(List<Layer> layers, string prefix, bool visible, float opacity)
        {
            foreach (var layer in layers)
            {
                ct.ThrowIfCancellationRequested();
                bool shown = visible && layer.Visible;
                var children = layer.Children;
                if (children != null)
                {
                    // A group whose children can stand alone is not emitted itself; its opacity is
                    // folded into each child instead.
                    if (KeepsLook(layer))
                    {
                        Add(children, prefix + layer.Name + " / ", shown, opacity * layer.Opacity);
                    }
                    else
                    {
                        // The clone keeps the children but takes a new Layer's default mode,
                        // opacity, visibility and mask, so Merge yields only the children's
                        // combined content. The group's own mask, opacity and mode are then
                        // applied or stored separately.
                        byte[] bgra = Merge(picture, [CloneWithoutPixels(layer)], ct);
                        ApplyMask(picture, layer, bgra);
                        // The savers have no pass-through mode, so a merged pass-through group is
                        // written as normal.
                        int mode = layer.Mode.Id == PassThroughMode ? NormalMode : layer.Mode.Id;
                        flat.Add(new FlatLayer(prefix + layer.Name, bgra, shown, opacity * layer.Opacity, mode));
                    }
                }
                else
                {
                    // A plain layer is placed on a zeroed canvas-sized buffer with its mask
                    // applied.
                    flat.Add(new FlatLayer(prefix + layer.Name, OnCanvas(picture, layer), shown, opacity * layer.Opacity, layer.Mode.Id));
                }
            }
        }
    }

    /// <summary>
    /// Mirrors the split decision in FlatLayers to count the buffers it would make, without
    /// allocating any. Invisible layers count too, because FlatLayers emits them.
    /// </summary>
    static long FlatCount(List<Layer> layers) =>
        layers.Sum(l => l.Children is { } children && KeepsLook(l) ? FlatCount(children) : 1L);

    /// <summary>The flat layers, or the merged picture alone when they'd take too much memory.</summary>
    static List<FlatLayer> LayersOrMerged(Picture picture, Func<byte[]> merged, CancellationToken ct)
    {
        // For example, a 4000 × 3000 canvas (12,000,000 pixels) with 23 flat layers gives
        // 276,000,000, which is above MaxPixels, so only a merged Background layer is returned.
        // Max(1, …) keeps the canvas-area check when there are no layers at all.
        if ((long)picture.Width * picture.Height * Math.Max(1L, FlatCount(picture.Layers)) > MaxPixels)
            return [new FlatLayer("Background", merged(), true, 1f, NormalMode)];
        return FlatLayers(picture, ct);
    }

    /// <summary>True when drawing the group's children one by one looks the same as drawing the group.</summary>
    static bool KeepsLook(Layer group)
    {
        // A group mask covers the children's combined result and cannot be handed to each child on
        // its own.
        if (group.Mask != null) return false;
        // Children of a pass-through group already draw onto the backdrop, so splitting them
        // changes nothing unless the group fades them.
        if (group.Mode.Id == PassThroughMode) return group.Opacity >= 1f;

        // Invisible children are ignored: they draw nothing in the merge either.
        var visible = group.Children!.Where(l => l.Visible).ToList();
        if (!IsNormalUnion(group.Mode) || !CanFlattenAll(visible)) return false;
        // A normal union group at full opacity draws its children exactly as if they had no group.
        if (group.Opacity >= 1f) return true;
        // With partial opacity, splitting keeps the look only when exactly one child is visible
        // and it is a plain layer, because then the group opacity just multiplies into that one
        // layer.
        return visible is [{ Children: null }];
    }

    internal static byte[] OnCanvas(Picture picture, Layer layer)
    {
        // Starts zeroed, so canvas areas the layer does not cover stay transparent.
        var canvas = new byte[picture.Width * picture.Height * 4];
        var bgra = layer.Bgra!;
        // left and right are the layer columns that fall inside the canvas. For example X = -10,
        // width 50 on a 30-wide canvas gives left 10 and right min(50, 40) = 40, so 30 columns are
        // copied to canvas x 0 to 29.
        int left = Math.Max(0, -layer.X);
        int right = (int)Math.Min(layer.Width, (long)picture.Width - layer.X);
        // Starts at the first layer row that lands at canvas row 0 or below, and stops at the
        // layer's or the canvas's bottom. right > left skips the whole copy when there is no
        // horizontal overlap.
        for (int y = Math.Max(0, -layer.Y); right > left && y < layer.Height && (long)layer.Y + y < picture.Height; y++)
        {
            Array.Copy(bgra, (y * layer.Width + left) * 4,
                canvas, ((layer.Y + y) * picture.Width + layer.X + left) * 4, (right - left) * 4);
        }
        // The mask is applied on the canvas buffer so its zero outside the layer box also holds
        // there.
        ApplyMask(picture, layer, canvas);
        return canvas;
    }

    /// <summary>
    /// Scales each canvas pixel's alpha by the mask value at the matching layer position. Canvas
    /// pixels outside the layer box get mask 0 and become fully transparent.
    /// </summary>
    static void ApplyMask(Picture picture, Layer layer, byte[] canvas)
    {
        var mask = layer.Mask;
        if (mask == null) return;

        for (int y = 0; y < picture.Height; y++)
        {
            for (int x = 0; x < picture.Width; x++)
            {
                int at = (y * picture.Width + x) * 4 + 3;
                // Layer-relative coordinates are kept as long so the bounds tests cannot overflow.
                long mx = x - layer.X;
                long my = y - layer.Y;
                int value = mx < 0 || mx >= layer.Width || my < 0 || my >= layer.Height
                    ? 0
                    : mask[my * layer.Width + mx];
                // Rounded product of two 0–255 values; for example alpha 255 and mask 128 give
                // (32640 + 127) / 255 = 128.
                canvas[at] = (byte)((canvas[at] * value + 127) / 255);
            }
        }
    }

    /// <summary>
    /// Shares the group's Children list rather than copying it; every property not set here keeps a
    /// new Layer's default.
    /// </summary>
    internal static Layer CloneWithoutPixels(Layer group) => new Layer
    {
        Name = group.Name,
        X = group.X,
        Y = group.Y,
        Width = group.Width,
        Height = group.Height,
        Children = group.Children,
    };

    /// <summary>
    /// Only visible layers must qualify. Plain layers must be normal union; groups must keep their
    /// look when split, and pass-through groups must also have children that all qualify, checked
    /// recursively.
    /// </summary>
    internal static bool CanFlattenAll(IEnumerable<Layer> layers) =>
        layers.Where(l => l.Visible).All(l => l.Children != null
            ? KeepsLook(l) && (l.Mode.Id != PassThroughMode || CanFlattenAll(l.Children))
            : IsNormalUnion(l.Mode));

    /// <summary>
    /// The "is" pattern binds tighter than &amp;&amp;, so this reads as (id is legacy normal or
    /// normal) and the composite is union.
    /// </summary>
    internal static bool IsNormalUnion(XcfBlend.Mode mode) =>
        mode.Id is LegacyNormalMode or NormalMode && mode.Composite == XcfBlend.Composite.Union;

// ---- The saving paths -------------------------------------------------------

    public static IReadOnlyList<string> SaveLayeredPsd(ConversionStep step, IProgress<double>? progress, CancellationToken ct)
    {
        var picture = Open(step.InputPath);
        // Merged once up front, because it is used both as a possible single fallback layer and as
        // the composite WritePsd is given.
        byte[] merged = Merge(picture, picture.Layers, ct);
        progress?.Report(0.30);

        // Select is lazy, so each conversion and its cancellation check run only as WritePsd
        // enumerates the layers.
        var source = LayersOrMerged(picture, () => merged, ct)
            .Select(l =>
            {
                ct.ThrowIfCancellationRequested();
                return new PaintNet.PsdLayer(l.Name, l.Bgra, l.Visible, OpacityByte(l.Opacity), ComposeOf(l.Mode));
            });
        return PaintNet.WritePsd(step, picture.Width, picture.Height, source,
            () => merged,
            progress);
    }

    public static IReadOnlyList<string> SaveLayeredPdn(ConversionStep step, IProgress<double>? progress, CancellationToken ct)
    {
        // The PDN format takes a 16-bit size on each side - a picture past it doesn't open.
        var picture = Open(step.InputPath);
        if (picture.Width > 0xFFFF || picture.Height > 0xFFFF)
            throw new InvalidOperationException(
                $"Paint.NET opens pictures of at most {0xFFFF:N0} pixels on a side; this one is {picture.Width:N0} × {picture.Height:N0}.");
        progress?.Report(0.30);

        var layers = new List<PaintNetWriter.Layer>();
        // Here the merge runs only if LayersOrMerged chooses the single-layer fallback.
        foreach (var l in LayersOrMerged(picture, () => Merge(picture, picture.Layers, ct), ct))
        {
            ct.ThrowIfCancellationRequested();
            layers.Add(new PaintNetWriter.Layer(l.Name, l.Bgra, l.Visible, OpacityByte(l.Opacity), BlendModeOf(l.Mode)));
        }
        // A picture with no layers still gets one transparent full-canvas layer, so the written
        // file always has at least one.
        if (layers.Count == 0)
            layers.Add(new PaintNetWriter.Layer("Background", new byte[picture.Width * picture.Height * 4],
                true, 255, PaintNet.BlendMode.Normal));
        progress?.Report(0.70);

        // Allocate returning null means there is no output target, so nothing is written and an
        // empty list is returned.
        string? target = step.Output.Allocate("pdn");
        if (target == null) return Array.Empty<string>();
        PaintNetWriter.Write(target, picture.Width, picture.Height, layers);
        progress?.Report(1);
        return new[] { target };
    }

    /// <summary>
    /// Same rounding as ToByte; for example opacity 0.5 gives 128.
    /// </summary>
    static byte OpacityByte(float opacity) => (byte)(Math.Clamp(opacity, 0f, 1f) * 255 + 0.5f);

    // ---- GIMP's composite modes, mapped to the savers' ------------------------------

    internal static CompositeOperator ComposeOf(int mode) => mode switch
    {
        1 => CompositeOperator.Dissolve,
        3 or 30 => CompositeOperator.Multiply,
        4 or 31 => CompositeOperator.Screen,
        23 => CompositeOperator.Overlay,
        6 or 32 => CompositeOperator.Difference,
        7 or 33 => CompositeOperator.LinearDodge,
        9 or 35 => CompositeOperator.Darken,
        10 or 36 => CompositeOperator.Lighten,
        11 or 24 or 37 => CompositeOperator.Hue,
        12 or 25 or 38 => CompositeOperator.Saturate,
        13 or 26 or 39 => CompositeOperator.Colorize,
        14 or 27 or 40 or 56 => CompositeOperator.Luminize,
        16 or 42 => CompositeOperator.ColorDodge,
        17 or 43 => CompositeOperator.ColorBurn,
        18 or 44 => CompositeOperator.HardLight,
        5 or 19 or 45 => CompositeOperator.SoftLight,
        48 => CompositeOperator.VividLight,
        49 => CompositeOperator.PinLight,
        50 => CompositeOperator.LinearLight,
        51 => CompositeOperator.HardMix,
        52 => CompositeOperator.Exclusion,
        53 => CompositeOperator.LinearBurn,
        _ => CompositeOperator.Over,
    };

    /// <summary>
    /// Covers fewer GIMP modes than ComposeOf; every id not listed here is written as Normal.
    /// </summary>
    internal static PaintNet.BlendMode BlendModeOf(int mode) => mode switch
    {
        3 or 30 => PaintNet.BlendMode.Multiply,
        7 or 33 => PaintNet.BlendMode.Additive,
        17 or 43 => PaintNet.BlendMode.ColorBurn,
        16 or 42 => PaintNet.BlendMode.ColorDodge,
        23 => PaintNet.BlendMode.Overlay,
        6 or 32 => PaintNet.BlendMode.Difference,
        10 or 36 => PaintNet.BlendMode.Lighten,
        9 or 35 => PaintNet.BlendMode.Darken,
        4 or 31 => PaintNet.BlendMode.Screen,
        _ => PaintNet.BlendMode.Normal,
    };

    // ---- The model ------------------------------------------------------------------

    internal sealed class Layer
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Layer-sized 8-bit BGRA, set by ReadPixels for plain layers only; null for groups.
        /// </summary>
        public byte[]? Bgra { get; set; }
        /// <summary>
        /// One byte per layer pixel. Set only when the layer has a mask pointer and its apply-mask
        /// property is not off.
        /// </summary>
        public byte[]? Mask { get; set; }
        /// <summary>
        /// Non-null marks a group, even an empty one; plain layers leave it null.
        /// </summary>
        public List<Layer>? Children { get; set; }
        public string Name { get; set; } = "";
        public bool Visible { get; set; } = true;
        public float Opacity { get; set; } = 1f;
        /// <summary>
        /// A layer with no mode properties resolves from all zeros, the same as ReadLayerHeader's
        /// starting values.
        /// </summary>
        public XcfBlend.Mode Mode { get; set; } = XcfBlend.Resolve(0, 0, 0, 0);
    }

    /// <summary>
    /// GroupsAtEightBits is non-null only for 1-byte precision and then holds the stored space, in
    /// which group results are rounded to 8 bits. StoredSpace is where normal layers drawn over
    /// nothing leave the row.
    /// </summary>
    internal sealed record Picture(int Width, int Height, bool Grayscale, XcfBlend.Space? GroupsAtEightBits, List<Layer> Layers)
    {
        public XcfBlend.Space StoredSpace { get; init; } = XcfBlend.Space.Perceptual;
    }

    /// <summary>
    /// Bgra is always a full canvas-sized buffer; Mode is the raw GIMP mode id that ComposeOf and
    /// BlendModeOf map.
    /// </summary>
    internal sealed record FlatLayer(string Name, byte[] Bgra, bool Visible, float Opacity, int Mode);

    /// <summary>
    /// Bytes per channel sample, whether samples are floating point, and whether colour is stored
    /// linear.
    /// </summary>
    readonly record struct Precision(int Bytes, bool Float, bool Linear)
    {
        /// <summary>
        /// The precision field is coded differently by file version. Version 4 uses 0–4; versions 5
        /// and 6 use multiples of 50; later versions use hundreds for the sample kind and the
        /// remainder for linearity. Any unknown value throws.
        /// </summary>
        public static Precision Of(uint value, int version)
        {
            if (version == 4)
            {
                return value switch
                {
                    0 => new Precision(1, false, false),
                    1 => new Precision(2, false, false),
                    2 => new Precision(4, false, true),
                    3 => new Precision(2, true, true),
                    4 => new Precision(4, true, true),
                    _ => throw Damaged,
                };
            }
            if (version is 5 or 6)
            {
                return value switch
                {
                    100 => new Precision(1, false, true),
                    150 => new Precision(1, false, false),
                    200 => new Precision(2, false, true),
                    250 => new Precision(2, false, false),
                    300 => new Precision(4, false, true),
                    350 => new Precision(4, false, false),
                    400 => new Precision(2, true, true),
                    450 => new Precision(2, true, false),
                    500 => new Precision(4, true, true),
                    550 => new Precision(4, true, false),
                    _ => throw Damaged,
                };
            }

            // Remainder 0 means linear; 50 or 75 mean non-linear; anything else is damaged. For
            // example 350 gives remainder 50 (non-linear) and kind 3, a 4-byte integer.
            bool linear = value % 100 == 0;
            if (!linear && value % 100 is not (50 or 75)) throw Damaged;
            return (value / 100) switch
            {
                1 => new Precision(1, false, linear),
                2 => new Precision(2, false, linear),
                3 => new Precision(4, false, linear),
                5 => new Precision(2, true, linear),
                6 => new Precision(4, true, linear),
                7 => new Precision(8, true, linear),
                _ => throw Damaged,
            };
        }
    }

    // ---- The reader -----------------------------------------------------------------

    sealed class Reader
    {
        /// <summary>
        /// The reader seeks around freely, so every pointer and length it reads is checked against
        /// the stream's length.
        /// </summary>
        readonly FileStream _file;
        /// <summary>
        /// 0 for the "file" tag, otherwise the number after "v". It picks the pointer width, the
        /// sample byte order and the precision coding.
        /// </summary>
        int _version;
        /// <summary>
        /// 0, 1 or 2. StorePixels treats 2 as indexed colour, and Read flags 1 as grayscale.
        /// </summary>
        int _baseType;
        Precision _precision;
        /// <summary>
        /// 0 raw, 1 RLE, 2 zlib, as handled in ReadHierarchy; any other value is rejected.
        /// </summary>
        int _compression;
        /// <summary>
        /// Palette bytes as RGB triples. It stays empty unless a colormap property is found.
        /// </summary>
        byte[] _colormap;

        public Reader(FileStream file)
        {
            _file = file;
            _colormap = Array.Empty<byte>();
        }

        public Picture Read()
        {
            // The header is "gimp xcf " followed by a 4-character tag and a zero byte.
            Span<byte> magic = stackalloc byte[14];
            _file.ReadExactly(magic);
            if (!magic[..9].SequenceEqual("gimp xcf "u8) || magic[13] != 0) throw Damaged;

            string tag = Encoding.ASCII.GetString(magic.Slice(9, 4));
            // "file" means version 0; any other tag must be "v" plus digits, so "v011" gives 11.
            // NumberStyles.None rejects signs and spaces.
            if (tag == "file")
                _version = 0;
            else if (tag[0] != 'v' || !int.TryParse(tag.Substring(1), NumberStyles.None, null, out _version))
                throw Damaged;
            if (_version >= 100)
                throw new InvalidDataException("This XCF file was made by CinePaint, not GIMP; Pelritor can't read it.");

            uint width = U32();
            uint height = U32();
            _baseType = (int)U32();
            // Canvas sides must be 1 to MaxSide, and the base type no higher than 2.
            if (width < 1 || width > MaxSide || height < 1 || height > MaxSide || _baseType > 2) throw Damaged;

            // Files before version 4 have no precision field and hold 8-bit non-linear integers.
            _precision = _version >= 4 ? Precision.Of(U32(), _version) : new Precision(1, false, false);
            ReadImageProperties();
            // Multiplied as ulong because 2^19 × 2^19 = 2^38 does not fit in an int.
            if ((long)((ulong)width * height) > MaxPixels)
                throw new InvalidDataException("This GIMP picture is too large to convert.");

            // The layer pointer list ends at a zero pointer; a repeated pointer is treated as
            // damage so no layer is read twice.
            var pointers = new List<long>();
            var seen = new HashSet<long>();
            while (true)
            {
                long pointer = Pointer();
                if (pointer == 0) break;
                if (pointers.Count == MaxLayers || !seen.Add(pointer)) throw Damaged;
                pointers.Add(pointer);
            }

            // ReadLayerHeader returns null for floating selections whose type does not match the
            // picture, and those are dropped.
            var headers = pointers.Select(ReadLayerHeader).Where(h => h != null).Select(h => h!).ToList();
            // The budget is checked before any pixel buffer is allocated.
            CheckBudget(headers, (long)width * height);
            // The tree holds the same Layer objects as the headers, so ReadPixels below fills in
            // layers already placed in the tree.
            var layers = BuildTree(headers);
            foreach (var header in headers) ReadPixels(header);

            var stored = _precision.Linear ? XcfBlend.Space.Linear : XcfBlend.Space.Perceptual;
            XcfBlend.Space? groupsAtEightBits = _precision.Bytes == 1 ? stored : null;
            return new Picture((int)width, (int)height, _baseType == 1, groupsAtEightBits, layers) { StoredSpace = stored };
        }

        /// <summary>
        /// Each property is a type, a byte size and a payload. After a handled property, seeking to
        /// start + size skips any payload left unread.
        /// </summary>
        void ReadImageProperties()
        {
            while (true)
            {
                uint type = U32();
                uint size = U32();
                long start = _file.Position;
                switch (type)
                {
                    case PropEnd:
                        return;
                    case PropColormap:
                        uint count = U32();
                        if (count > 256) throw Damaged;
                        // At most 256 entries of 3 bytes each, so at most 768 bytes. "continue"
                        // skips the seek, so reading goes on from where the colormap bytes end.
                        _colormap = Bytes((int)count * 3);
                        continue;
                    case PropCompression:
                        _compression = Bytes(1)[0];
                        if (_compression > 2) throw Damaged;
                        break;
                }
                Seek(start + size);
            }
        }

        /// <summary>
        /// A layer header is laid out as width, height, type, name, properties, hierarchy pointer,
        /// then mask pointer.
        /// </summary>
        Header? ReadLayerHeader(long pointer)
        {
            Seek(pointer);
            uint width = U32();
            uint height = U32();
            int type = (int)U32();
            string name = Text(MaxNameBytes);
            // Types 0 to 5 come in pairs per base type, the odd one carrying alpha, as the channel
            // counts in ReadPixels show.
            if (width < 1 || width > MaxSide || height < 1 || height > MaxSide || type > 5) throw Damaged;

            var layer = new Layer { Name = name, Width = (int)width, Height = (int)height };
            // Blend properties may come in any order, so they are collected here and resolved only
            // after the list ends.
            int legacyMode = 0, blendSpace = 0, compositeSpace = 0, compositeMode = 0;
            bool applyMask = true, isGroup = false, floating = false;
            var path = new List<uint>();

            while (true)
            {
                uint prop = U32();
                uint size = U32();
                long start = _file.Position;
                if (prop == PropEnd) break;
                switch (prop)
                {
                    case PropOpacity:
                        // The 0–255 form is capped and scaled. Whichever opacity property comes
                        // last wins.
                        layer.Opacity = Math.Min(U32(), 255u) / 255f;
                        continue;
                    case PropFloatOpacity:
                        float opacity = F32();
                        // Non-finite float opacity falls back to fully opaque; finite values are
                        // clamped to [0,1].
                        layer.Opacity = float.IsFinite(opacity) ? Math.Clamp(opacity, 0f, 1f) : 1f;
                        continue;
                    case PropVisible:
                        layer.Visible = U32() != 0;
                        continue;
                    case PropOffsets:
                        layer.X = I32();
                        layer.Y = I32();
                        continue;
                    case PropMode:
                        // Capped so the cast to int cannot go negative.
                        legacyMode = (int)Math.Min(U32(), (uint)int.MaxValue);
                        continue;
                    case PropBlendSpace:
                        blendSpace = I32();
                        continue;
                    case PropCompositeSpace:
                        compositeSpace = I32();
                        continue;
                    case PropCompositeMode:
                        compositeMode = I32();
                        continue;
                    case PropApplyMask:
                        applyMask = U32() != 0;
                        continue;
                    case PropGroupItem:
                        isGroup = true;
                        break;
                    case PropItemPath:
                        // The item path is a list of 32-bit indexes, so its size must be a
                        // multiple of 4, with at most MaxDepth entries.
                        if (size % 4 != 0 || size / 4 > MaxDepth) throw Damaged;
                        for (int i = 0; i < size / 4; i++) path.Add(U32());
                        continue;
                    case PropFloatingSelection:
                        floating = true;
                        break;
                }
                Seek(start + size);
            }

            long hierarchy = Pointer();
            long mask = Pointer();
            // Type / 2 gives the layer's base type. A mismatch is allowed only on a floating
            // selection, which is skipped.
            if (type / 2 != _baseType)
            {
                if (!floating) throw Damaged;
                return null;
            }

            layer.Mode = XcfBlend.Resolve(legacyMode, blendSpace, compositeSpace, compositeMode);
            if (isGroup) layer.Children = new List<Layer>();
            return new Header(layer, type, hierarchy, mask, applyMask, path);
        }

        /// <summary>
        /// pixels counts plain-layer areas plus a quarter of each masked layer's area, as a mask
        /// takes one byte per pixel against four. For example a 1000 × 1000 layer with a mask
        /// counts 1,250,000.
        /// </summary>
        void CheckBudget(List<Header> headers, long canvas)
        {
            long pixels = 0;
            long tiles = 0;
            long visible = 0;
            foreach (var header in headers)
            {
                var layer = header.Layer;
                long area = (long)layer.Width * layer.Height;
                // Tiles per side round up; for example 130 × 70 gives 3 × 2 = 6 tiles.
                long tileCount = (long)((layer.Width + Tile - 1) / Tile) * ((layer.Height + Tile - 1) / Tile);
                if (layer.Children == null)
                {
                    pixels += area;
                    tiles += tileCount;
                }
                if (header.Mask != 0)
                {
                    pixels += area / 4;
                    tiles += tileCount;
                }
                // Groups count too when visible.
                if (layer.Visible) visible++;
            }
            // For example a 4096 × 4096 canvas (16,777,216 pixels) allows at most 256 visible
            // layers under the 2^32 merge cap.
            if (pixels > MaxPixels || canvas * visible > MaxMergeWork)
                throw new InvalidDataException("This GIMP picture is too large to convert.");
            // Each tile needs a pointer stored in the file, so a tile count whose pointers alone
            // would be longer than the file cannot be real.
            if (tiles * PointerSize > _file.Length) throw Damaged;
        }

        /// <summary>
        /// Headers come in file order, top-first. A header with no item path goes at the top level
        /// with index roots.Count.
        /// </summary>
        static List<Layer> BuildTree(List<Header> headers)
        {
            var roots = new List<Layer>();
            var groups = new Dictionary<string, Layer>();
            foreach (var header in headers)
            {
                List<uint> path = header.Path.Count > 0 ? header.Path : [(uint)roots.Count];
                List<Layer> siblings;
                if (path.Count != 1)
                {
                    // The parent is found by the path without its last entry, joined with '/'; for
                    // example path 2, 0, 3 looks up group "2/0". A parent not seen yet means
                    // damage.
                    if (!groups.TryGetValue(string.Join('/', path.Take(path.Count - 1)), out var parent)) throw Damaged;
                    siblings = parent.Children!;
                }
                else
                {
                    siblings = roots;
                }
                siblings.Add(header.Layer);
                // Groups are registered under their own full path so later children can find them.
                if (header.Layer.Children != null) groups[string.Join('/', path)] = header.Layer;
            }
            // Children were appended in file order, top-first; reversing gives the bottom-first
            // draw order.
            ReverseTree(roots);
            return roots;
        }

        void ReadPixels(Header header)
        {
            var layer = header.Layer;
            if (layer.Children == null)
            {
                // Channels per layer type: RGB 3 or 4, gray 1 or 2, indexed 1 or 2, the larger
                // count having alpha.
                int channels = header.Type switch
                {
                    0 => 3,
                    1 => 4,
                    2 => 1,
                    3 => 2,
                    4 => 1,
                    _ => 2,
                };
                // Tiles are written into this buffer at their positions as ReadHierarchy decodes
                // them.
                var bgra = new byte[layer.Width * layer.Height * 4];
                ReadHierarchy(header.Hierarchy, layer.Width, layer.Height, channels,
                    (tile, x0, y0, w, h) => StorePixels(tile, x0, y0, w, h, channels, layer.Width, bgra));
                layer.Bgra = bgra;
            }
            // A mask pointer of zero means no mask; a mask that exists but is switched off is
            // never read.
            if (header.Mask != 0 && header.ApplyMask)
                layer.Mask = ReadMask(header.Mask, layer.Width, layer.Height);
        }

        byte[] ReadMask(long pointer, int width, int height)
        {
            Seek(pointer);
            // The mask channel must match the layer's size.
            if (U32() != width || U32() != height) throw Damaged;
            // Reads the mask name's length and keeps no bytes, so this only skips the name.
            Text(0);
            while (true)
            {
                uint type = U32();
                uint size = U32();
                if (type == PropEnd) break;
                Seek(_file.Position + size);
            }
            long hierarchy = Pointer();

            var mask = new byte[width * height];
            // Mask values are read as one channel and quantised without any linear-to-perceptual
            // change.
            ReadHierarchy(hierarchy, width, height, 1, (tile, x0, y0, w, h) =>
            {
                int bytes = _precision.Bytes;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        mask[(y0 + y) * width + x0 + x] = ToByte(Value(tile, (y * w + x) * bytes), false);
            });
            return mask;
        }

        /// <summary>
        /// A hierarchy gives width, height and bytes per pixel, then a pointer to its first level.
        /// The level repeats the size, then lists one pointer per tile, row by row, and one more
        /// pointer after them.
        /// </summary>
        void ReadHierarchy(long pointer, int width, int height, int channels, TileSink sink)
        {
            Seek(pointer);
            int bpp = channels * _precision.Bytes;
            if (U32() != width || U32() != height || U32() != bpp) throw Damaged;

            Seek(Pointer());
            if (U32() != width || U32() != height) throw Damaged;

            // For example width 130 gives 3 columns, so tile 4 starts at x0 = 64, y0 = 64.
            int columns = (width + Tile - 1) / Tile;
            int rows = (height + Tile - 1) / Tile;
            var offsets = new long[columns * rows];
            for (int i = 0; i < offsets.Length; i++)
            {
                offsets[i] = Pointer();
                // Zero marks the end of a pointer list, so it cannot be a tile offset.
                if (offsets[i] == 0 || offsets[i] >= _file.Length) throw Damaged;
            }
            long end = Pointer();

            // Compressed reads are capped at 1.5 times the raw tile size; for 4 bytes per pixel
            // that is 64 × 64 × 4 × 3 / 2 = 24,576 bytes.
            int packedMax = Tile * Tile * bpp * 3 / 2;
            // Reused for every tile; the sink copies out of it before the next tile is decoded.
            var tile = new byte[Tile * Tile * bpp];
            var packed = _compression == 0 ? Array.Empty<byte>() : new byte[packedMax];
            for (int i = 0; i < offsets.Length; i++)
            {
                int x0 = i % columns * Tile;
                int y0 = i / columns * Tile;
                int w = Math.Min(Tile, width - x0);
                int h = Math.Min(Tile, height - y0);
                int size = w * h * bpp;

                Seek(offsets[i]);
                if (_compression == 0)
                {
                    _file.ReadExactly(tile, 0, size);
                }
                else
                {
                    // The compressed length is the gap to the next tile's offset, or to the
                    // pointer after the list for the last tile. When that next offset is not past
                    // this one, the rest of the file is used instead. Either way it is capped at
                    // packedMax and the file end.
                    long next = i + 1 < offsets.Length ? offsets[i + 1] : end;
                    int length = (int)Math.Min(
                        Math.Min(next > offsets[i] ? next - offsets[i] : _file.Length - offsets[i], packedMax),
                        _file.Length - offsets[i]);
                    _file.ReadExactly(packed, 0, length);
                    if (_compression == 1)
                        UnpackRle(packed, length, tile, w * h, bpp);
                    else
                        Inflate(packed, length, tile, size);
                }
                // The tile holds w × h pixels packed with no padding, whatever the tile's size.
                sink(tile, x0, y0, w, h);
            }
        }

        /// <summary>
        /// Channels are coded one after another, each over all the tile's pixels, and written
        /// interleaved at a stride of bpp.
        /// </summary>
        static void UnpackRle(byte[] packed, int length, byte[] tile, int pixels, int bpp)
        {
            int at = 0;
            for (int channel = 0; channel < bpp; channel++)
            {
                int done = 0;
                while (done < pixels)
                {
                    if (at >= length) throw Damaged;
                    int code = packed[at++];
                    int count;
                    // Codes 128 and up are literal runs: 128 is followed by a 16-bit big-endian
                    // count, and 129 to 255 give 256 − code bytes (129 gives 127).
                    if (code >= 128)
                    {
                        // A literal run.
                        if (code == 128)
                        {
                            if (at + 2 > length) throw Damaged;
                            count = packed[at] << 8 | packed[at + 1];
                            at += 2;
                        }
                        else
                        {
                            count = 256 - code;
                        }
                        // A run may not run past the tile's pixels or past the packed data.
                        if (count > pixels - done || count > length - at) throw Damaged;
                        for (int i = 0; i < count; i++) tile[(done + i) * bpp + channel] = packed[at + i];
                        at += count;
                    }
                    else
                    {
                        // A repeated byte.
                        if (code == 127)
                        {
                            if (at + 2 > length) throw Damaged;
                            count = packed[at] << 8 | packed[at + 1];
                            at += 2;
                        }
                        else
                        {
                            count = code + 1;
                        }
                        if (count > pixels - done || at >= length) throw Damaged;
                        byte value = packed[at++];
                        for (int i = 0; i < count; i++) tile[(done + i) * bpp + channel] = value;
                    }
                    done += count;
                }
            }
        }

        /// <summary>
        /// The stream must yield exactly size bytes and then end; any trailing data counts as
        /// damage.
        /// </summary>
        static void Inflate(byte[] packed, int length, byte[] tile, int size)
        {
            try
            {
                using var zlib = new ZLibStream(new MemoryStream(packed, 0, length), CompressionMode.Decompress);
                zlib.ReadExactly(tile, 0, size);
                if (zlib.ReadByte() != -1) throw Damaged;
            }
            catch (InvalidDataException e) when (e != Damaged)
            {
                throw new InvalidDataException(Damaged.Message, e);
            }
        }

        void StorePixels(byte[] tile, int x0, int y0, int w, int h, int channels, int layerWidth, byte[] bgra)
        {
            int bytes = _precision.Bytes;
            int bpp = channels * bytes;
            bool linear = _precision.Linear;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int from = (y * w + x) * bpp;
                    int to = ((y0 + y) * layerWidth + x0 + x) * 4;
                    byte red, green, blue;
                    byte alpha = 255;
                    if (_baseType == 2)
                    {
                        // In indexed pictures the first byte is a palette index; an index past the
                        // palette gives black.
                        int index = tile[from] * 3;
                        if (index + 2 >= _colormap.Length)
                        {
                            red = 0;
                            green = 0;
                            blue = 0;
                        }
                        else
                        {
                            red = _colormap[index];
                            green = _colormap[index + 1];
                            blue = _colormap[index + 2];
                        }
                        // Indexed alpha is on or off, split at 128.
                        if (channels == 2) alpha = tile[from + 1] >= 128 ? (byte)255 : (byte)0;
                    }
                    else if (channels <= 2)
                    {
                        // Gray is copied into all three colour channels.
                        byte grey = ToByte(Value(tile, from), linear);
                        red = grey;
                        green = grey;
                        blue = grey;
                        // Alpha is never converted from linear, only colour channels are.
                        if (channels == 2) alpha = ToByte(Value(tile, from + bytes), false);
                    }
                    else
                    {
                        red = ToByte(Value(tile, from), linear);
                        green = ToByte(Value(tile, from + bytes), linear);
                        blue = ToByte(Value(tile, from + 2 * bytes), linear);
                        if (channels == 4) alpha = ToByte(Value(tile, from + 3 * bytes), false);
                    }
                    // Written in BGRA order, the byte order the merge and OnCanvas read back.
                    bgra[to] = blue;
                    bgra[to + 1] = green;
                    bgra[to + 2] = red;
                    bgra[to + 3] = alpha;
                }
            }
        }

        float Value(byte[] tile, int offset)
        {
            // Samples are big-endian from version 12 on and little-endian before it.
            bool bigEndian = _version >= 12;
            ReadOnlySpan<byte> bytes = tile.AsSpan(offset);
            // Integer samples are divided by their maximum to give [0,1]. Float samples are
            // returned raw and may be out of range or NaN, which ToByte handles. The last arm
            // covers 8-byte doubles.
            return (_precision.Bytes, _precision.Float) switch
            {
                (1, _) => tile[offset] / 255f,
                (2, false) => (bigEndian
                    ? BinaryPrimitives.ReadUInt16BigEndian(bytes)
                    : BinaryPrimitives.ReadUInt16LittleEndian(bytes)) / 65535f,
                (2, true) => (float)(bigEndian
                    ? BinaryPrimitives.ReadHalfBigEndian(bytes)
                    : BinaryPrimitives.ReadHalfLittleEndian(bytes)),
                (4, false) => (float)((bigEndian
                    ? BinaryPrimitives.ReadUInt32BigEndian(bytes)
                    : BinaryPrimitives.ReadUInt32LittleEndian(bytes)) / 4294967295.0),
                (4, true) => bigEndian
                    ? BinaryPrimitives.ReadSingleBigEndian(bytes)
                    : BinaryPrimitives.ReadSingleLittleEndian(bytes),
                _ => (float)(bigEndian
                    ? BinaryPrimitives.ReadDoubleBigEndian(bytes)
                    : BinaryPrimitives.ReadDoubleLittleEndian(bytes)),
            };
        }

        static byte ToByte(float value, bool linearColour)
        {
            // Linear colour is converted to perceptual before rounding to 8 bits.
            if (linearColour) value = XcfBlend.ToPerceptual(value);
            if (float.IsNaN(value)) return 0;
            return (byte)(Math.Clamp(value, 0f, 1f) * 255f + 0.5f);
        }

        /// <summary>
        /// Files from version 11 on store 64-bit pointers; older ones 32-bit.
        /// </summary>
        int PointerSize => _version < 11 ? 4 : 8;

        long Pointer()
        {
            // The 64-bit value is capped so the cast stays non-negative; a pointer past the file
            // end is damage.
            long value = _version >= 11 ? (long)Math.Min(U64(), (ulong)long.MaxValue) : U32();
            if (value > _file.Length) throw Damaged;
            return value;
        }

        void Seek(long position)
        {
            if (position < 0 || position > _file.Length) throw Damaged;
            _file.Position = position;
        }

        byte[] Bytes(int count)
        {
            // The remaining length is checked before allocating, so a bogus count cannot cause a
            // huge allocation.
            if (count > _file.Length - _file.Position) throw Damaged;
            var bytes = new byte[count];
            _file.ReadExactly(bytes);
            return bytes;
        }

        uint U32()
        {
            Span<byte> bytes = stackalloc byte[4];
            _file.ReadExactly(bytes);
            // Header fields, lengths and pointers are always big-endian, whatever the sample byte
            // order.
            return BinaryPrimitives.ReadUInt32BigEndian(bytes);
        }

        ulong U64()
        {
            Span<byte> bytes = stackalloc byte[8];
            _file.ReadExactly(bytes);
            return BinaryPrimitives.ReadUInt64BigEndian(bytes);
        }

        int I32() => (int)U32();

        /// <summary>
        /// Reinterprets the 32-bit big-endian pattern as an IEEE single.
        /// </summary>
        float F32() => BitConverter.Int32BitsToSingle(I32());

        /// <summary>A length-prefixed string, cut to <paramref name="keep"/> bytes without splitting a character.</summary>
        string Text(int keep = MaxNameBytes)
        {
            uint length = U32();
            if (length == 0) return "";
            // Longer than 65536 bytes, or past the file end, counts as damage.
            if (length > 65536 || length > _file.Length - _file.Position) throw Damaged;

            long end = _file.Position + length;
            // The last byte of the stored length is never read, and at most keep bytes are kept;
            // Seek(end) then skips whatever is left.
            var bytes = Bytes((int)Math.Min(length - 1, (long)keep));
            Seek(end);

            int count = bytes.Length;
            // Only a cut string can end mid-character. Walking back over continuation bytes
            // (10xxxxxx) finds the lead byte. If the sequence it starts needs more bytes than were
            // kept, the string is cut before it; for example a 3-byte character starting at byte
            // 1022 of 1024 gives count 1022.
            if (count > 0 && count < length - 1)
            {
                int lead = count - 1;
                while (lead > 0 && (bytes[lead] & 0xC0) == 0x80) lead--;
                byte first = bytes[lead];
                int width = first < 0x80 ? 1 : first < 0xE0 ? 2 : first < 0xF0 ? 3 : 4;
                if (lead + width > count) count = lead;
            }
            // Trailing zero bytes left in the kept part are trimmed.
            return Encoding.UTF8.GetString(bytes, 0, count).TrimEnd('\0');
        }

        /// <summary>The file lists layers top-first; the tree is kept bottom-first.</summary>
        internal static void ReverseTree(List<Layer> layers)
        {
            layers.Reverse();
            foreach (var layer in layers)
            {
                // Every group's children are reversed too, at all depths.
                if (layer.Children is { } children) ReverseTree(children);
            }
        }

        /// <summary>
        /// Type is the raw layer type; Hierarchy and Mask are file pointers, Mask 0 when absent;
        /// Path is the item path, empty when the file gives none.
        /// </summary>
        sealed record Header(Layer Layer, int Type, long Hierarchy, long Mask, bool ApplyMask, List<uint> Path);

        /// <summary>
        /// Called once per tile, in tile order, with the shared tile buffer and the tile's origin
        /// and size in layer pixels.
        /// </summary>
        delegate void TileSink(byte[] tile, int x, int y, int width, int height);
    }

    // ---- Merge planning -------------------------------------------------------------

    readonly record struct Box(long Left, long Top, long Right, long Bottom)
    {
        /// <summary>
        /// Right and Bottom are exclusive, so a zero-width or zero-height box is empty.
        /// </summary>
        public bool IsEmpty => Right <= Left || Bottom <= Top;

        /// <summary>
        /// An empty box is inside any box; a non-empty box is never inside an empty one.
        /// </summary>
        public bool Contains(Box other) =>
            other.IsEmpty || !IsEmpty && Left <= other.Left && Top <= other.Top && Right >= other.Right && Bottom >= other.Bottom;

        /// <summary>
        /// Edges are computed in long so X + Width cannot overflow.
        /// </summary>
        public static Box Of(Layer layer) =>
            new(layer.X, layer.Y, (long)layer.X + layer.Width, (long)layer.Y + layer.Height);

        /// <summary>
        /// Any empty result is normalised to None.
        /// </summary>
        public Box Intersect(Box other)
        {
            if (IsEmpty || other.IsEmpty) return None;
            var box = new Box(Math.Max(Left, other.Left), Math.Max(Top, other.Top),
                Math.Min(Right, other.Right), Math.Min(Bottom, other.Bottom));
            return box.IsEmpty ? None : box;
        }

        /// <summary>
        /// Gives the bounding box of the two, which may cover more than both boxes together.
        /// </summary>
        public Box Union(Box other)
        {
            if (IsEmpty) return other;
            if (other.IsEmpty) return this;
            return new Box(Math.Min(Left, other.Left), Math.Min(Top, other.Top),
                Math.Max(Right, other.Right), Math.Max(Bottom, other.Bottom));
        }

        public static readonly Box None = new(0, 0, 0, 0);
    }

    /// <summary>
    /// OverNothing: nothing is painted beneath the layer within its list. After: the box still
    /// painted once it is drawn. Clips: whether Draw must clear the row outside After.
    /// </summary>
    readonly record struct Step(bool OverNothing, Box After, bool Clips);

    sealed class Merger
    {
        readonly Picture _picture;
        readonly int _width;
        readonly XcfBlend.Scratch _scratch;
        readonly float[] _layer;
        readonly float[] _mask;
        /// <summary>
        /// One scratch row per group depth, made on demand.
        /// </summary>
        readonly List<float[]> _groups = new();
        /// <summary>
        /// Plan results and reduced modes are keyed by Layer reference.
        /// </summary>
        readonly Dictionary<Layer, Step> _steps = new(ReferenceEqualityComparer.Instance);
        readonly Dictionary<Layer, XcfBlend.Mode> _modes = new(ReferenceEqualityComparer.Instance);

        public Merger(Picture picture, List<Layer> layers)
        {
            _picture = picture;
            _width = picture.Width;
            _scratch = new XcfBlend.Scratch(_width);
            _layer = new float[_width * 4];
            _mask = new float[_width];
            // Reduce must run before Plan, because Plan reads modes through ModeOf.
            Reduce(layers);
            Plan(layers, Box.None);
        }

        /// <summary>
        /// A reduced mode from Reduce takes the place of the layer's own mode.
        /// </summary>
        XcfBlend.Mode ModeOf(Layer layer) => _modes.TryGetValue(layer, out var mode) ? mode : layer.Mode;

        /// <summary>Pass-through groups whose visible children all share one mode are drawn in that mode.</summary>
        void Reduce(List<Layer> layers)
        {
            foreach (var group in layers)
            {
                var children = group.Children;
                if (children == null) continue;
                // Children are reduced first, so a reduced nested group's mode counts in its
                // parent's check.
                Reduce(children);
                if (group.Mode.Id != PassThroughMode) continue;

                // Legacy normal is normalised so it compares equal to normal.
                var modes = children.Where(c => c.Visible).Select(c => NormalizeMode(ModeOf(c))).ToList();
                // A pass-through group with no visible children becomes normal, keeping its other
                // mode settings.
                var mode = group.Mode with { Id = NormalMode };
                if (modes.Count > 0)
                {
                    mode = modes[0];
                    // Several visible children are merged into one mode only when they all share
                    // the same normal union mode; a single visible child's mode is taken as it is.
                    if (modes.Count > 1 && (mode.Id != NormalMode || mode.Composite != XcfBlend.Composite.Union
                                            || modes.Skip(1).Any(m => m != mode)))
                        continue;
                    // When the group has its own opacity or mask, the chosen mode must also share
                    // the group's composite space.
                    if ((group.Opacity < 1f || group.Mask != null) && mode.CompositeSpace != group.Mode.CompositeSpace)
                        continue;
                }
                _modes[group] = mode;
            }
        }

        /// <summary>Works out, layer by layer, where the backdrop is still painted after each draw.</summary>
        Box Plan(List<Layer> layers, Box box)
        {
            foreach (var layer in layers.Where(l => l.Visible))
            {
                // box is the area painted so far within this list; empty means this layer draws
                // over nothing.
                bool overNothing = box.IsEmpty;
                var children = layer.Children;
                // A pass-through group over a backdrop is planned against that backdrop and covers
                // whatever its children leave. Any other group plans its children from nothing and
                // covers its own box.
                Box own = children == null
                    ? Box.Of(layer)
                    : ModeOf(layer).Id == PassThroughMode && !overNothing ? Plan(children, box) : PlanIsolated(children, layer);

                bool keepsLayer, keepsBackdrop;
                if (overNothing)
                {
                    (keepsLayer, keepsBackdrop) = (true, false);
                }
                else if (ModeOf(layer).Id == PassThroughMode)
                {
                    (keepsLayer, keepsBackdrop) = (true, true);
                }
                else
                {
                    (keepsLayer, keepsBackdrop) = ModeOf(layer).Composite switch
                    {
                        XcfBlend.Composite.Union => (true, true),
                        XcfBlend.Composite.ClipToBackdrop => (false, true),
                        XcfBlend.Composite.ClipToLayer => (true, false),
                        _ => (false, false),
                    };
                }
                // A fully transparent layer adds no area of its own.
                if (layer.Opacity <= 0f) keepsLayer = false;

                // For example box (0,0,100,100) with a layer at (50,50,150,150): clip-to-backdrop
                // gives after = overlap ∪ box = (0,0,100,100), which contains box, and the layer
                // is not kept, so no clip. The fallback composite gives (50,50,100,100), which
                // does not contain box, so the row is clipped to it.
                var after = own.Intersect(box);
                if (keepsLayer) after = after.Union(own);
                if (keepsBackdrop) after = after.Union(box);
                // A clip is needed when the painted area shrinks below the backdrop, or when a
                // kept layer is not fully covered by after.
                bool clips = !after.Contains(box) || keepsLayer && !after.Contains(own);
                _steps[layer] = new Step(overNothing, after, clips);
                // The next layer's backdrop is what this one leaves painted.
                box = after;
            }
            return box;
        }

        Box PlanIsolated(List<Layer> children, Layer group)
        {
            // Isolated groups plan their children from an empty backdrop, as they are drawn into a
            // cleared row.
            Plan(children, Box.None);
            return Box.Of(group);
        }

        public void Draw(List<Layer> layers, int y, float[] row, ref XcfBlend.Space space, int depth)
        {
            foreach (var layer in layers)
            {
                if (!layer.Visible) continue;
                var step = _steps[layer];
                DrawLayer(layer, step.OverNothing, y, row, ref space, depth);
                // Clears the row outside the planned box, as composites that drop backdrop or
                // layer pixels require.
                if (step.Clips) Clip(row, step.After, y);
            }
        }

        void DrawLayer(Layer layer, bool overNothing, int y, float[] row, ref XcfBlend.Space space, int depth)
        {
            DrawPixels(layer, overNothing, y, row, ref space, depth);
            // A pass-through group over nothing drew its children straight into the row, and they
            // already set the space.
            if (overNothing && ModeOf(layer).Id == PassThroughMode) return;

            // After a normal layer over nothing the row is in the picture's stored space;
            // otherwise it is left in the mode's composite space. The next layer depends on space
            // matching the row.
            var target = overNothing && ModeOf(layer).Id is LegacyNormalMode or NormalMode
                ? _picture.StoredSpace
                : ModeOf(layer).CompositeSpace;
            XcfBlend.Convert(row, space, target);
            space = target;
        }

        void DrawPixels(Layer layer, bool overNothing, int y, float[] row, ref XcfBlend.Space space, int depth)
        {
            // A layer over nothing is drawn as plain normal, whatever its own mode.
            var mode = overNothing ? XcfBlend.Resolve(NormalMode, 0, 0, 0) : ModeOf(layer);
            // Rows and columns outside the layer, or outside the canvas, are skipped; row x
            // indexes canvas columns.
            if (y < layer.Y || y >= (long)layer.Y + layer.Height) return;
            int from = Math.Max(0, layer.X);
            int to = (int)Math.Min(_width, (long)layer.X + layer.Width);
            if (to <= from) return;

            var mask = MaskRow(layer, y, from, to);
            var children = layer.Children;
            if (children != null)
            {
                var group = GroupRow(depth);
                var groupSpace = XcfBlend.Space.Perceptual;

                if (ModeOf(layer).Id == PassThroughMode & overNothing)
                {
                    // Over nothing, the children paint the row directly; their opacity and mask
                    // are then applied by scaling alpha.
                    Draw(children, y, row, ref space, depth + 1);
                    // Read again because drawing the children reuses the shared _mask buffer that
                    // MaskRow fills.
                    mask = MaskRow(layer, y, from, to);
                    for (int x = from; x < to; x++)
                        row[x * 4 + 3] *= layer.Opacity * (mask.IsEmpty ? 1f : mask[x - from]);
                    return;
                }

                if (ModeOf(layer).Id == PassThroughMode)
                {
                    // Over a backdrop, the children draw on a copy of the row. Both rows are
                    // brought into the composite space and given to XcfBlend.Replace with the
                    // group's opacity and mask.
                    Array.Copy(row, group, row.Length);
                    groupSpace = space;
                    Draw(children, y, group, ref groupSpace, depth + 1);
                    mask = MaskRow(layer, y, from, to);
                    var target = ModeOf(layer).CompositeSpace;
                    XcfBlend.Convert(group, groupSpace, target);
                    XcfBlend.Convert(row, space, target);
                    space = target;
                    XcfBlend.Replace(row, group, layer.Opacity, mask, from, to);
                    return;
                }

                // Other groups are isolated: children draw on a cleared scratch row starting in
                // perceptual space, and the result is drawn onto the row with the group's mode.
                Array.Clear(group);
                Draw(children, y, group, ref groupSpace, depth + 1);
                mask = MaskRow(layer, y, from, to);
                if (_picture.GroupsAtEightBits is { } eightBits)
                {
                    // 8-bit pictures keep their groups at 8 bits.
                    var span = group.AsSpan(from * 4, (to - from) * 4);
                    XcfBlend.Convert(span, groupSpace, eightBits);
                    groupSpace = eightBits;
                    // Rounds each value to the nearest 1/255 step.
                    for (int i = 0; i < span.Length; i++) span[i] = ToByte(span[i]) / 255f;
                }
                XcfBlend.Draw(mode, row, ref space, group, groupSpace, layer.Opacity, mask, from, to, _scratch);
                return;
            }

            var bgra = layer.Bgra!;
            // Index into the layer's own buffer; for example X = -5 and from = 0 start at layer
            // column 5.
            int at = ((y - layer.Y) * layer.Width + from - layer.X) * 4;
            for (int x = from; x < to; x++, at += 4)
            {
                int i = x * 4;
                // BGRA bytes become RGBA floats at canvas column positions, matching row.
                _layer[i] = bgra[at + 2] / 255f;
                _layer[i + 1] = bgra[at + 1] / 255f;
                _layer[i + 2] = bgra[at] / 255f;
                _layer[i + 3] = bgra[at + 3] / 255f;
            }
            XcfBlend.Draw(mode, row, ref space, _layer, XcfBlend.Space.Perceptual, layer.Opacity, mask, from, to, _scratch);
        }

        void Clip(float[] row, Box box, int y)
        {
            // A row outside the box, or an empty box, is cleared completely.
            if (box.IsEmpty || y < box.Top || y >= box.Bottom)
            {
                Array.Clear(row);
                return;
            }
            // Columns left of Left and from Right on are cleared, clamped to the canvas.
            int left = (int)Math.Clamp(box.Left, 0L, _width);
            int right = (int)Math.Clamp(box.Right, 0L, _width);
            Array.Clear(row, 0, left * 4);
            Array.Clear(row, right * 4, (_width - right) * 4);
        }

        ReadOnlySpan<float> MaskRow(Layer layer, int y, int from, int to)
        {
            var mask = layer.Mask;
            // default is an empty span, which callers take as full coverage.
            if (mask == null) return default;
            int at = (y - layer.Y) * layer.Width + from - layer.X;
            // Fills the shared _mask buffer, so the span holds only until the next MaskRow call.
            for (int i = 0; i < to - from; i++) _mask[i] = mask[at + i] / 255f;
            return _mask.AsSpan(0, to - from);
        }

        /// <summary>
        /// Each nesting depth gets its own row, so a nested group cannot overwrite its parent's row
        /// while the parent is still using it.
        /// </summary>
        float[] GroupRow(int depth)
        {
            while (_groups.Count <= depth) _groups.Add(new float[_width * 4]);
            return _groups[depth];
        }

        internal static XcfBlend.Mode NormalizeMode(XcfBlend.Mode mode)
        {
            // Only legacy normal is changed; every other mode is returned as it is.
            if (mode.Id != LegacyNormalMode) return mode;
            return mode with { Id = NormalMode };
        }
    }
}
