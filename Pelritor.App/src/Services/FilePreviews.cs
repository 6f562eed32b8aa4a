/*
 * Decides whether a file gets a preview and produces it: PDFs under the size cap are rendered to
 * PNG and decoded, images are loaded through HistoryThumbnails, and everything else yields null.
 * RenderAsync wraps Make with the shared gate and time limit, and Abandon and Owns decide who
 * disposes a bitmap that arrives after its caller stopped waiting.
 */
using Avalonia.Media.Imaging;
using Pelritor.Core.Formats;
using Pelritor.Engines.Pdf;

namespace Pelritor.App.Services;

/// <summary>
/// Builds picture previews of files: PDFs are rendered page by page, images come from the
/// history thumbnails.
///
/// PDFs are expensive to render, so `Gate` lets one render run at a time (the others queue),
/// and a render that overruns is reported as nothing while it finishes off the thread, so a
/// slow page never wedges the one behind it.
/// </summary>
internal static class FilePreviews
{
    private const int PdfSize = 260;

    // A render that over-runs is given up on: the caller gets null while the task carries on
    // and its result is thrown away.
    private static readonly TimeSpan RenderLimit = TimeSpan.FromSeconds(20);

    // One render at a time.
    private static readonly SemaphoreSlim Gate = new(1, 1);

    // 75 MB: past this size a PDF is not rendered at all.
    public const long MaxPdfBytes = 75L * 1024 * 1024;

    public static bool IsTooLarge(string path, FileFormat format)
    {
        // A null format or any non-PDF is never too large, so images are never size-checked.
        if (format?.Category != FormatCategory.Pdf) return false;
        try
        {
            // For example, an 80 MB file is 83,886,080 bytes, above the 78,643,200-byte limit, so
            // it is skipped.
            return new FileInfo(path).Length > MaxPdfBytes;
        }
        catch (IOException)
        {
            return false;   // gone, or unreadable
        }
    }

    public static async Task<Bitmap> RenderAsync(string path, FileFormat format, CancellationToken cancel)
    {
        // Null is the "this file has no picture" the caller already handles.
        if (format is null || IsTooLarge(path, format)) return null;

        // If cancelled while still queued, this throws before the try, so nothing is released for
        // a slot that was never taken.
        await Gate.WaitAsync(cancel);
        // Released exactly once, whichever way this returns - timeout included, since the task is
        // abandoned but the caller's wait still ends.
        var released = 0;
        void ReleaseOnce() { if (Interlocked.Exchange(ref released, 1) == 0) Gate.Release(); }

        var draw = Task.Run(() => Make(path, format));
        try
        {
            // Throws TimeoutException after RenderLimit or OperationCanceledException on cancel;
            // an exception from Make itself reaches the caller, with the gate still released by
            // finally.
            return await draw.WaitAsync(RenderLimit, cancel);
        }
        catch (TimeoutException)
        {
            // The render isn't interrupted. Its bitmap, if it does finish, is disposed by the
            // continuation in Abandon rather than by us.
            ReleaseOnce();
            Abandon(draw, format);
            return null;
        }
        catch (OperationCanceledException)
        {
            Abandon(draw, format);
            throw;
        }
        finally
        {
            ReleaseOnce();
        }
    }

    private static void Abandon(Task<Bitmap> draw, FileFormat format)
    {
        _ = draw.ContinueWith(task =>
        {
            // Only PDF bitmaps, which Make builds itself, are disposed; a faulted or cancelled
            // render leaves nothing to free.
            if (task.Status == TaskStatus.RanToCompletion && Owns(format))
                task.Result?.Dispose();
        }, TaskScheduler.Default);
    }

    private static Bitmap Make(string path, FileFormat format)
    {
        if (format.Category == FormatCategory.Pdf)
            using (var stream = new MemoryStream(PdfPageTools.Preview(path, 0, PdfSize).Png))
                return new Bitmap(stream);
        if (format.Category == FormatCategory.Image && HistoryThumbnails.CanShow(path))
            return HistoryThumbnails.Load(path);
        return null;
    }

    public static bool Owns(FileFormat format) => format?.Category == FormatCategory.Pdf;
}
