/*
 * Compresses a PdfSharp document in place in three passes. First, each distinct image dictionary
 * that PdfPictureUses.Find reports is decoded and downsampled when its placed size needs fewer
 * pixels than it has. It is then re-encoded as JPEG or predicted deflate, and its soft mask is
 * scaled to match; a shared set keeps an image or mask from being processed twice. Next,
 * byte-identical image streams are merged by rewriting references, thumbnails and piece info are
 * dropped, and metadata is dropped unless kept. Finally each remaining stream is re-deflated where
 * that makes it smaller, and the writer options are set for best flate compression and a compact
 * layout.
 */
using System.IO.Compression;
using Pelritor.Core.Presets;
using ImageMagick;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace Pelritor.Engines.Pdf;

/// <summary>
/// Shrinks a <see cref="PdfDocument"/> in place: resamples and recodes the images through
/// ImageMagick, shares byte-identical copies, drops thumbnails and re-deflates the remaining streams.
/// </summary>
internal static partial class PdfCompressor
{
    /// <summary>An image is only downsampled when its effective resolution is more than this many times the target.</summary>
    private const double DownsampleThreshold = 1.5;
    /// <summary>
    /// A downsampled side never falls below 8 pixels, or below its own size when it already has
    /// fewer than 8.
    /// </summary>
    private const int MinimumSide = 8;
    /// <summary>A JPEG that keeps its size has to shrink by at least this share before it is replaced.</summary>
    private const double MinimumJpegSaving = 0.10;
    /// <summary>
    /// A non-JPEG image with at most 256 distinct colours, or at most 32 when it has one component,
    /// counts as a graphic and stays lossless.
    /// </summary>
    private const int GraphicColors = 256, GraphicGrays = 32;

    /// <summary>
    /// Any level other than Strong or Light gets the middle pair, 150 dpi at quality 65.
    /// </summary>
    public static (int Dpi, int Quality) Settings(PdfCompression level) => level switch
    {
        PdfCompression.Strong => (72, 55),
        PdfCompression.Light => (300, 85),
        _ => (150, 65),
    };

    public static void Compress(PdfDocument document, PdfCompression level, bool keepMetadata, CancellationToken cancellationToken)
    {
        var (dpi, quality) = Settings(level);
        // Compared by reference, so a dictionary placed on several pages is shrunk only for its
        // first use; masks that ShrinkPicture adds here are skipped if they are listed later as
        // pictures.
        var done = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        foreach (var (image, use) in PdfPictureUses.Find(document))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (done.Add(image))
                ShrinkPicture(document, image, use, dpi, quality, done);
        }
        // Runs after shrinking, so duplicates are matched on the recoded bytes and rewritten
        // headers.
        MergeDuplicatePictures(document);
        foreach (PdfPage page in document.Pages)
        {
            page.Elements.Remove("/Thumb");
            page.Elements.Remove("/PieceInfo");
        }
        document.Internals.Catalog.Elements.Remove("/PieceInfo");
        if (!keepMetadata)
            document.Internals.Catalog.Elements.Remove("/Metadata");

