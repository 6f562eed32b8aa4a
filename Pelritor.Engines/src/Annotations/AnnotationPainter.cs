namespace Pelritor.Engines.Annotations
{
    using System.Globalization;
    using Core.Presets;
    using SkiaSharp;

    /// <summary>
    /// Paints annotations onto a Skia canvas drawn in the image's own pixels,
    /// so the picture, the editor's layer and the encoded result all agree on
    /// where and how large each mark is.
    /// </summary>
    public static class AnnotationPainter
    {
        internal const byte HighlightAlpha = 102;

        private static readonly double[] StrokeParts = new[] { 0.004, 0.007, 0.011 };

        private static readonly double[] FontParts = new[] { 0.028, 0.036, 0.048 };

        private static readonly double[] NumberParts = new[] { 0.04, 0.05, 0.065 };

        /// <summary>
        /// How wide a stroke is on a picture: one of the three sizes, scaled to
        /// it rather than fixed, with two pixels as the floor so nothing
        /// vanishes on a small copy.
        /// </summary>
        /// <param name="width">The stroke size chosen.</param>
        /// <param name="pictureWidth">The picture's width in pixels.</param>
        /// <param name="pictureHeight">The picture's height in pixels.</param>
        public static float StrokeOf(AnnotationWidth width, float pictureWidth, float pictureHeight)
        {
            var shorter = Math.Min(pictureWidth, pictureHeight);

            return (float)Math.Max(2, shorter * StrokeParts[Index(width)]);
        }

        /// <summary>The type size of this size on this picture.</summary>
        /// <param name="width">The size chosen.</param>
        /// <param name="pictureWidth">The picture's width in pixels.</param>
        /// <param name="pictureHeight">The picture's height in pixels.</param>
        public static float FontSizeOf(AnnotationWidth width, float pictureWidth, float pictureHeight)
        {
            var shorter = Math.Min(pictureWidth, pictureHeight);

            return (float)Math.Max(10, shorter * FontParts[Index(width)]);
        }

        /// <summary>The diameter of a number badge at this size on this picture.</summary>
        /// <param name="width">The size chosen.</param>
        /// <param name="pictureWidth">The picture's width in pixels.</param>
        /// <param name="pictureHeight">The picture's height in pixels.</param>
        public static float NumberSizeOf(AnnotationWidth width, float pictureWidth, float pictureHeight)
        {
            var shorter = Math.Min(pictureWidth, pictureHeight);

            return (float)Math.Max(14, shorter * NumberParts[Index(width)]);
        }

        private static int Index(AnnotationWidth width) =>
            Math.Clamp((int)width, 0, 2);

        /// <summary>A marked point's position in the picture's pixels.</summary>
        public static SKPoint At(AnnotationPoint point, float width, float height) =>
            new((float)(point.X * width), (float)(point.Y * height));

        /// <summary>Draws every mark onto a canvas already laid out in pixels.</summary>
        public static void Paint(SKCanvas canvas, IEnumerable<Annotation> marks, float width, float height)
        {
            foreach (var mark in marks)
            {
                Paint(canvas, mark, width, height);
            }
        }

        /// <summary>Draws one mark onto a canvas already laid out in pixels.</summary>
        public static void Paint(SKCanvas canvas, Annotation mark, float width, float height)
        {
            if (mark.Points.Count == 0)
            {
                return;
            }

            var colour = ColorOf(mark.Color);
            var stroke = StrokeOf(mark.Width, width, height);

            switch (mark.Kind)
            {
                case AnnotationKind.Pen:
                    if (mark.Points.Count < 2)
                    {
                        return;
                    }

                    using (var path = new SKPath())
                    {
                        path.MoveTo(At(mark.Points[0], width, height));

                        foreach (var point in mark.Points.Skip(1))
                        {
                            path.LineTo(At(point, width, height));
                        }

                        using var paint = Line(colour, stroke);

                        canvas.DrawPath(path, paint);
                    }

                    break;

                case AnnotationKind.Arrow:
                    if (mark.Points.Count < 2)
                    {
                        return;
                    }

                    DrawArrow(canvas, At(mark.Points[0], width, height), At(mark.Points[1], width, height), colour, stroke);

                    break;

                case AnnotationKind.Box:
                    if (mark.Points.Count < 2)
                    {
                        return;
                    }

                    using (var paint = Line(colour, stroke))
                    {
                        canvas.DrawRoundRect(RectOf(mark, width, height), stroke * 1.2f, stroke * 1.2f, paint);
                    }

                    break;

                case AnnotationKind.Highlight:
                    if (mark.Points.Count < 2)
                    {
                        return;
                    }

                    using (var paint = new SKPaint
                {
                    Color = colour.WithAlpha(HighlightAlpha),
                    IsAntialias = true,
                    Style = SKPaintStyle.Fill,
                })
                    {
                        canvas.DrawRect(RectOf(mark, width, height), paint);
                    }

                    break;

                case AnnotationKind.Text:
                    if (string.IsNullOrEmpty(mark.Text))
                    {
                        return;
                    }

                    DrawTag(canvas, mark, width, height, colour);

                    break;

                case AnnotationKind.Number:
                    DrawNumber(canvas, mark, width, height, colour);

                    break;
            }
        }

        /// <summary>
        /// The rectangle two points span, whichever corner one is dragged
        /// from and whichever they end at.
        /// </summary>
        /// <param name="mark">The mark.</param>
        /// <param name="width">The picture's width in pixels.</param>
        /// <param name="height">The picture's height in pixels.</param>
        public static SKRect RectOf(Annotation mark, float width, float height)
        {
            var first = At(mark.Points[0], width, height);
            var second = At(mark.Points[1], width, height);

            return new SKRect(
                Math.Min(first.X, second.X),
                Math.Min(first.Y, second.Y),
                Math.Max(first.X, second.X),
                Math.Max(first.Y, second.Y));
        }

        /// <summary>The box a tag's label and its bubble fill.</summary>
        public static SKRect TagOf(Annotation mark, float width, float height)
        {
            var size = FontSizeOf(mark.Width, width, height);
            var text = string.IsNullOrEmpty(mark.Text) ? " " : mark.Text!;
            var advance = LabelText.Lay(text, size, blob: null, 0, 0);
            var left = At(mark.Points[0], width, height);

            return new SKRect(
                left.X,
                left.Y,
                left.X + advance + (size * 0.45f * 2),
                left.Y + (size * 1.5f));
        }

        /// <summary>The badge a number spans, centred on its point.</summary>
        public static SKRect CircleOf(Annotation mark, float width, float height)
        {
            var radius = NumberSizeOf(mark.Width, width, height) / 2;
            var centre = At(mark.Points[0], width, height);

            return new SKRect(centre.X - radius, centre.Y - radius, centre.X + radius, centre.Y + radius);
        }

        /// <summary>
        /// The box a mark may reach, the stroke it is paint with included, or
        /// nothing at all when there is nothing drawn to speak of.
        /// </summary>
        public static SKRect ExtentOf(Annotation mark, float width, float height)
        {
            if (mark.Points.Count == 0 || mark.Kind == AnnotationKind.Unknown || (mark.Kind == AnnotationKind.Text && string.IsNullOrEmpty(mark.Text)))
            {
                return SKRect.Empty;
            }

            SKRect core;
            var reach = 2f;

            switch (mark.Kind)
            {
                case AnnotationKind.Text:
                    core = TagOf(mark, width, height);

                    reach += core.Height;

                    break;

                case AnnotationKind.Number:
                    core = CircleOf(mark, width, height);

                    break;

                default:
                    var points = mark.Points.Select(p => At(p, width, height)).ToList();

                    core = new SKRect(
                        points.Min(p => p.X),
                        points.Min(p => p.Y),
                        points.Max(p => p.X),
                        points.Max(p => p.Y));

                    // Half the stroke hangs over each edge of the line it draws,
                    // and an arrow's head a little further still.
                    reach += StrokeOf(mark.Width, width, height) * 3;

                    break;
            }

            core.Inflate(reach, reach);

            return core;
        }

        private static void DrawArrow(SKCanvas canvas, SKPoint tail, SKPoint tip, SKColor color, float stroke)
        {
            var dx = tip.X - tail.X;
            var dy = tip.Y - tail.Y;
            var length = MathF.Sqrt((dx * dx) + (dy * dy));

            if (length < 0.5f)
            {
                return;
            }

            var ux = dx / length;
            var uy = dy / length;
            var head = Math.Min(stroke * 4.5f, length * 0.5f);
            var spread = head * 0.58f;

            // The shaft stops where the head begins, so its butt end cannot
            // show through the point of the head.
            var base_ = new SKPoint(tip.X - (ux * head), tip.Y - (uy * head));

            using (var paint = Line(color, stroke))
            {
                canvas.DrawLine(tail, new SKPoint(base_.X + (ux * stroke * 0.5f), base_.Y + (uy * stroke * 0.5f)), paint);
            }

            using var path = new SKPath();

            path.MoveTo(tip);
            path.LineTo(base_.X - (uy * spread), base_.Y + (ux * spread));
            path.LineTo(base_.X + (uy * spread), base_.Y - (ux * spread));
            path.Close();

            using var fill = new SKPaint
            {
                Color = color,
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
            };

            canvas.DrawPath(path, fill);
        }

        private static void DrawTag(SKCanvas canvas, Annotation mark, float width, float height, SKColor color)
        {
            var box = TagOf(mark, width, height);
            var size = FontSizeOf(mark.Width, width, height);

            using (var bubble = new SKPaint
            {
                Color = color,
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
            })
            {
                canvas.DrawRoundRect(box, size * 0.3f, size * 0.3f, bubble);
            }

            DrawText(canvas, mark.Text!, size, box.Left + (size * 0.45f), box.MidY, false, InkOn(color));
        }

        private static void DrawNumber(SKCanvas canvas, Annotation mark, float width, float height, SKColor color)
        {
            var box = CircleOf(mark, width, height);
            var radius = box.Width / 2;

            // A ring in white, then the colour inside it: it reads on
            // anything, even a ring the colour of what lies underneath.
            using (var ring = new SKPaint
            {
                Color = SKColors.White,
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
            })
            {
                canvas.DrawCircle(box.MidX, box.MidY, radius, ring);
            }

            using (var disc = new SKPaint
            {
                Color = color,
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
            })
            {
                canvas.DrawCircle(box.MidX, box.MidY, radius * 0.86f, disc);
            }

            var number = mark.Number.ToString(CultureInfo.InvariantCulture);
            var size = radius * (number.Length > 1 ? 0.95f : 1.15f);

            // The figure must fit inside the disc at whatever size it came out.
            var across = radius * 0.86f * 1.56f;
            var advance = LabelText.Lay(number, size, blob: null, 0, 0);

            if (advance > across)
            {
                size *= across / advance;
            }

            DrawText(canvas, number, size, box.MidX, box.MidY, true, InkOn(color));
        }

        // Puts a line of text down in the picture's pixels, measured and
        // kerned exactly as the labels are.
        private static void DrawText(SKCanvas canvas, string text, float size, float x, float middle, bool centred, SKColor ink)
        {
            middle = LabelText.BaselineFor(text, size, middle);

            if (centred)
            {
                x -= LabelText.Lay(text, size, blob: null, 0, 0) / 2;
            }

            using var builder = new SKTextBlobBuilder();

            LabelText.Lay(text, size, builder, x, middle);

            using var blob = builder.Build();

            if (blob == null)
            {
                return;
            }

            using var paint = new SKPaint
            {
                Color = ink,
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
            };

            canvas.DrawText(blob, 0, 0, paint);
        }

        /// <summary>Hands the painter a way of reaching the service's embedded faces.</summary>
        /// <param name="fonts">The service's font catalogue.</param>
        public static void UseFonts(Func<IEnumerable<SKTypeface>> fonts) =>
            LabelText.UseFonts(fonts);

        /// <summary>Hands the painter a way of reaching any face on the machine.</summary>
        /// <param name="fallback">The machine's font fallback.</param>
        public static void UseFallback(Func<int, (SKTypeface? Typeface, bool Fake)?> fallback) =>
            LabelText.UseFallback(fallback);

        /// <summary>Loads the embedded faces before the first letter is laid.</summary>
        public static void WarmFonts() =>
            LabelText.Warm();

        internal static bool IsRightToLeft(string? text) =>
            LabelText.IsRightToLeft(text);

        private static SKPaint Line(SKColor color, float stroke) =>
            new()
            {
                Color = color,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = stroke,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round,
            };

        internal static SKColor InkOn(SKColor color)
        {
            const double Limit = 170;

            // Luminance by the Rec. 709 weighting.
            var luminance = (0.2126 * color.Red) + (0.7152 * color.Green) + (0.0722 * color.Blue);

            return luminance > Limit ? new(28, 28, 28) : SKColors.White;
        }

        internal static SKColor ColorOf(string? text) =>
            text != null && SKColor.TryParse(text, out var color) ? color.WithAlpha(0xFF) : new SKColor(0xE5, 0x48, 0x4D);
    }
}
