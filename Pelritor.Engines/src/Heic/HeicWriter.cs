/*
 * Converts one input into one or more HEIC files. ConvertAsync first has Prepare decode the input,
 * pick its frames and write each as an 8-bit PNG in the work directory, keeping its ICC and EXIF
 * bytes aside. Then, for each picture, EncodeAsync runs ffmpeg with the argument list from
 * Arguments to get a raw HEVC stream, and hands the parsed stream to HeifFile.Write. Arguments and
 * EncodeAsync both call Layout to get the tile grid, so the tiles ffmpeg codes match the grid the
 * container declares.
 */
using System.Globalization;
using Pelritor.Core.Conversion;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Magick;
using Pelritor.Engines.Media;
using ImageMagick;

namespace Pelritor.Engines.Heic;

/// <summary>
/// HEIC writer: ffmpeg encodes HEVC intra frames, HeifFile wraps them in a HEIF
/// container. Images larger than one tile are coded as 512×512 tiles assembled into a grid.
/// </summary>
internal static class HeicWriter
{
    public const int TileSize = 512;

    public static async Task<IReadOnlyList<string>> ConvertAsync(
        string ffmpeg, ConversionStep step, IProgress<double> progress, CancellationToken cancellationToken)
    {
        // Image decoding and PNG writing in Prepare are synchronous, so they run on the thread
        // pool, and the first 15% of progress covers this step.
        List<Picture> pictures = await Task.Run(() => Prepare(step, cancellationToken), cancellationToken);
        progress?.Report(0.15);

        List<string> written = [];
        for (int i = 0; i < pictures.Count; i++)
        {
            Picture picture = pictures[i];
            // The remaining 85% is split evenly. With 4 pictures each gets 0.2125, so picture 2
            // (i=1) spans 0.3625 to 0.575, and the time-based estimate stops at 95% of that span
            // until encoding returns.
            double share = 0.85 / pictures.Count;
            double low = 0.15 + i * share;
            byte[] bytes;
            using (ProgressEstimate.Start(progress, TimeSpan.FromSeconds(5), low, low + share * 0.95))
            {
                bytes = await EncodeAsync(ffmpeg, picture.Png, picture.Width, picture.Height, picture.IccProfile,
                    picture.Exif, step.Preset.Image.Quality, step.WorkDirectory, cancellationToken);
            }
            // The _p1, _p2 suffixes are used only when there are several pictures. If Allocate
            // returns null, nothing is written and the file is left out of the result.
            string output = step.Output.Allocate("heic", pictures.Count > 1 ? $"_p{i + 1}" : null);
            if (output != null)
            {
                await File.WriteAllBytesAsync(output, bytes, cancellationToken);
                written.Add(output);
            }
        }

        progress?.Report(1);
        return written;
    }

    internal static async Task<byte[]> EncodeAsync(
        string ffmpeg, string png, int width, int height, byte[] iccProfile, byte[] exif, int quality,
        string workDirectory, CancellationToken cancellationToken)
    {
        // The unique name keeps repeated or concurrent encodes in one work directory from
        // overwriting each other's stream.
        string stream = Path.Combine(workDirectory, $"heic-{Guid.NewGuid():N}.hevc");
        ProcessResult result = await FfmpegRunner.RunAsync(
            ffmpeg,
            Arguments(png, stream, width, height, quality),
            cancellationToken: cancellationToken);
        if (result.ExitCode != 0)
        {
            string reason = FfmpegRunner.Summarize(result.StandardError);
            throw new InvalidOperationException(
                $"FFmpeg failed (exit code {result.ExitCode}){(reason.Length > 0 ? ": " + reason : ".")}");
        }

        byte[] data = await File.ReadAllBytesAsync(stream, cancellationToken);
        (int columns, int rows, int tileWidth, int tileHeight) = Layout(width, height);
        // Layout gets the same width and height here as in Arguments, so the tile size and grid
        // declared in the container match the frames ffmpeg produced.
        return HeifFile.Write(new HeifImage(width, height, HevcStream.Parse(data), tileWidth, tileHeight, columns, rows, iccProfile, exif));
    }

