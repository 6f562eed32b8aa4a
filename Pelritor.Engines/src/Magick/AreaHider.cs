using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Pelritor.Core.Presets;

using ImageMagick;

namespace Pelritor.Engines.Magick;

/// <summary>
/// Draws hidden areas onto an image: pixelated, blurred or covered with a
/// solid black box. Nothing outside the areas changes.
/// </summary>
public static class AreaHider
{
    public static void Apply(IMagickImage<byte> image, ImageOptions options)
    {
        if (!options.HidesAreas) return;

        int width = (int)image.Width;
        int height = (int)image.Height;
        double size = HideTool.EffectSize(options.HideStrength, width, height);

        foreach (HiddenArea area in options.HiddenAreas)
        {
            if (HideTool.PixelBounds(area, width, height) is not { } bounds) continue;

            switch ((area.Style ?? options.HideStyle))
            {
                case HideStyle.Blur:
                    Blur(image, bounds, size);
                    break;

                case HideStyle.Box:
                    Box(image, bounds);
                    break;

                default:
                    Pixelate(image, bounds, Math.Round(size));
                    break;
            }
        }

        DropPreviews(image);
    }

    /// <summary>
    /// Covers the whole picture with a blur or a mosaic.
    /// </summary>
    public static void Cover(IMagickImage<byte> image, HideStyle style, double size)
    {
        var bounds = (0, 0, (int)image.Width, (int)image.Height);
        if (style == HideStyle.Blur)
        {
            Blur(image, bounds, size);
        }
        else
        {
            Pixelate(image, bounds, size);
        }
    }

    /// <summary>
    /// Pixelates an area by averaging its pixels cell by cell. Cells are
    /// anchored to the picture, so the coarseness is the same wherever the
    /// area is moved and a selection does not re-frame the mosaic.
    /// </summary>
    public static void Pixelate(IMagickImage<byte> image, (int X, int Y, int Width, int Height) bounds, double cell)
    {
        cell = Math.Max(1, cell);
        int imageWidth = (int)image.Width;
        int imageHeight = (int)image.Height;
        (int x, int y, int width, int height) = bounds;
        if (width <= 0 || height <= 0) return;

        int firstX = HideTool.CellOf(x, cell);
        int lastX = HideTool.CellOf(x + width - 1, cell);
        int firstY = HideTool.CellOf(y, cell);
        int lastY = HideTool.CellOf(y + height - 1, cell);

        int areaX = Math.Max(0, HideTool.CellStart(firstX, cell));
        int areaRight = Math.Min(imageWidth, HideTool.CellStart(lastX + 1, cell));
        int areaY = Math.Max(0, HideTool.CellStart(firstY, cell));
        int areaBottom = Math.Min(imageHeight, HideTool.CellStart(lastY + 1, cell));
        int areaWidth = areaRight - areaX;
        int areaHeight = areaBottom - areaY;

        PixelMapping mapping = image.HasAlpha ? PixelMapping.RGBA : PixelMapping.RGB;
        int channels = image.HasAlpha ? 4 : 3;
        int cells = lastX - firstX + 1;
        int rows = lastY - firstY + 1;

        byte[] pixels;
        using (IPixelCollection<byte> collection = image.GetPixels())
        {
            pixels = collection.ToByteArray(areaX, areaY, (uint)areaWidth, (uint)areaHeight, mapping)
                ?? throw new InvalidOperationException("The picture's pixels could not be read.");
        }

        // Which cell each row and column of the area belongs to, and then
        // the sum and the count of every cell, in one pass over the pixels.
        var cellOfColumn = new int[areaWidth];
        for (int column = 0; column < areaWidth; column++)
        {
            cellOfColumn[column] = Math.Clamp(HideTool.CellOf(areaX + column, cell) - firstX, 0, cells - 1);
        }

        var cellOfRow = new int[areaHeight];
        for (int row = 0; row < areaHeight; row++)
        {
            cellOfRow[row] = Math.Clamp(HideTool.CellOf(areaY + row, cell) - firstY, 0, rows - 1);
        }

        var sums = new long[cells * rows * channels];
        var counts = new int[cells * rows];
        for (int row = 0; row < areaHeight; row++)
        {
            int rowOfCells = cellOfRow[row] * cells;
            int rowOfPixels = row * areaWidth * channels;

            for (int column = 0, offset = rowOfPixels; column < areaWidth; column++, offset += channels)
            {
                int where = rowOfCells + cellOfColumn[column];
                counts[where]++;

                int sum = where * channels;
                for (int channel = 0; channel < channels; channel++)
                {
                    sums[sum + channel] += pixels[offset + channel];
                }
            }
        }

        // Every cell gets the average of its own pixels.
        var averages = new byte[sums.Length];
        for (int cellIndex = 0; cellIndex < counts.Length; cellIndex++)
        {
            int count = counts[cellIndex];
            if (count == 0) continue;

            for (int channel = 0; channel < channels; channel++)
            {
                averages[cellIndex * channels + channel] = (byte)((sums[cellIndex * channels + channel] + count / 2) / count);
            }
        }

        // Only the requested area is drawn, not the whole cells around it.
        for (int row = y - areaY; row < y - areaY + height; row++)
        {
            int rowOfCells = cellOfRow[row] * cells;

            for (int column = x - areaX; column < x - areaX + width; column++)
            {
                int source = (rowOfCells + cellOfColumn[column]) * channels;
                Array.Copy(averages, source, pixels, (row * areaWidth + column) * channels, channels);
            }
        }

        using var part = new MagickImage();
        part.ReadPixels(pixels, new PixelReadSettings((uint)areaWidth, (uint)areaHeight, StorageType.Char, mapping));

        image.Composite(part, areaX, areaY, CompositeOperator.Copy);
        ClearExtraChannels(image, bounds);
    }

