/*
 * The video half of HistoryThumbnails: one frame, a second in, written by the media engine to a
 * temporary picture and decoded like any other; without ffmpeg there is none.
 */
using Avalonia.Media.Imaging;

namespace Pelritor.App.Services;

internal static partial class HistoryThumbnails {
    private static Bitmap? DecodeVideo(string path, long maxPixels) {
        string frame = Path.Combine(Path.GetTempPath(), "pelritor-thumb-" + Guid.NewGuid().ToString("N") + ".jpg");
        try {
            return Engines.Media.VideoFrames.WriteFrameAsync(path, 1, frame, Size * 2, CancellationToken.None)
                .GetAwaiter().GetResult() ? Decode(frame, maxPixels) : null;
        } catch (InvalidOperationException) {
            // No ffmpeg: no picture, as for any file that cannot be decoded.
            return null;
        } finally {
            try { File.Delete(frame); } catch (IOException) { }
        }
    }
}
