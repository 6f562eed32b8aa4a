/*
 * Once the plain placeholders of services AppHost registers; their issues have brought the real
 * ones. Left here: the part of ConversionService that saves a browser drop's files.
 */
using Pelritor.Core.Conversion;
using Pelritor.Core.Web;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.Services
{
    public sealed partial class ConversionService(WebDownloader downloader, JobQueue queue, Pelritor.Core.Settings.UserDataStore store)
    {
        /// <summary>Saves the files of a browser drop to their placeholders, or into the folder the
        /// browserDrop settings name: an address is downloaded, anything else copied. A file that
        /// fails, or an address on this machine or its network unless allowed, is reported and skipped.</summary>
        public async Task<IReadOnlyList<string>> SaveBrowserFilesAsync(WebDrop web, Action<string, Exception> failed)
        {
            var drop = store.Settings.BrowserDrop;
            var saved = new List<string>();
            using var http = new HttpClient();
            http.DefaultRequestHeaders.UserAgent.ParseAdd(downloader.UserAgent);
            for (var i = 0; i < web.Items.Count; i++)
            {
                var (item, path) = (web.Items[i], web.Placeholders[i]);
                if (drop.Folder.Length > 0)
                    path = WatchFolderService.FreePath(Path.Combine(drop.Folder, Path.GetFileName(path)));
                try
                {
                    if (item.Address is { } asked && !drop.AllowLocalNetwork && SettingsWebProxy.IsLocal(asked))
                        throw new UnauthorizedAccessException($"{asked} is on this machine or its local network (browserDrop.allowLocalNetwork is off)");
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
                    // A half-written file would pass for a saved one; a refused item has neither file nor folder.
                    if (File.Exists(path))
                        File.Delete(path);
                    failed(path, ex);
                }
                finally
                {
                    item.Dispose();
                }
            }
            if (drop.SaveOnlyConverted)
                JobEnded += Converted;
            return saved;

            // Only the results are kept: a saved file goes once a job has written what it converted it to.
            void Converted(ConversionJob job)
            {
                foreach (var file in job.Files.Where(f => f.Saved && saved.Contains(f.SourcePath) && !f.Outputs.Contains(f.SourcePath)))
                    File.Delete(file.SourcePath);
                if (!saved.Any(File.Exists))
                    JobEnded -= Converted;
            }
        }
    }
}
