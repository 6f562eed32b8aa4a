using SkiaSharp;

namespace Pelritor.Engines.Magick;

public static partial class BackdropComposer
{
    private sealed partial class Shadow
    {
        /// <summary>Draws the part of the shadow that falls on <paramref name="tile"/>: directly, or the reduced
        ///   shadow scaled back up when the blur was too wide to draw at full size.</summary>
        public void Draw(SKCanvas canvas, SKRectI tile)
        {
            if (_small is null)
            {
                PaintShadow(canvas, _shape, _layout.X, _layout.Y, _look, tile);
                return;
            }
            var placed = SKRect.Create(_layout.X + _smallAt.X, _layout.Y + _smallAt.Y, _small.Width * _scale, _small.Height * _scale);
            if (!placed.IntersectsWith(SKRect.Create(tile.Left, tile.Top, tile.Width, tile.Height)))
            {
                return;
            }
            using var paint = new SKPaint { Color = SKColors.Black };
            canvas.DrawImage(_small, placed, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None), paint);
        }
    }
}