    /// <summary>
    /// Draws a solid black rectangle. The alpha channel is made opaque, so
    /// nothing is left to show through.
    /// </summary>
    public static void Box(IMagickImage<byte> image, (int X, int Y, int Width, int Height) bounds)
    {
        (int x, int y, int width, int height) = bounds;
        if (width <= 0 || height <= 0) return;

        using var box = new MagickImage(MagickColors.Black, (uint)width, (uint)height);
        box.ColorSpace = image.ColorSpace;
        if (image.HasAlpha)
        {
            box.Alpha(AlphaAction.Opaque);
        }

        image.Composite(box, x, y, CompositeOperator.Copy);
        ClearExtraChannels(image, bounds);
    }

    /// <summary>
    /// Sets the picture's extra channels to zero inside the area, so the
    /// hidden content is not kept in them.
    /// </summary>
    private static void ClearExtraChannels(IMagickImage<byte> image, (int X, int Y, int Width, int Height) bounds)
    {
        List<PixelChannel> extras = image.Channels.Where(channel => (int)channel >= 10).ToList();
        if (extras.Count is 0) return;

        (int x, int y, int width, int height) = bounds;
        using IMagickImage<byte> empty = image.CloneArea(new MagickGeometry(x, y, (uint)width, (uint)height));
        empty.ResetPage();
        foreach (PixelChannel channel in extras)
        {
            empty.Evaluate(Enum.Parse<Channels>(channel.ToString()), EvaluateOperator.Set, 0);
        }

        image.Composite(empty, x, y, CompositeOperator.Copy);
    }

    /// <summary>
    /// Blurs an area. For larger sigmas the area is first scaled down by a
    /// third of the sigma, blurred, and scaled back up, which keeps the work
    /// small.
    /// </summary>
    public static void Blur(IMagickImage<byte> image, (int X, int Y, int Width, int Height) bounds, double sigma)
    {
        sigma = Math.Max(1, sigma);
        int imageWidth = (int)image.Width;
        int imageHeight = (int)image.Height;
        (int x, int y, int width, int height) = bounds;
        if (width <= 0 || height <= 0) return;

        // Twice the sigma on every side, so the blur does not stop at
        // the edge of the area.
        int inset = (int)Math.Ceiling(2 * sigma);
        int left = Math.Max(0, x - inset);
        int top = Math.Max(0, y - inset);
        int right = Math.Min(imageWidth, x + width + inset);
        int bottom = Math.Min(imageHeight, y + height + inset);
        int blurWidth = right - left;
        int blurHeight = bottom - top;

        using IMagickImage<byte> part = image.CloneArea(new MagickGeometry(left, top, (uint)blurWidth, (uint)blurHeight));
        part.ResetPage();

        int step = Math.Max(1, (int)Math.Floor(sigma / 3));
        if (step > 1)
        {
            part.Scale(new MagickGeometry((uint)Math.Max(1, (blurWidth + step - 1) / step), (uint)Math.Max(1, (blurHeight + step - 1) / step))
            {
                IgnoreAspectRatio = true
            });
        }

        part.GaussianBlur(0, sigma / step);

        if (step > 1)
        {
            part.FilterType = ImageMagick.FilterType.Triangle;
            part.Resize(new MagickGeometry((uint)blurWidth, (uint)blurHeight) { IgnoreAspectRatio = true });
        }

        part.Crop(new MagickGeometry(x - left, y - top, (uint)width, (uint)height));
        part.ResetPage();

        image.Composite(part, x, y, CompositeOperator.Copy);
    }

    /// <summary>
    /// The thumbnails an image carries of itself show the image as it was,
    /// without the hidden areas. The exif thumbnail is removed, and the 8bim
    /// profile and an xmp profile that holds thumbnails are removed whole.
    /// </summary>
    internal static void DropPreviews(IMagickImage<byte> image)
    {
        IExifProfile? exif = image.GetExifProfile();
        if (exif is not null && exif.ThumbnailLength > 0)
        {
            exif.RemoveThumbnail();
            image.SetProfile(exif);
        }

        if (image.HasProfile("8bim"))
        {
            image.RemoveProfile("8bim");
        }

        IXmpProfile? xmp = image.GetXmpProfile();
        if (xmp is not null)
        {
            string markup = Encoding.UTF8.GetString(xmp.ToByteArray());
            if (markup.Contains("Thumbnails", StringComparison.Ordinal))
            {
                image.RemoveProfile("xmp");
            }
        }
    }
}
