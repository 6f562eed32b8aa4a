using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelritor.Core.Web;

/// <summary>
///     Платформо независимый снимок того, что перетащили из браузера.
///     Файлы, текстовые форматы, и отложенная выгрузка картинки.
///     Каждая платформа раскладывает свои собственные буферы в эту форму,
///     чтобы разбор был общим.
/// </summary>
public sealed class BrowserDragContent
{
    /// <summary>
    ///     Форматы, в которых браузер отдаёт адрес.
    /// </summary>
    public static IReadOnlyList<string> AddressFormatNames { get; } =
    [
        "DownloadURL",
        "application/x-moz-file-promise-url",
        "text/x-moz-url",
        "UniformResourceLocatorW",
        "UniformResourceLocator",
        "_NETSCAPE_URL",
        "public.url",
        "text/uri-list",
    ];

    /// <summary>
    ///     Настоящие файлы, которые перетащили (проводник, рабочий стол, файл из браузера).
    /// </summary>
    public IReadOnlyList<WebDropItem> Files { get; init; } = Array.Empty<WebDropItem>();

    /// <summary>
    ///     Текстовые форматы по их именам.
    /// </summary>
    public IReadOnlyDictionary<string, string> Texts { get; init; } = new Dictionary<string, string>();

    /// <summary>
    ///     Отложенное получение картинки из буфера: вызывается, только когда
    ///     ни одного адреса разобрать не вышло.
    /// </summary>
    public Func<WebDropItem?>? Picture { get; init; }

    /// <summary>
    ///     Есть ли непустой текст хотя бы в одном из форматов адреса.
    /// </summary>
    public bool HasAddress =>
        AddressFormatNames.Any(f => Texts.TryGetValue(f, out var t) && !string.IsNullOrWhiteSpace(t));

    /// <summary>
    ///     Текст формата или null, если формат не отдан или пуст.
    /// </summary>
    public string? Text(string format) =>
        Texts.TryGetValue(format, out var t) && !string.IsNullOrWhiteSpace(t) ? t : null;
}
