/*
 * Fetches the gallery's register, preset files and pictures over HTTP, each through GetAsync,
 * which resolves a relative path against Server and refuses bodies beyond a per-kind byte limit.
 * The register is parsed once downloaded; preset and picture bytes are returned raw. A picture is
 * only fetched when the entry lists that path as its own.
 */
using Pelritor.Core.Gallery;

namespace Pelritor.App.Services;

/// <summary>Reads the shared preset gallery: its register (<c>index.json</c>), each entry's preset
/// file and pictures, by the paths the register gives. The gallery's address is the
/// <see cref="ServerSetting"/> environment setting when it is set.</summary>
public sealed class PresetGalleryClient(HttpClient http)
{
    public const string ServerSetting = "PELRITOR_GALLERY_SERVER";
    public const string DefaultServer = "https://presets-gallery.example/";
    /// <summary>
    /// 4 × 1024 × 1024 = 4,194,304 bytes per picture.
    /// </summary>
    const int MaxImageBytes = 4 * 1024 * 1024;

    public PresetGalleryClient() : this(new HttpClient { Timeout = TimeSpan.FromSeconds(30) }) { }

    /// <summary>
    /// An unset or empty variable falls back to the default; one trailing slash is kept so relative
    /// paths resolve beneath the base instead of replacing its last segment.
    /// </summary>
    public static Uri Server =>
        new((Environment.GetEnvironmentVariable(ServerSetting) is { Length: > 0 } server ? server : DefaultServer).TrimEnd('/') + "/");

    /// <summary>The discussion of an entry on the gallery's repository.</summary>
    public static Uri DiscussionUri(int id) => new($"https://github.com/SolvaTor/Pelritor-Presets/discussions/{id}");

    public async Task<GalleryIndex> GetIndexAsync(CancellationToken cancellationToken) =>
        GalleryIndex.Parse(await GetAsync("index.json", GalleryIndex.MaxBytes, cancellationToken));

    public Task<byte[]> GetPresetAsync(GalleryEntry entry, CancellationToken cancellationToken) =>
        GetAsync(entry.Preset, SharedBundleCheck.MaxBytes, cancellationToken);

    public Task<byte[]> GetImageAsync(GalleryEntry entry, string path, CancellationToken cancellationToken) =>
        entry.HasPicture(path) ? GetAsync(path, MaxImageBytes, cancellationToken)
            : throw new InvalidDataException($"{path} is not a picture of {entry.Id}.");

    private async Task<byte[]> GetAsync(string path, int maxBytes, CancellationToken cancellationToken)
    {
        // Reading headers first lets the size be refused before the body downloads.
        using var response = await http.GetAsync(new Uri(Server, path), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // A missing length compares as false and passes, so the loop below checks again.
        if (response.Content.Headers.ContentLength > maxBytes)
            throw new InvalidDataException($"{path} is too large.");
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken)) > 0)
        {
            // Checked before writing, so a body of exactly maxBytes passes and the buffer never
            // exceeds it.
            if (buffer.Length + read > maxBytes)
                throw new InvalidDataException($"{path} is too large.");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }
}
