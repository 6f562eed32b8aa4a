/*
 * Writes a CMYK ImageMagick frame onto a PDFsharp page as a CMYK image XObject. Place builds the
 * image dictionary and takes its color space from ColorSpaceOf. It then encodes the pixels either
 * as a JPEG (DCTDecode) or as zlib-compressed raw CMYK bytes, which may carry an alpha soft mask.
 * The image is registered as a document object and listed under the page's /XObject resources. A
 * new content stream draws it into the given box.
 */
using ImageMagick;
using Pelritor.Engines.Pdf;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using System.IO.Compression;
using System.Globalization;
using System.Text;

namespace Pelritor.Engines.Pdf;

/// <summary>
/// Writes a CMYK frame into a page as a CMYK image XObject instead of
/// a converted raster.
/// </summary>
internal static class CmykPictures
{
    /// <summary>
    /// Only frames that ImageMagick reports as CMYK qualify; frames in any other color space return
    /// false.
    /// </summary>
    public static bool Keeps(IMagickImage<byte> frame)
        => frame.ColorSpace == ColorSpace.CMYK;

    /// <summary>
    /// Adobe draws CMYK JPEGs inverted, so its colorants are stored
    /// negated; a consumer reading the Adobe APP14 transform flag must
    /// be told to invert them back.
    /// </summary>
    public static void Place(PdfDocument document, PdfPage page, IMagickImage<byte> frame,
        bool asJpeg, uint quality, XRect box)
    {
        PdfDictionary image = new(document);
        image.Elements.SetName("/Type", "/XObject");
        image.Elements.SetName("/Subtype", "/Image");
        image.Elements.SetInteger("/Width", (int)frame.Width);
        image.Elements.SetInteger("/Height", (int)frame.Height);
        image.Elements.SetInteger("/BitsPerComponent", 8);
        // The color space is either the name /DeviceCMYK or an [/ICCBased ref] array pointing at a
        // separately added profile stream.
        image.Elements["/ColorSpace"] = ColorSpaceOf(document, frame);

        // A DCT stream carries no alpha channel here, so frames with alpha always take the Flate
        // branch, where an /SMask can be attached.
        if (asJpeg && !frame.HasAlpha)
        {
            using IMagickImage<byte> keep = frame.Clone();
            keep.Quality = quality;
            byte[] jpeg = keep.ToByteArray(MagickFormat.Jpeg);
            image.Elements.SetName("/Filter", "/DCTDecode");
            // Decode(4) gives [1 0 1 0 1 0 1 0], which maps each of the four components back the
            // other way.
            if (HasAdobeMarker(jpeg))
                image.Elements["/Decode"] = Decode(4);
            image.CreateStream(jpeg);
        }
        else
        {
            using IPixelCollection<byte> pixels = frame.GetPixels();
            image.Elements.SetName("/Filter", "/FlateDecode");
            // Samples are interleaved C, M, Y, K, one byte each, so a 10×10 frame gives 400 bytes
            // before compression.
            image.CreateStream(Deflate(pixels.ToByteArray("CMYK")));
            if (frame.HasAlpha)
                image.Elements["/SMask"] = SoftMask(document, frame, pixels.ToByteArray("A"));
        }

        // Adding the object gives it an indirect reference, which the /XObject entry below needs.
        document.Internals.AddObject(image);

        PdfResources resources = page.Resources;
        PdfDictionary xObjects = resources.Elements.GetDictionary("/XObject");
        if (xObjects == null)
        {
            xObjects = new PdfDictionary(document);
            resources.Elements["/XObject"] = xObjects;
        }
        // The name numbers on from the current entry count: with two XObjects already listed, this
        // one becomes /PelritorCmyk3.
        string name = $"/PelritorCmyk{xObjects.Elements.Count + 1}";
        xObjects.Elements[name] = image.Reference;

        // The box is measured from the top of the page, while PDF user space starts at the bottom.
        // On a 792-point page, a box at Y 72 with height 200 puts its lower edge at 520.
        double y = page.Height.Point - box.Y - box.Height;
        IFormatProvider culture = CultureInfo.InvariantCulture;
        // The cm matrix scales the unit-square image to the box size and moves it to the box
        // corner, and q/Q keep that change local. The invariant culture keeps '.' as the decimal
        // separator, and at most three decimals are written.
        string content = string.Create(culture,
            $"q {box.Width:0.###} 0 0 {box.Height:0.###} {box.X:0.###} {y:0.###} cm {name} Do Q\n");
        // The drawing goes into a content stream appended after the existing ones, so the image
        // paints over what the page already shows.
        page.Contents.AppendContent()
            .CreateStream(System.Text.Encoding.ASCII.GetBytes(content));
    }

