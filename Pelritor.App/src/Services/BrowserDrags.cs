using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Pelritor.Core.Platform;
using Pelritor.Core.Web;

namespace Pelritor.App.Services;

/// <summary>
/// Ce qu'Avalonia voit d'un glisser depuis un navigateur, dans la forme que
/// <see cref="BrowserDragAssembly"/> attend.
/// </summary>
internal static class BrowserDrags
{
    /// <summary>
    /// Un examen rapide, sans rien lire : le glisser propose un descripteur de groupe de
    /// fichiers, un format d'adresse, ou un texte qui contient un SVG.
    /// </summary>
    public static bool MayOffer(IDataTransfer data) =>
        data.Formats.Any(f => f.Kind == DataFormatKind.Platform
            && ("FileGroupDescriptorW".Equals(f.Identifier, StringComparison.OrdinalIgnoreCase)
                || BrowserDragContent.AddressFormatNames.Contains(f.Identifier,
                    StringComparer.OrdinalIgnoreCase)))
        || InlineSvg.Read(data.TryGetText()) != null;

    public static WebDrop? Read(IDataTransfer data, bool forDrop) =>
        Read(data, forDrop, WebDrop.DefaultWorkRoot, IsTemporary);

    internal static WebDrop? Read(IDataTransfer data, bool forDrop, string workRoot,
        Func<string, bool> isTemporary)
    {
        var content = Content(data, forDrop, isTemporary);
        if (content == null)
            return null;
        var files = BrowserDrag.Files(content);
        return files.Count > 0 ? new WebDrop(files, workRoot) : null;
    }

    internal static BrowserDragContent? Content(IDataTransfer data, bool forDrop, Func<string, bool> isTemporary)
    {
        var texts = Texts(data);
        bool hasAddress = new BrowserDragContent { Texts = texts }.HasAddress;

        var items = new List<WebDropItem>();
        foreach (var item in data.TryGetFiles() ?? [])
        {
            // Un fichier local n'est accepté qu'accompagné d'une adresse, existant et sous
            // le dossier temporaire, là où le navigateur dépose ses copies ; sinon le
            // glisser n'est pas traité comme venant d'un navigateur.
            if (item.TryGetLocalPath() is { } path)
            {
                if (!hasAddress || !isTemporary(path) || !File.Exists(path))
                {
                    DisposeAll(items);
                    return null;
                }
                items.Add(WebDropItem.FromTemporaryFile(path));
            }
            else if (item is IStorageFile file)
            {
                items.Add(WebDropItem.FromStream(
                    file.Name,
                    _ => file.OpenReadAsync(),
                    dispose: forDrop ? file : null));
            }
        }

        // Sans fichier en propre, décrire ceux du descripteur de groupe.
        if (items.Count == 0 && !forDrop
            && Raw(data, "FileGroupDescriptorW") is byte[] groupDescriptor)
            foreach (var descriptor in BrowserDragFormats.ParseFileGroupDescriptor(groupDescriptor)
                .Where(e => !e.IsFolder))
                // Le contenu n'est pas transmis : le lire échoue.
                items.Add(WebDropItem.FromStream(descriptor.Name,
                    _ => throw new IOException("The file's contents weren't handed over.")));

        // Ni fichier, ni adresse, ni texte : rien à en tirer.
        if (items.Count == 0 && !hasAddress && !texts.ContainsKey("text/plain"))
            return null;

        return new BrowserDragContent { Files = items, Texts = texts, Picture = Picture(data, texts) };
    }

