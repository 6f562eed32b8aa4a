namespace Pelritor.Engines.Heic;

/// <summary>
/// An encoded image for HEIF writing: its dimensions, the HEVC access units covering it
/// in coding order, the tile size to declare and the grid they form.
/// </summary>
internal sealed record HeifImage(
    int Width,
    int Height,
    HevcStream Stream,
    int TileWidth,
    int TileHeight,
    int Columns,
    int Rows,
    byte[] IccProfile = null,
    byte[] Exif = null)
{
    /// <summary>Whether the image needs a grid: more than one tile, or a tile larger than the image.</summary>
    public bool IsGrid => Columns * Rows > 1 || TileWidth != Width || TileHeight != Height;
}