    /// <summary>
    /// Uses the frame's CMYK profile as an ICC-based space when it has
    /// one, otherwise DeviceCMYK.
    /// </summary>
    private static PdfItem ColorSpaceOf(PdfDocument document, IMagickImage<byte> frame)
    {
        IColorProfile profile = frame.GetColorProfile();
        // A profile is embedded only when it is a CMYK profile with a non-empty byte array;
        // otherwise the plain device space is used.
        if (profile is null || profile.ColorSpace != ColorSpace.CMYK ||
            profile.ToByteArray() is not { Length: > 0 } bytes)
            return new PdfName("/DeviceCMYK");

        PdfDictionary icc = new(document);
        // /N 4 declares four components, and /Alternate names the space a reader may use if it
        // cannot handle the profile.
        icc.Elements.SetInteger("/N", 4);
        icc.Elements.SetName("/Alternate", "/DeviceCMYK");
        icc.Elements.SetName("/Filter", "/FlateDecode");
        icc.CreateStream(Deflate(bytes));
        document.Internals.AddObject(icc);

        return new PdfArray(document)
        {
            Elements = { new PdfName("/ICCBased"), icc.Reference },
        };
    }

    /// <summary>
    /// The alpha plane becomes an 8-bit gray image with the frame's width and height, one byte per
    /// pixel.
    /// </summary>
    private static PdfReference SoftMask(PdfDocument document,
        IMagickImage<byte> frame, byte[] alpha)
    {
        PdfDictionary mask = new(document);
        mask.Elements.SetName("/Type", "/XObject");
        mask.Elements.SetName("/Subtype", "/Image");
        mask.Elements.SetInteger("/Width", (int)frame.Width);
        mask.Elements.SetInteger("/Height", (int)frame.Height);
        mask.Elements.SetInteger("/BitsPerComponent", 8);
        mask.Elements.SetName("/ColorSpace", "/DeviceGray");
        mask.Elements.SetName("/Filter", "/FlateDecode");
        mask.CreateStream(Deflate(alpha));
        document.Internals.AddObject(mask);
        return mask.Reference;
    }

    private static PdfArray Decode(int components)
    {
        PdfArray decode = new();
        for (int i = 0; i < components; i++)
        {
            decode.Elements.Add(new PdfInteger(1));
            decode.Elements.Add(new PdfInteger(0));
        }
        return decode;
    }

    /// <summary>Whether the stream carries an "Adobe" APP14 marker.</summary>
    internal static bool HasAdobeMarker(ReadOnlySpan<byte> jpeg)
    {
        // Scanning starts at offset 2 to step past the SOI marker. Each segment is FF, a marker
        // byte and a big-endian length that counts itself, so a segment at offset 2 with length 16
        // puts the next one at 20.
        int offset = 2;
        while (offset + 4 <= jpeg.Length && jpeg[offset] == 0xFF)
        {
            byte marker = jpeg[offset + 1];
            // EOI, or SOS followed by entropy-coded data, ends the header segments, so no APP14
            // can follow.
            if (marker is 0xD9 or 0xDA) return false;
            int length = (jpeg[offset + 2] << 8) | jpeg[offset + 3];
            // APP14 is marker EE. Its identifier is checked as the first five bytes after the
            // length field, and only when the span holds them.
            if (marker == 0xEE && length >= 7 && offset + 4 + 5 <= jpeg.Length &&
                jpeg.Slice(offset + 4, 5).SequenceEqual("Adobe"u8))
                return true;
            offset += 2 + length;
        }
        return false;
    }

    private static byte[] Deflate(byte[] data)
    {
        using MemoryStream output = new();
        // The zlib stream is disposed before ToArray so its final block and checksum are written.
        // ToArray still works on the closed MemoryStream.
        using (ZLibStream deflate = new(output, CompressionLevel.Optimal))
            deflate.Write(data);
        return output.ToArray();
    }
}
