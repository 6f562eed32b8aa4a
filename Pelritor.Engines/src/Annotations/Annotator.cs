/*
 * Paints an option set's marks onto a decoded image. Covered finds the pixel rectangle all mark
 * extents reach, and Apply returns early when there is none. Grey pictures are converted to sRGB
 * first. The covered rectangle is then painted in horizontal bands: AnnotationPainter draws each
 * band onto a transparent Skia bitmap, which is read back into a MagickImage, carried into the
 * image's colour space and composited over it at the band's offset.
 */
namespace Pelritor.Engines.Annotations
{
    using Core.Presets;
    using ImageMagick;
    using SkiaSharp;

    /// <summary>
    /// Applies drawn marks to a decoded image.
    /// </summary>
    public static class Annotator
    {
        /// <summary>
        /// The pixel budget for one band, 4,194,304 pixels, which bounds the size of each temporary
        /// bitmap.
        /// </summary>
        private const int BandPixels = 1 << 22;

        /// <summary>Paints the options' annotations onto the image; a no-op when there are none.</summary>
        /// <param name="image">The decoded pixels.</param>
        /// <param name="options">The options.</param>
        public static void Apply(IMagickImage<byte> image, ImageOptions options)
        {
            if (!options.HasAnnotations)
            {
                return;
            }

            var width = (int)image.Width;
            var height = (int)image.Height;
            var marks = options.Annotations;

            if (Covered(marks, width, height) is not { } rect)
            {
                return;
            }

            var embedded = image.GetColorProfile();
            var space = image.ColorSpace;

            // Coloured marks need colour channels: a grey picture is brought
            // to sRGB first, through its own grey profile where it has one.
            if (space is ColorSpace.Gray or ColorSpace.LinearGray)
            {
                // The grey profile converts the pixels to sRGB and is then cleared, so it is
                // neither reattached below nor chosen as the worker.
                if (embedded?.ColorSpace is ColorSpace.Gray or ColorSpace.LinearGray)
                {
                    image.TransformColorSpace(embedded, ColorProfiles.SRGB);
                    embedded = null;
                }

                image.ColorSpace = ColorSpace.sRGB;
                image.ColorType = image.HasAlpha ? ColorType.TrueColorAlpha : ColorType.TrueColor;
                space = ColorSpace.sRGB;

                // An sRGB profile left off by the conversion is put back on the image.
                if (embedded != null && embedded.ColorSpace == ColorSpace.sRGB && image.GetColorProfile() == null)
                {
                    image.SetProfile(embedded);
                }
            }

            // A profile of the picture's own space, other than sRGB itself,
            // carries the marks from sRGB into it.
            var worker = embedded != null
                && embedded.ColorSpace == space
                && embedded.Description?.Contains("sRGB", StringComparison.OrdinalIgnoreCase) != true
                    ? embedded
                    : null;

            // Rows per band. For a 2000-pixel-wide rectangle this is 4,194,304 / 2000 = 2097 rows;
            // the floor of one keeps extremely wide rectangles moving.
            var band = Math.Max(1, BandPixels / rect.Width);

            for (var top = rect.Top; top < rect.Bottom; top += band)
            {
                // The last band is clipped to the rectangle's bottom, so it may be shorter than
                // the others.
                using var patch = Paint(marks, width, height, new SKRectI(rect.Left, top, rect.Right, Math.Min(rect.Bottom, top + band)));

                if (worker != null)
                {
                    patch.RenderingIntent = RenderingIntent.Relative;
                    // The patch is painted in sRGB, so the worker profile maps its colours into
                    // the picture's own space.
                    patch.TransformColorSpace(ColorProfiles.SRGB, worker);
                }
                else if (space != ColorSpace.sRGB)
                {
                    patch.ColorSpace = space;
                }

                // Transparent pixels in the patch leave the picture as it was, and only the marks
                // show.
                image.Composite(patch, rect.Left, top, CompositeOperator.Over);
            }

            Pelritor.Engines.Magick.AreaHider.DropPreviews(image);
        }

        // The region every mark, at its full reach, occupies, clipped to the
        // picture; nothing when no mark reaches into it.
        private static SKRectI? Covered(IEnumerable<Annotation> marks, int width, int height)
        {
            // These start at the extremes so that the first non-empty extent sets them; marks with
            // an empty extent add nothing.
            var left = double.MaxValue;
            var top = double.MaxValue;
            var right = double.MinValue;
            var bottom = double.MinValue;

            foreach (var mark in marks)
            {
                var extent = AnnotationPainter.ExtentOf(mark, width, height);

                if (extent.IsEmpty)
                {
                    continue;
                }

                left = Math.Min(left, extent.Left);
                top = Math.Min(top, extent.Top);
                right = Math.Max(right, extent.Right);
                bottom = Math.Max(bottom, extent.Bottom);
            }

            // Floor and ceiling take in every partly covered pixel before clipping. For example,
            // an extent from -3.2 to 10.5 becomes columns 0 to 11.
            var rect = new SKRectI(
                Math.Max(0, (int)Math.Floor(left)),
                Math.Max(0, (int)Math.Floor(top)),
                Math.Min(width, (int)Math.Ceiling(right)),
                Math.Min(height, (int)Math.Ceiling(bottom)));

            // Marks that lie wholly outside the picture leave this rectangle empty or inverted.
            if (rect.Right <= rect.Left || rect.Bottom <= rect.Top)
            {
                return null;
            }

            return rect;
        }

        private static MagickImage Paint(IEnumerable<Annotation> marks, int width, int height, SKRectI band)
        {
            // The bitmap covers only the band, not the whole picture.
            using var surface = new SKBitmap(new SKImageInfo(band.Width, band.Height, SKColorType.Rgba8888, SKAlphaType.Premul));

            using (var canvas = new SKCanvas(surface))
            {
                canvas.Clear(SKColors.Transparent);
                // Marks are laid out in whole-picture pixels, and the shift moves them into the
                // band. With a band top of 2097, a point at y 2100 lands on row 3.
                canvas.Translate(-band.Left, -band.Top);

                AnnotationPainter.Paint(canvas, marks, width, height);
            }

            // The pixels are read back with straight alpha, as the image
            // reader takes them.
            var info = new SKImageInfo(band.Width, band.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            var bytes = new byte[info.BytesSize];
            // The array is pinned so the native read can write into it, and it is freed even when
            // the read throws.
            var handle = System.Runtime.InteropServices.GCHandle.Alloc(bytes, System.Runtime.InteropServices.GCHandleType.Pinned);

            try
            {
                surface.PeekPixels().ReadPixels(info, handle.AddrOfPinnedObject(), info.RowBytes);
            }
            finally
            {
                handle.Free();
            }

            var patch = new MagickImage();

            // Straight-alpha RGBA bytes, one byte per channel, matching the unpremultiplied read
            // above.
            patch.ReadPixels(bytes, new PixelReadSettings((uint)band.Width, (uint)band.Height, StorageType.Char, PixelMapping.RGBA));

            return patch;
        }
    }
}
