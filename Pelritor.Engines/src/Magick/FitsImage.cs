/*
 * Carries one image's width, height and float sample planes with their range, Bitpix and integral
 * flag, plus settable Bayer pattern, offsets and bottom-up row order.
 */
namespace Pelritor.Engines.Magick;

internal sealed class FitsImage
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required float[][] Planes { get; init; }
    public required int Bitpix { get; init; }
    public required float Min { get; init; }
    public required float Max { get; init; }
    public required bool Integral { get; init; }
    public string? BayerPattern { get; set; }
    public int BayerOffsetX { get; set; }
    public int BayerOffsetY { get; set; }
    public bool BottomUp { get; set; }
}
