/*
 * Once the plain placeholders of services AppHost registers; their issues have brought the real
 * ones. Left here: the part of ConversionService that saves a browser drop's files.
 */
using Pelritor.Core.Web;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.Services
{
    public sealed partial class ConversionService(WebDownloader downloader, JobQueue queue, Pelritor.Core.Settings.UserDataStore store)
    {
        /// <summary>Saves the files of a browser drop to their placeholders: an address is
        /// downloaded, anything else copied. A file that fails is reported and skipped.</summary>
        public async Task<IReadOnlyList<string>> SaveBrowserFilesAsync(WebDrop web, Action<string, Exception> failed)
        {
            var saved = new List<string>();
            using var http = new HttpClient();
            http.DefaultRequestHeaders.UserAgent.ParseAdd(downloader.UserAgent);
            for (var i = 0; i < web.Items.Count; i++)
            {
                var (item, path) = (web.Items[i], web.Placeholders[i]);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    await using var source = item.Address is { } address && WebDownloader.IsWebAddress(address)
                        ? await http.GetStreamAsync(address)
                        : await item.OpenAsync(CancellationToken.None);
                    await using var target = File.Create(path);
                    await source.CopyToAsync(target);
                    saved.Add(path);
                }
                catch (Exception ex) when (ex is IOException or HttpRequestException or UnauthorizedAccessException or InvalidOperationException)
                {
                    // A half-written file would pass for a saved one.
                    File.Delete(path);
                    failed(path, ex);
                }
                finally
                {
                    item.Dispose();
                }
            }
            return saved;
        }
    }
}
