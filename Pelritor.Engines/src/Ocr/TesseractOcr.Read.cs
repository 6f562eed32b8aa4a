namespace Pelritor.Engines.Ocr;

public sealed partial class TesseractOcr
{
    /// <summary>The whole file, refused when it holds more than <paramref name="limit"/> bytes (it may grow while read).</summary>
    private static async Task<byte[]> ReadBoundedAsync(string path, long limit, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
        using var buffer = new MemoryStream();
        var chunk = new byte[64 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            if (buffer.Length + read > limit) throw new InvalidDataException("The OCR input exceeds its size limit.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}
