using ImageMagick;
using PdfSharp.Pdf;

namespace Pelritor.Engines.Pdf;

internal static partial class PdfCompressor
{
    /// <summary>
    /// The pixels of an image XObject: a JPEG as it is, or 8-bit gray, RGB or CMYK samples behind
    /// no filter, Flate (with or without a PNG predictor) or run-length. Null for anything this
    /// cannot read back exactly — masks, indexed colours, other depths, decode arrays, other filters.
    /// </summary>
    private static DecodedPicture? Decode(PdfDictionary image)
    {
        if (image.Stream is null || image.Elements.GetBoolean("/ImageMask") || image.Elements.ContainsKey("/Decode"))
            return null;
        var width = image.Elements.GetInteger("/Width");
        var height = image.Elements.GetInteger("/Height");
        var components = Components(Resolve(image.Elements["/ColorSpace"]));
        if (width <= 0 || height <= 0 || components == 0 || (long)width * height * components > int.MaxValue / 2)
            return null;
        var data = image.Stream.Value;
        var filters = Filters(image);
        try
        {
            if (filters is ["/DCTDecode"])
            {
                // A CMYK JPEG may be stored inverted (Adobe); leaving it as it is is the only safe answer.
                if (components == 4) return null;
                var jpeg = new MagickImage(data);
                if (jpeg.Width != width || jpeg.Height != height || JpegFrame(data) is not (_, _, var stored) || stored != components)
                {
                    jpeg.Dispose();
                    return null;
                }
                return new DecodedPicture(jpeg, components, true);
            }
            if (image.Elements.GetInteger("/BitsPerComponent") != 8)
                return null;
            byte[]? raw = filters switch
            {
                [] => data,
                ["/FlateDecode"] => Inflate(data),
                ["/RunLengthDecode"] => UndoRunLength(data),
                _ => null,
            };
            var stride = width * components;
            if (raw is not null && filters is ["/FlateDecode"] && Parms(image) is { } parms)
            {
                var predictor = parms.Elements.GetInteger("/Predictor");
                if (predictor >= 10)
                    raw = UndoPngPredictor(raw, stride, height, components);
                else if (predictor > 1)
                    return null;
            }
            if (raw is null || raw.Length < stride * height)
                return null;
            var settings = new MagickReadSettings
            {
                Width = (uint)width,
                Height = (uint)height,
                Depth = 8,
                Format = components switch { 1 => MagickFormat.Gray, 3 => MagickFormat.Rgb, _ => MagickFormat.Cmyk },
            };
            return new DecodedPicture(new MagickImage(raw.AsSpan(0, stride * height), settings), components, false);
        }
        catch (Exception e) when (e is InvalidDataException or MagickException)
        {
            return null;
        }
    }
}