    /// <summary>
    /// Si le chemin se trouve sous le dossier temporaire, hors du dossier de travail de
    /// l'application. Un chemin invalide ne l'est pas.
    /// </summary>
    internal static bool IsTemporary(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var temp = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath())) + Path.DirectorySeparatorChar;
            var work = Path.TrimEndingDirectorySeparator(Path.GetFullPath(WebDrop.DefaultWorkRoot)) + Path.DirectorySeparatorChar;
            return full.StartsWith(temp, FileSystemPaths.Comparison)
                && !full.StartsWith(work, FileSystemPaths.Comparison);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    /// <summary>
    /// Chaque format dans lequel le navigateur a donné une adresse ou du texte.
    /// </summary>
    private static Dictionary<string, string> Texts(IDataTransfer data)
    {
        var texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (data.TryGetText() is { } primary)
            texts["text/plain"] = primary;

        // Les formats texte connus, lus bruts sur chaque élément.
        foreach (var item in data.Items)
            foreach (var format in item.Formats)
            {
                if (format.Kind != DataFormatKind.Platform
                    || texts.ContainsKey(format.Identifier)
                    || !TextFormats.Contains(format.Identifier, StringComparer.OrdinalIgnoreCase))
                    continue;
                if (Text(item.TryGetRaw(format)) is { } value && !string.IsNullOrWhiteSpace(value))
                    texts[format.Identifier] = value;
            }
        return TextFormats
            .Where(texts.ContainsKey)
            .ToDictionary(f => f, f => texts[f], StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Le texte d'un format : la chaîne sans ses zéros de fin, ou les octets décodés.
    /// </summary>
    private static string? Text(object? raw) => raw switch
    {
        string s => s.TrimEnd('\0'),
        byte[] bytes => BrowserDragFormats.DecodeText(bytes),
        _ => null,
    };

    /// <summary>
    /// Le premier format d'identifiant donné, tel quel.
    /// </summary>
    private static object? Raw(IDataTransfer data, string identifier)
    {
        foreach (var item in data.Items)
            foreach (var format in item.Formats)
                if (format.Kind == DataFormatKind.Platform
                    && format.Identifier.Equals(identifier, StringComparison.OrdinalIgnoreCase))
                    return item.TryGetRaw(format);
        return null;
    }

    /// <summary>
    /// L'image proposée par le glisser : le premier rendu brut disponible, à défaut le
    /// bitmap d'Avalonia enregistré en PNG.
    /// </summary>
    private static Func<WebDropItem?>? Picture(IDataTransfer data, IReadOnlyDictionary<string, string> texts)
    {
        var payload = PictureFormats.FirstOrDefault(p => Raw(data, p.Format) is byte[] { Length: > 0 });
        bool bitmap = data.Formats.Contains(DataFormat.Bitmap);
        if (payload.Format == null && !bitmap)
            return null;
        return () =>
        {
            string name = PictureName(texts);
            if (payload.Format is { } format
                && Raw(data, format) is byte[] { Length: > 0 } bytes)
                return WebDropItem.FromBytes(name + "." + payload.Extension, bytes);

            if (data.TryGetValue(DataFormat.Bitmap) is not { } source)
                return null;
            using (source)
            using (var stream = new MemoryStream())
            {
                source.Save(stream, new PngBitmapEncoderOptions());
                return WebDropItem.FromBytes(name + ".png", stream.ToArray());
            }
        };
    }

    /// <summary>
    /// Le nom suggéré pour l'image : celui du fichier désigné par l'adresse qui suit le
    /// glisser, à défaut « image ».
    /// </summary>
    private static string PictureName(IReadOnlyDictionary<string, string> texts)
    {
        foreach (var name in BrowserDragContent.AddressFormatNames)
        {
            if (!texts.TryGetValue(name, out var text))
                continue;
            // Seule la première adresse compte.
            var first = BrowserDragFormats.ParseMozUrl(text).FirstOrDefault();
            if (first != null && Uri.TryCreate(first, UriKind.Absolute, out var url)
                && WebFileNames.FromUrl(url) is { } fileName
                && !WebFileNames.IsPage(fileName))
                return Path.GetFileNameWithoutExtension(WebFileNames.Sanitize(fileName, "image"));
        }
        return "image";
    }

    /// <summary>
    /// Les formats d'adresse et de texte lus, dans l'ordre où ils sont rendus.
    /// </summary>
    private static readonly string[] TextFormats =
    [
        "UniformResourceLocatorW",
        "UniformResourceLocator",
        "text/x-moz-url",
        "_NETSCAPE_URL",
        "text/uri-list",
        "DownloadURL",
        "application/x-moz-file-promise-url",
        "application/x-moz-file-promise-dest-filename",
        "public.url",
        "public.url-name",
        "text/html",
        "HTML Format",
        "public.html",
        "text/plain",
    ];

    /// <summary>
    /// Les rendus bruts de l'image, dans l'ordre de préférence, avec leur extension.
    /// </summary>
    private static readonly (string Format, string Extension)[] PictureFormats =
    [
        ("public.jpeg", "jpg"),
        ("public.tiff", "tiff"),
        ("com.compuserve.gif", "gif"),
        ("org.webmproject.webp", "webp"),
        ("image/png", "png"),
        ("image/jpeg", "jpg"),
        ("image/gif", "gif"),
        ("image/webp", "webp"),
    ];

    /// <summary>
    /// Libère les éléments déjà rassemblés.
    /// </summary>
    private static void DisposeAll(List<WebDropItem> items)
    {
        foreach (var item in items)
            item.Dispose();
    }
}
