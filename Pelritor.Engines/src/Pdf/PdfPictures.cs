using ImageMagick;

namespace Pelritor.Engines.Pdf;

/// <summary>
/// Prepares pictures for re-embedding: PNG writing that keeps an alpha channel only
/// when the image has one, CMYK-to-RGB conversion, and a re-encoded copy of PNGs whose
/// stored depth or colour type needs it.
/// </summary>
internal static class PdfPictures
{
    /// <summary>Writes a PNG whose format follows the image: with alpha, 8-bit gray, or RGB.</summary>
    public static void WritePng(IMagickImage<byte> image, Stream stream)
        => image.Write(stream, Prepare(image));

    /// <summary>Writes a PNG whose format follows the image: with alpha, 8-bit gray, or RGB.</summary>
    public static void WritePng(IMagickImage<byte> image, string path)
        => image.Write(path, Prepare(image));

    /// <summary>
    /// The path to load a picture from for editing: the original, or — when it must
    /// change — a copy under <paramref name="folder"/> for the caller to delete
    /// afterwards (an unchanged file is returned as it is).
    /// </summary>
    public static string Readable(string picture, string folder)
    {
        if (IsCmykJpeg(picture))
        {
            using MagickImage cmyk = new(picture);
            ToRgb(cmyk);
            cmyk.Quality = Math.Max(cmyk.Quality, 92);
            Directory.CreateDirectory(folder);
            string copy = Path.Combine(folder, $"{Guid.NewGuid():N}.jpg");
            cmyk.Write(copy, MagickFormat.Jpeg);
            return copy;
        }

        if (!NeedsReencoding(picture))
            return picture;
        using MagickImage image = new(picture);
        Directory.CreateDirectory(folder);
        string writable = Path.Combine(folder, $"{Guid.NewGuid():N}.png");
        WritePng(image, writable);
        return writable;
    }

    /// <summary>
    /// Makes a CMYK image sRGB: through the colour profile when it is a CMYK one,
    /// otherwise by a plain colour-space change. Other colour spaces are left as they are.
    /// </summary>
    public static void ToRgb(IMagickImage<byte> image)
    {
        if (image.ColorSpace != ColorSpace.CMYK)
            return;
        IColorProfile? profile = image.GetColorProfile();
        if (profile is { ColorSpace: ColorSpace.CMYK })
            image.TransformColorSpace(ColorProfiles.SRGB);
        else
            image.ColorSpace = ColorSpace.sRGB;
    }

    /// <summary>
    /// True when the file is a JPEG whose colour space is CMYK; false as well when the
    /// file cannot be read.
    /// </summary>
    internal static bool IsCmykJpeg(string path)
    {
        try
        {
            MagickImageInfo info = new(path);
            return info.Format is MagickFormat.Jpeg or MagickFormat.Jpg
                && info.ColorSpace == ColorSpace.CMYK;
        }
        catch (MagickException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when a PNG's stored bit depth is not 8, or its colour type is not gray,
    /// RGB, gray with alpha or RGBA. MagickImage reports its canonical depth, not the
    /// file's, so the header is read directly.
    /// </summary>
    internal static bool NeedsReencoding(string path)
    {
        Span<byte> header = stackalloc byte[26];
        using (FileStream image = File.OpenRead(path))
        {
            if (image.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length)
                return false;
        }
        ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
        if (!header[..8].SequenceEqual(signature) || !header.Slice(12, 4).SequenceEqual("IHDR"u8))
            return false;
        byte depth = header[24];
        byte colorType = header[25];
        return depth != 8 || colorType is not (0 or 2 or 4 or 6);
    }

    private static MagickFormat Prepare(IMagickImage<byte> image)
    {
        if (image.HasAlpha)
            return MagickFormat.Png32;
        if (image.ColorType is ColorType.Bilevel or ColorType.Grayscale)
            { image.Settings.SetDefine(MagickFormat.Png, "bit-depth", "8"); image.Settings.SetDefine(MagickFormat.Png, "color-type", "0"); return MagickFormat.Png; }
        return MagickFormat.Png24;
    }
}
