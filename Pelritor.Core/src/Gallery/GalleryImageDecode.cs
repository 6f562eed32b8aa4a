namespace Pelritor.Core.Gallery;

/// <summary>
/// What decoding an image actually measured - pixel dimensions and frame
/// count - or, when the decode failed, the reason why.
/// </summary>
public readonly record struct GalleryImageDecode(int Width, int Height, int Frames, string? Error)
{
    public bool Ok => Error == null;
}
