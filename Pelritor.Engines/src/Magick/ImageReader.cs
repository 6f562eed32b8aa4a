/*
 * Turns a file into a MagickImageCollection chosen by format id; the caller owns the collection
 * and must dispose it. A few formats go to dedicated readers. Pictures packaged inside another
 * file are pulled out as bytes and decoded by ReadPackaged with that format's settings. Everything
 * else is read by ImageMagick with settings from Settings and then corrected for its format. On a
 * read failure the partly filled collection is disposed before the exception leaves.
 */
using Pelritor.Core.Presets;
using Pelritor.Engines.Media;
using ImageMagick;
using ImageMagick.Formats;

namespace Pelritor.Engines.Magick;

/// <summary>
/// Reads every picture source this application handles, including formats ImageMagick has no reader
/// for. Many readers return a collection; <see cref="ImageEncoder"/> decides what maps onto it.
/// </summary>
public static class ImageReader
{
    /// <summary>
    /// The lowest density a metafile is rendered at, so that a small drawing still comes out at a
    /// usable size.
    /// </summary>
    private const int MinimumMetafileDpi = 150;

    public static MagickImageCollection Read(
        string path, string formatId, Preset preset, CancellationToken cancellationToken = default)
    {
        // Formats stored as named parts inside an archive, and formats nothing in ImageMagick reads at
        // all, are picked apart first; these engines decode to pixels for ImageMagick to encode.
        if (formatId == "apng") return Apng.Read(path);
        if (formatId == "ani") return Ani.Read(path);
        // When Dicom.TryRead returns null, the file falls through to ImageMagick's own reader.
        if (formatId == "dcm") { var dicom = Dicom.TryRead(path); if (dicom is not null) return dicom; }
        if (formatId == "livp") return ReadLivePhoto(path, preset);
        if (formatId == "kra") return ReadPackaged(Krita.ReadMerged(path), "png", preset);
        if (formatId == "pdn") return new MagickImageCollection { PaintNet.ReadFlattened(path) };
        if (formatId == "xcf") return new MagickImageCollection { Xcf.ReadFlattened(path, cancellationToken) };
        if (formatId == "vtf") return Vtf.Read(path);
        if (formatId == "exe") return ReadPackaged(ProgramIcon.Read(path), "ico", preset);
        // FITS data is rendered to pixels, debayered or not as the preset's image options say.
        if (formatId == "fits") return new MagickImageCollection { FitsRendering.ToMagick(Fits.Read(path), preset.Image.FitsDebayer) };

        var frames = new MagickImageCollection();
        var settings = Settings(formatId, preset);
        try
        {
            frames.Read(path, settings);
            // These corrections run only after a successful read and change the frames in place.
            if (formatId == "dds")
                DdsChannelOrder.Correct(path, frames);
            if (formatId == "raw") RawTone.ToSrgb(frames);
        }
        catch (MagickException exception) when (formatId == "dcm")
        {
            frames.Dispose();
            throw new InvalidOperationException(
                "This DICOM image is compressed in a way Pelritor can't read (more than 8 bits per sample, or an unusual compression). Export it uncompressed from the viewing software and try again. (" + exception.Message + ")",
                exception);
        }
        catch
        {
            frames.Dispose();
            throw;
        }

        // Each frame of a metafile keeps the density it was rendered at.
        if (formatId is "emf" or "wmf")
        {
            // The density passed in the read settings is set on every frame.
            var density = settings.Density;
            if (density is not null)
                foreach (var frame in frames)
                    frame.Density = density;
        }

        // A MIFF palette image with transparency is turned into a direct-colour image, its pixels
        // written back so that the transparency is kept.
        if (formatId == "miff")
            foreach (var frame in frames.Where(i => i.ClassType == ClassType.Pseudo && i.HasAlpha))
            {
                // The pixels are taken while the frame is still a palette image, then imported
                // again as RGBA bytes at the same size.
                byte[] pixels;
                using (var view = frame.GetPixels())
                    pixels = view.ToByteArray(PixelMapping.RGBA)!;
                frame.ClassType = ClassType.Direct;
                frame.ImportPixels(pixels, new PixelImportSettings(
                    frame.Width, frame.Height, StorageType.Char, PixelMapping.RGBA));
            }
        return frames;
    }

    /// <summary>
    /// Reads the still photo out of a Live Photo, whatever archive and container it is packaged in.
    /// It uses the same decoders as a file of that format would.
    /// </summary>
    private static MagickImageCollection ReadLivePhoto(string path, Preset preset)
    {
        var (data, format) = LivePhotoSource.ReadStill(path);
        return ReadPackaged(data, format, preset);
    }

    /// <summary>
    /// Decodes a picture held in memory in a format ImageMagick understands, using the reading options
    /// that apply to that format. A source not yet written to file reads the same way.
    /// </summary>
    private static MagickImageCollection ReadPackaged(byte[] data, string format, Preset preset)
    {
        var settings = Settings(format, preset);
        // Bytes carry no file name, so the decoder is named outright.
        settings.Format = ImageEncoder.ToMagickFormat(format);
        var frames = new MagickImageCollection();
        try { frames.Read(data, settings); return frames; }
        catch { frames.Dispose(); throw; }
    }

    internal static MagickReadSettings Settings(string formatId, Preset preset)
    {
        var settings = new MagickReadSettings();
        // Formats ImageMagick cannot tell by their content are read through the coder named for them.
        if (ImageEncoder.ExplicitCoder.Contains(formatId)) settings.Format = ImageEncoder.ToMagickFormat(formatId);
        switch (formatId)
        {
            case "raw":
                // Camera raw files are read through the DNG decoder with the camera's white balance,
                // sRGB output and AHD interpolation.
                settings.Format = MagickFormat.Dng;
                settings.SetDefines(new DngReadDefines
                {
                    UseCameraWhiteBalance = true,
                    UseAutoWhiteBalance = false,
                    OutputColor = DngOutputColor.SRGB,
                    InterpolationQuality = DngInterpolation.Ahd,
                    DisableAutoBrightness = false,
                });
                break;
            case "psd":
            case "psb":
                // Only the first frame, the merged picture, is wanted.
                settings.FrameIndex = 0;
                settings.FrameCount = 1;
                break;
            case "emf":
            case "wmf":
                // The requested render DPI is clamped to 36–1200 and then raised to at least 150.
                // For example, 72 becomes 150 and 2000 becomes 1200.
                var dpi = Math.Max(MinimumMetafileDpi, Math.Clamp(preset.Pdf.RenderDpi, 36, 1200));
                settings.Density = new Density(dpi, dpi, DensityUnit.PixelsPerInch);
                // The area around the drawing stays transparent.
                settings.BackgroundColor = MagickColors.Transparent;
                break;
        }
        return settings;
    }
}