    private static List<Picture> Prepare(ConversionStep step, CancellationToken cancellationToken)
    {
        using MagickImageCollection collection = ImageReader.Read(step.InputPath, step.From, step.Preset, cancellationToken);
        List<Picture> pictures = [];
        foreach (IMagickImage<byte> image in ImageEncoder.SelectFrames(collection, AvifSequence.SourceFormat(step.From, step.InputPath), "heic"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            ImageEncoder.ApplyOptions(image, step.Preset.Image, "heic");

            byte[] iccProfile = image.GetColorProfile()?.ToByteArray();

            // Orientation is baked into the pixels, so the copy is rewritten to "upright"
            // and then has its thumbnail dropped, since the preview would keep the old one
            byte[] exif = null;
            IExifProfile exifProfile = image.GetExifProfile();
            if (exifProfile != null)
            {
                exifProfile.SetValue(ExifTag.Orientation, (ushort)1);
                exifProfile.RemoveThumbnail();
                exif = exifProfile.ToByteArray();
            }

            string png = Path.Combine(step.WorkDirectory, $"heic-{Guid.NewGuid():N}.png");
            // Strip runs after the ICC and EXIF bytes were taken, so the PNG carries only pixels
            // and the metadata reaches the container through HeifImage.
            image.Strip();
            image.Depth = 8;
            image.Write(png, MagickFormat.Png24);
            pictures.Add(new Picture(png, (int)image.Width, (int)image.Height, iccProfile, exif));
        }
        return pictures;
    }

    internal static (int columns, int rows, int tileWidth, int tileHeight) Layout(int width, int height)
    {
        if (width <= TileSize && height <= TileSize)
            return (1, 1, width + (width & 1), height + (height & 1));
        // Larger images are split into 512-pixel tiles using ceiling division. For example,
        // 1000×600 gives 2 columns, 2 rows and a 1024×1024 canvas.
        return ((width + TileSize - 1) / TileSize, (height + TileSize - 1) / TileSize, TileSize, TileSize);
    }

    /// <summary>
    /// Maps quality 1..100 linearly onto CRF: 100 gives 10, 50 gives 30, and 1 gives 49.6, which
    /// rounds to 50. The outer clamp keeps the result within 0..51.
    /// </summary>
    internal static int Crf(int quality) =>
        Math.Clamp((int)Math.Round(50 - 0.4 * Math.Clamp(quality, 1, 100)), 0, 51);

    internal static List<string> Arguments(string png, string output, int width, int height, int quality)
    {
        (int columns, int rows, int tileWidth, int tileHeight) = Layout(width, height);
        int canvasWidth = columns * tileWidth;
        int canvasHeight = rows * tileHeight;

        List<string> filters = [];
        if (canvasWidth != width || canvasHeight != height)
        {
            // Pad to a whole number of tiles, smearing the edge pixels into the padding
            filters.Add($"pad={canvasWidth}:{canvasHeight}:0:0");
            filters.Add($"fillborders=right={canvasWidth - width}:bottom={canvasHeight - height}:mode=smear");
        }
        // Converts to BT.601 full-range YUV, matching the colormatrix=smpte170m and range=full
        // settings passed to x265 below.
        filters.Add("scale=out_color_matrix=bt601:out_range=pc");
        filters.Add("format=yuv420p");
        // untile cuts the padded canvas into columns×rows frames of one tile each, so the stream
        // carries one frame per tile.
        if (columns * rows > 1)
            filters.Add($"untile={columns}x{rows}");

        return
        [
            .. MediaEncoding.Common,
            "-i", png,
            "-vf", string.Join(',', filters),
            "-c:v", "libx265",
            "-preset", "medium",
            "-crf", Crf(quality).ToString(CultureInfo.InvariantCulture),
            "-force_key_frames", "expr:1",
            // Every forced keyframe is coded as an IDR frame, so each tile decodes on its own
            "-forced-idr", "1",
            "-x265-params", "bframes=0:open-gop=0:info=0:range=full:colormatrix=smpte170m:log-level=error",
            "-f", "hevc",
            output,
        ];
    }

    private sealed record Picture(string Png, int Width, int Height, byte[] IccProfile, byte[] Exif);
}