        // Every indirect object is visited: metadata is removed from any dictionary, not just the
        // catalog, and each stream is offered to Deflate, which decides whether recompressing is
        // allowed and smaller.
        foreach (var item in document.Internals.GetAllObjects())
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (item is not PdfDictionary dictionary) continue;
            if (!keepMetadata && dictionary.Elements.ContainsKey("/Metadata"))
                dictionary.Elements.Remove("/Metadata");
            if (dictionary.Stream is not null)
                Deflate(dictionary);
        }

        // These take effect when the document is saved.
        document.Options.CompressContentStreams = true;
        document.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
        document.Options.Layout = PdfWriterLayout.Compact;
    }

    /// <summary>
    /// Leaves the image dictionary untouched unless the new encoding clears the size bar; only then
    /// are stream, filter, parameters and size entries rewritten together.
    /// </summary>
    private static void ShrinkPicture(PdfDocument document, PdfDictionary image, PictureUse use, int dpi, int quality, HashSet<PdfDictionary> done)
    {
        var decoded = Decode(image);
        if (decoded is null) return;
        var (pixels, components, wasJpeg) = decoded;
        try
        {
            var w = (int)pixels.Width;
            var h = (int)pixels.Height;
            // Taking the larger axis ratio keeps both axes at or above the target dpi. Example:
            // 3000×2000 pixels placed at 4×2.67 inches at 150 dpi gives 600/3000 = 0.2 and
            // 400/2000 = 0.2, so ratio 0.2; since 0.2 × 1.5 = 0.3 < 1, the image goes to 600×400.
            // A ratio of 0.7 gives 1.05, so nothing is resized.
            var ratio = Math.Max(use.WidthInches * dpi / w, use.HeightInches * dpi / h);
            bool resize = ratio * DownsampleThreshold < 1;
            // Example: a 20-pixel side with ratio 0.1 rounds to 2 and is clamped up to 8; the
            // upper bound keeps the side from growing.
            var targetW = resize ? Math.Clamp((int)Math.Round(w * ratio), Math.Min(MinimumSide, w), w) : w;
            var targetH = resize ? Math.Clamp((int)Math.Round(h * ratio), Math.Min(MinimumSide, h), h) : h;
            // Clamping can leave both sides unchanged, in which case the picture counts as not
            // resized for the size bar below.
            resize = targetW < w || targetH < h;
            if (resize)
                pixels.Resize(new MagickGeometry((uint)targetW, (uint)targetH) { IgnoreAspectRatio = true });

            var originalSize = image.Stream.Value.Length;
            // The new data must be strictly smaller than this. A resized or non-JPEG image needs
            // any saving; a JPEG kept at its size must lose 10%, so 100000 bytes must come in
            // under 90000.
            var worth = resize || !wasJpeg ? originalSize : (int)(originalSize * (1 - MinimumJpegSaving));

            // A chart of four colours does not carry 24 bits a pixel, and JPEG spends a kilobyte
            // on each one all the same.
            bool graphic = !wasJpeg && (long)pixels.TotalColors <= (components == 1 ? GraphicGrays : GraphicColors);
            // Four-component images and graphics go to predicted flate; everything else becomes
            // JPEG at the level's quality.
            var encoded = components == 4 || graphic ? EncodeFlate(pixels, components) : EncodeJpeg(pixels, components, quality);
            if (encoded is null || encoded.Value.Data.Length >= worth) return;
            image.Stream.Value = encoded.Value.Data;
            // JPEG output has no parameters, so a stale /DecodeParms is removed rather than left
            // to mislead the decoder.
            image.Elements.SetName("/Filter", encoded.Value.Filter);
            if (encoded.Value.Parms is { } parms)
                image.Elements["/DecodeParms"] = Parms(document, parms);
            else
                image.Elements.Remove("/DecodeParms");
            image.Elements.SetInteger("/Width", targetW);
            image.Elements.SetInteger("/Height", targetH);
            // Both encoders write 8-bit samples, whatever depth the source had.
            image.Elements.SetInteger("/BitsPerComponent", 8);
            // The mask is scaled only when the picture was resized and replaced, by the same
            // factors; adding it to the shared set keeps a mask used by several images from being
            // scaled again.
            if (resize && Resolve(image.Elements["/SMask"]) is PdfDictionary mask && done.Add(mask))
                ShrinkMask(document, mask, (double)targetW / w, (double)targetH / h);
        }
        finally
        {
            // Releases the ImageMagick image on every path, including the early returns.
            pixels?.Dispose();
        }
    }

    /// <summary>The transparency follows the picture down, so the two never disagree about its size.</summary>
    private static void ShrinkMask(PdfDocument document, PdfDictionary mask, double scaleX, double scaleY)
    {
        var decoded = Decode(mask);
        // Only single-component, non-JPEG masks are rescaled; any other mask is left as it was.
        if (decoded is null || decoded.Components != 1 || decoded.WasJpeg) return;
        using var pixels = decoded.Image;
        // Example: a 1000-pixel-wide mask with scale 0.2 becomes 200 wide; a side never drops
        // below 1.
        var w = (int)Math.Max(1, Math.Round(pixels.Width * scaleX));
        var h = (int)Math.Max(1, Math.Round(pixels.Height * scaleY));
        pixels.Resize(new MagickGeometry((uint)w, (uint)h) { IgnoreAspectRatio = true });
        var encoded = EncodeFlate(pixels, 1);
        if (encoded is null || encoded.Value.Data.Length >= mask.Stream.Value.Length) return;
        mask.Stream.Value = encoded.Value.Data;
        mask.Elements.SetName("/Filter", encoded.Value.Filter);
        // EncodeFlate always returns parameters whenever it returns a result.
        mask.Elements["/DecodeParms"] = Parms(document, encoded.Value.Parms!.Value);
        mask.Elements.SetInteger("/Width", w);
        mask.Elements.SetInteger("/Height", h);
        mask.Elements.SetInteger("/BitsPerComponent", 8);
    }

    /// <summary>
    /// Folds identical image streams into one. A report with a dozen pages of the same footer, or
    /// the same watermark behind every slide, pays for its pixels once instead of a dozen times.
    /// Images with and without a mask are matched separately.
    /// </summary>
    private static void MergeDuplicatePictures(PdfDocument document)
    {
        // Only indirect image streams are collected, because only those can be shared through
        // references.
        var images = document.Internals.GetAllObjects().OfType<PdfDictionary>()
            .Where(d => d.Stream is not null && d.Elements.GetName("/Subtype") == "/Image" && d.Reference is not null)
            .ToList();
        // Masked and unmasked images form separate groups, and each group is deduplicated and
        // redirected on its own.
        foreach (var candidates in new[] { images.Where(IsUnmasked).ToList(), images.Where(i => !IsUnmasked(i)).ToList() })
        {
            var seen = new Dictionary<string, PdfDictionary>(StringComparer.Ordinal);
            var copies = new Dictionary<PdfDictionary, PdfReference>(ReferenceEqualityComparer.Instance);
            foreach (var image in candidates)
            {
                // Entries other than /Length are sorted ordinally with their printed values, so
                // dictionaries that differ only in key order still give the same header.
                var header = string.Join(" ", image.Elements.Keys.Where(k => k != "/Length")
                    .Order(StringComparer.Ordinal).Select(k => k + " " + image.Elements[k]));
                // The key joins the header with a SHA-256 of the stream bytes, so a match needs
                // both the same entries and the same data.
                var key = header + " " + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(image.Stream.Value));
                // The first image with a key is kept; each later one is mapped to the kept image's
                // reference.
                if (!seen.TryAdd(key, image)) copies[image] = seen[key].Reference!;
            }
            if (copies.Count == 0) continue;
            // Every dictionary and array object is scanned, so references to copies are rewritten
            // wherever they occur.
            foreach (var item in document.Internals.GetAllObjects())
                if (item is PdfDictionary or PdfArray) Redirect(item, copies, 0);
        }
    }

    /// <summary>
    /// Follows only direct nested dictionaries and arrays; indirect ones are reached as top-level
    /// objects by the caller's loop. Recursion stops past depth 32.
    /// </summary>
    private static void Redirect(PdfItem container, Dictionary<PdfDictionary, PdfReference> copies, int depth)
    {
        if (depth > 32) return;
        if (container is PdfDictionary dictionary)
        {
            foreach (var key in dictionary.Elements.Keys.ToList())
            {
                var value = dictionary.Elements[key];
                if (value is PdfReference { Value: PdfDictionary target } && copies.TryGetValue(target, out var reference))
                    dictionary.Elements[key] = reference;
                else if (value is PdfDictionary dv && dv.Reference is null || value is PdfArray av && av.Reference is null)
                    Redirect(value, copies, depth + 1);
            }
        }
        else if (container is PdfArray { Elements: { } elements } array)
        {
            for (var i = 0; i < elements.Count; i++)
            {
                var item = elements[i];
                if (item is PdfReference { Value: PdfDictionary target } && copies.TryGetValue(target, out var reference))
                    array.Elements[i] = reference;
                else if (item is PdfDictionary dv && dv.Reference is null || item is PdfArray av && av.Reference is null)
                    Redirect(item, copies, depth + 1);
            }
        }
    }

    internal static bool IsUnmasked(PdfDictionary image) =>
        !image.Elements.ContainsKey("/SMask") && !image.Elements.ContainsKey("/Mask");

    /// <summary>
    /// Predictor 15 tells the reader that every row starts with its own PNG filter byte; Colors and
    /// Columns must match the raw layout that EncodeFlate predicted.
    /// </summary>
    private static PdfDictionary Parms(PdfDocument document, (int Colors, int Columns) parms)
    {
        var dictionary = new PdfDictionary(document);
        dictionary.Elements.SetInteger("/Predictor", 15);
        dictionary.Elements.SetInteger("/Colors", parms.Colors);
        dictionary.Elements.SetInteger("/BitsPerComponent", 8);
        dictionary.Elements.SetInteger("/Columns", parms.Columns);
        return dictionary;
    }

    private static (byte[] Data, string Filter, (int Colors, int Columns)? Parms)? EncodeJpeg(MagickImage pixels, int components, int quality)
    {
        // Strip removes profiles and metadata from the image before encoding.
        pixels.Strip();
        pixels.Quality = (uint)quality;
        // Setting the colour type forces the JPEG to the component count that the dictionary will
        // declare.
        pixels.ColorType = components == 1 ? ColorType.Grayscale : ColorType.TrueColor;
        var data = pixels.ToByteArray(MagickFormat.Jpeg);
        // Keep the result only when its frame header agrees with the picture's size and
        // component count.
        if (JpegFrame(data) is not (int width, int height, int jpegComponents) || width != pixels.Width || height != pixels.Height || jpegComponents != components)
            return null;
        return (data, "/DCTDecode", null);
    }

    private static (byte[] Data, string Filter, (int Colors, int Columns)? Parms)? EncodeFlate(MagickImage pixels, int components)
    {
        pixels.Depth = 8;
        // Any component count other than 1 or 3 is written as CMYK.
        var format = components == 1 ? MagickFormat.Gray : components == 3 ? MagickFormat.Rgb : MagickFormat.Cmyk;
        var raw = pixels.ToByteArray(format);
        var stride = (int)pixels.Width * components;
        // Example: 100×50 RGB gives a stride of 300 and expects 15000 bytes; any other length
        // returns null and the image is left alone.
        if (raw.Length != stride * (int)pixels.Height) return null;
        // PNG's per-row filter choice in a PDF stream: it changes nothing about the pixels, and it
        // makes deflate pay on grey and colour alike.
        return (Deflate(PngPredict(raw, stride, (int)pixels.Height, components)), "/FlateDecode", (components, (int)pixels.Width));
    }

    private static void Deflate(PdfDictionary dictionary)
    {
        var type = dictionary.Elements.GetName("/Type");
        // Metadata, object streams, cross-reference streams and streams with an external file
        // entry are never touched.
        if (type is "/Metadata" or "/ObjStm" or "/XRef" || dictionary.Elements.ContainsKey("/F")) return;
        var filters = Filters(dictionary);
        var data = dictionary.Stream.Value;
        // Streams under 64 bytes are skipped.
        if (data.Length < 64) return;
        try
        {
            if (filters.Length == 0)
            {
                var packed = Deflate(data);
                if (packed.Length >= data.Length) return;
                dictionary.Stream.Value = packed;
                dictionary.Elements.SetName("/Filter", "/FlateDecode");
            }
            else if (filters is ["/FlateDecode"])
            {
                // Inflating and re-deflating leaves the decoded bytes unchanged, so the filter and
                // any predictor parameters still apply; only a smaller result is kept.
                var packed = Deflate(Inflate(data));
                if (packed.Length < data.Length) dictionary.Stream.Value = packed;
            }
            else if (filters is ["/RunLengthDecode"])
            {
                // A run-length stream is expanded and stored as flate instead, but only when that
                // is smaller.
                var packed = Deflate(UndoRunLength(data));
                if (packed.Length >= data.Length) return;
                dictionary.Stream.Value = packed;
                dictionary.Elements.SetName("/Filter", "/FlateDecode");
            }
        }
        catch (InvalidDataException)
        {
            // Leave a stream we cannot round-trip exactly as it was.
        }
    }

    private static string[] Filters(PdfDictionary dictionary) =>
        Resolve(dictionary.Elements["/Filter"]) switch
        {
            PdfName name => [name.Value],
            PdfArray array => [.. array.Elements.Select(e => Resolve(e) is PdfName n ? n.Value : "?")],
            _ => [],
        };

    /// <summary>
    /// Returns the parameters dictionary, or the only element of a one-element array, and null
    /// otherwise.
    /// </summary>
    private static PdfDictionary? Parms(PdfDictionary dictionary) =>
        Resolve(dictionary.Elements["/DecodeParms"]) switch
        {
            PdfDictionary d => d,
            PdfArray { Elements: { Count: 1 } } a => Resolve(a.Elements[0]) as PdfDictionary,
            _ => null,
        };

    /// <summary>
    /// Example: [/ICCBased profile] whose profile has /N 3 gives 3; an unrecognised or malformed
    /// space gives 0.
    /// </summary>
    private static int Components(PdfItem colorSpace) => colorSpace switch
    {
        PdfName { Value: "/DeviceGray" } => 1,
        PdfName { Value: "/DeviceRGB" } => 3,
        PdfName { Value: "/DeviceCMYK" } => 4,
        PdfArray { Elements.Count: > 0 } array => (Resolve(array.Elements[0]) as PdfName)?.Value switch
        {
            "/CalGray" => 1,
            "/CalRGB" => 3,
            "/ICCBased" when array.Elements.Count > 1 && Resolve(array.Elements[1]) is PdfDictionary profile
                && profile.Elements.GetInteger("/N") is (1 or 3 or 4) and var n => n,
            _ => 0,
        },
        _ => 0,
    };

    /// <summary>
    /// A reference to a name object becomes a plain PdfName so the name patterns elsewhere match
    /// it; other references resolve to their target, and direct items are returned as they are.
    /// </summary>
    internal static PdfItem Resolve(PdfItem item) => item is PdfReference r
        && r.Value is PdfNameObject { Value: var name }
        ? new PdfName(name)
        : item is PdfReference reference ? reference.Value : item;

    /// <summary>
    /// Data with a bad zlib header or body throws InvalidDataException, which Deflate catches.
    /// </summary>
    private static byte[] Inflate(byte[] data)
    {
        using var stream = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
        using var output = new MemoryStream();
        stream.CopyTo(output);
        return output.ToArray();
    }

    private static byte[] Deflate(byte[] data)
    {
        using var output = new MemoryStream();
        // The zlib stream is disposed before the buffer is read so that its final block and
        // checksum are written; leaveOpen keeps the buffer usable after that.
        using (var deflate = new ZLibStream(output, CompressionLevel.SmallestSize, leaveOpen: true))
            deflate.Write(data);
        return output.ToArray();
    }

    /// <summary>
    /// A length byte from 0 to 127 copies the next length+1 bytes; 129 to 255 repeats the next byte
    /// 257−length times; 128 ends the data. Example: 253 followed by 0x41 gives four 0x41 bytes. A
    /// cut-off literal copies only what remains.
    /// </summary>
    private static byte[] UndoRunLength(byte[] data)
    {
        using var output = new MemoryStream(data.Length * 2);
        for (var i = 0; i < data.Length;)
        {
            var length = data[i++];
            if (length == 128) break;
            if (length < 128)
            {
                var count = Math.Min(length + 1, data.Length - i);
                output.Write(data, i, count);
                i += count;
            }
            else if (i < data.Length)
            {
                var value = data[i++];
                for (var n = 0; n < 257 - length; n++)
                    output.WriteByte(value);
            }
        }
        return output.ToArray();
    }

    /// <summary>
    /// Each input row is one filter byte followed by stride bytes, and left, up and up-left come
    /// from rows already decoded. Returns null on short data or an unknown filter type.
    /// </summary>
    private static byte[]? UndoPngPredictor(byte[] data, int stride, int rows, int bpp)
    {
        if (data.Length < (long)(stride + 1) * rows) return null;
        var output = new byte[stride * rows];
        var zero = new byte[stride];
        for (var row = 0; row < rows; row++)
        {
            var filter = data[row * (stride + 1)];
            var source = data.AsSpan(row * (stride + 1) + 1, stride);
            var current = output.AsSpan(row * stride, stride);
            var previous = row == 0 ? zero : output.AsSpan((row - 1) * stride, stride);
            for (var i = 0; i < stride; i++)
            {
                var left = i >= bpp ? current[i - bpp] : (byte)0;
                var up = previous[i];
                var upLeft = i >= bpp ? previous[i - bpp] : (byte)0;
                var predictor = filter switch
                {
                    0 => 0,
                    1 => left,
                    2 => up,
                    3 => (left + up) / 2,
                    4 => Paeth(left, up, upLeft),
                    _ => -1,
                };
                if (predictor < 0) return null;
                current[i] = (byte)(source[i] + predictor);
            }
        }
        return output;
    }

    /// <summary>
    /// Each row is tried with all five PNG filters, and the one with the lowest cost is written as
    /// a filter byte followed by its residuals; on a tie the lower filter number wins.
    /// </summary>
    private static byte[] PngPredict(byte[] raw, int stride, int rows, int bpp)
    {
        var output = new byte[(stride + 1) * rows];
        var candidates = new byte[5][];
        for (var f = 0; f < candidates.Length; f++)
            candidates[f] = new byte[stride];
        var zero = new byte[stride];
        for (var row = 0; row < rows; row++)
        {
            var current = raw.AsSpan(row * stride, stride);
            var previous = row == 0 ? zero : raw.AsSpan((row - 1) * stride, stride);
            var filter = 0;
            var score = long.MaxValue;
            for (var f = 0; f < candidates.Length; f++)
            {
                var candidate = candidates[f];
                // Signed-byte sum of absolute residuals: the deflate-friendly cost function.
                long cost = 0;
                for (var i = 0; i < stride; i++)
                {
                    var left = i >= bpp ? current[i - bpp] : (byte)0;
                    var up = previous[i];
                    var upLeft = i >= bpp ? previous[i - bpp] : (byte)0;
                    var predictor = f switch
                    {
                        0 => 0,
                        1 => left,
                        2 => up,
                        3 => (left + up) / 2,
                        _ => Paeth(left, up, upLeft),
                    };
                    var residual = (byte)(current[i] - predictor);
                    candidate[i] = residual;
                    // A residual is counted by its distance from zero as a signed byte, so 250
                    // costs 6.
                    cost += residual < 128 ? residual : 256 - residual;
                }
                if (cost < score) { score = cost; filter = f; }
            }
            output[row * (stride + 1)] = (byte)filter;
            candidates[filter].CopyTo(output.AsSpan(row * (stride + 1) + 1));
        }
        return output;
    }

    /// <summary>
    /// Returns whichever neighbour is closest to a + b − c, preferring left, then up, then up-left
    /// on ties.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>
    /// Walks the marker segments that follow the two start bytes and reads the first start-of-frame
    /// header; C4, C8 and CC are excluded. Height is read from offsets 5–6, width from 7–8 and the
    /// component count from 9. A byte that is not a marker ends the search with null.
    /// </summary>
    private static (int Width, int Height, int Components)? JpegFrame(byte[] jpeg)
    {
        for (var i = 2; i + 9 < jpeg.Length;)
        {
            if (jpeg[i] != 0xff) return null;
            var marker = jpeg[i + 1];
            var length = (jpeg[i + 2] << 8) | jpeg[i + 3];
            if (marker is >= 0xc0 and <= 0xcf and not 0xc4 and not 0xc8 and not 0xcc)
                return ((jpeg[i + 7] << 8) | jpeg[i + 8], (jpeg[i + 5] << 8) | jpeg[i + 6], jpeg[i + 9]);
            i += 2 + length;
        }
        return null;
    }

    private sealed record DecodedPicture(MagickImage Image, int Components, bool WasJpeg);
}
