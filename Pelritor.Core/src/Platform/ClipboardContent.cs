namespace Pelritor.Core.Platform;

/// <summary>
/// What the clipboard holds — the files chosen to put on it, or a picture with no file behind it.
/// </summary>
/// <param name="Files">The paths put on the clipboard, in order. Empty when all that was there was a picture.</param>
/// <param name="Picture">The picture's bytes, when one was there — otherwise <c>null</c>.</param>
/// <param name="PictureExtension">The picture's file extension (<c>png</c>, <c>jpg</c>…), when there is a picture.</param>
public sealed record ClipboardContent(IReadOnlyList<string> Files, byte[]? Picture = null, string? PictureExtension = null)
{
    /// <summary>Content for chosen files.</summary>
    /// <param name="files">Paths to put on the clipboard, in the order they were chosen.</param>
    public static ClipboardContent OfFiles(IReadOnlyList<string> files) => new(files);

    /// <summary>Content for a picture with no file behind it.</summary>
    /// <param name="bytes">The image's bytes.</param>
    /// <param name="extension">The image's file extension, without its dot.</param>
    public static ClipboardContent OfPicture(byte[] bytes, string extension) => new([], bytes, extension);
}
