using System;
using System.Collections.Generic;
using Pelritor.Core.Formats;

namespace Pelritor.Core.Web;

public static class BrowserDrag
{
    /// <summary>
    ///     Превращает то, что перетащили, в список того, что с этим сделает Pelritor.
    ///     Проще всего настоящие файлы.
    /// </summary>
    public static IReadOnlyList<WebDropItem> Files(BrowserDragContent content)
    {
        // Настоящие файлы отдаются сразу; заблокированные по имени освобождаются.
        var local = new List<WebDropItem>();
        foreach (var file in content.Files)
        {
            if (WebFileNames.IsBlocked(file.Name)) file.Dispose();
            else local.Add(file);
        }

        if (local.Count > 0) return local;

        // Встроенный svg, переданный простым текстом.
        if (InlineSvg.Read(content.Text("text/plain")) is { } svg) return [WebDropItem.FromInlineSvg(svg)];

        // Картинка из html-разметки; относительный адрес рассчитывается от первой абсолютной ссылки.
        var picture = content.Picture is not null;
        var chromium = BrowserDragFormats.ImageOnly(
            content.Text("text/html") ?? content.Text("HTML Format") ?? content.Text("public.html"));
        if (chromium is not null && Address(chromium, image: true, Base(content)) is { } image)
            return [image];

        // Firefox: адрес в file-promise-url, имя файла отдаётся отдельно.
        if (content.Text("application/x-moz-file-promise-url") is { } promise)
            if (Address(promise.Trim(), image: true, pageAddress: null, name: content.Text("application/x-moz-file-promise-dest-filename")?.Trim()) is { } item)
                return [item];

        // DownloadURL: тип, имя и адрес файла.
        if (BrowserDragFormats.ParseDownloadUrl(content.Text("DownloadURL")) is { } download)
            if (Address(download.Url.OriginalString, image: false, pageAddress: null, name: download.Name, mime: download.Mime) is { } file)
                return [file];

        // Ссылки из всех форматов адреса, без повторов.
        var links = Links(content);
        var addresses = new List<WebDropItem>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var link in links)
        {
            if (!seen.Add(link)) continue; // повтор пришёл той же строкой
            if (Address(link, picture, null) is { } item) addresses.Add(item);
        }

        if (addresses.Count > 0) return addresses;

        // Ни одного адреса не вышло: берём пиксели из буфера.
        if (picture && content.HasAddress && content.Picture!() is { } pixels) return [pixels];
        return [];
    }

    private static IEnumerable<string> Links(BrowserDragContent content)
    {
        foreach (var u in BrowserDragFormats.ParseMozUrl(content.Text("text/x-moz-url"))) yield return u;
        foreach (var name in new[] { "UniformResourceLocatorW", "UniformResourceLocator", "public.url" })
            if (content.Text(name) is { } url) yield return url.Trim();
        foreach (var u in BrowserDragFormats.ParseMozUrl(content.Text("_NETSCAPE_URL"))) yield return u;
        foreach (var u in BrowserDragFormats.ParseUriList(content.Text("text/uri-list"))) yield return u;
    }

    // Относительные адреса рассчитываются от первой абсолютной ссылки из буфера.
    private static Uri? Base(BrowserDragContent content)
    {
        foreach (var link in Links(content))
            if (Uri.TryCreate(link, UriKind.Absolute, out var uri)) return uri;
        return null;
    }

    /// <summary>
    ///     Превращает адрес (в том числе data:) в элемент, если по имени, типу
    ///     или признаку картинки понятен формат.
    /// </summary>
    internal static WebDropItem? Address(
        string address,
        bool image,
        Uri? pageAddress,
        string? name = null,
        string? mime = null)
    {
        if (address.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            if (BrowserDragFormats.DecodeDataUrl(address, 256 * 1024 * 1024) is not (var dataMime, var data)) return null;
            if (WebFormats.ExtensionForMime(dataMime) is not { } extension
                || FormatRegistry.FindByExtension(extension) is null)
                return null;
            return WebDropItem.FromBytes(WebFileNames.WithExtension(name ?? "image", extension), data, dataMime);
        }

        Uri? uri = null;
        if (address.Contains("://", StringComparison.Ordinal)) Uri.TryCreate(address, UriKind.Absolute, out uri);
        else if (pageAddress is not null) Uri.TryCreate(pageAddress, address, out uri); // относительный адрес рассчитывается от страницы
        if (uri is null || !WebDownloader.IsWebAddress(uri)) return null;
        var filename = WebFileNames.Sanitize(name ?? WebFileNames.FromUrl(uri), image ? "image" : "download");
        if (WebFileNames.IsBlocked(filename)) return null;
        if (WebFileNames.IsPage(filename))
        {
            if (!image) return null; // страница годится только как адрес картинки
            filename = FormatRegistry.NameWithoutExtension(filename);
        }

        if (FormatRegistry.Detect(filename) is not null) return WebDropItem.FromAddress(filename, uri);
        if (image || WebFormats.IsImage(mime)) return WebDropItem.FromAddress(WebFileNames.WithExtension(filename, WebFormats.ExtensionForMime(mime) ?? "jpg"), uri);
        if (WebFormats.ExtensionForMime(mime) is { } typeExtension && FormatRegistry.FindByExtension(typeExtension) is not null) return WebDropItem.FromAddress(WebFileNames.WithExtension(filename, typeExtension), uri);
        return null;
    }
}
