using Pelritor.Core.Conversion;
using Pelritor.Engines.Ebooks;

namespace Pelritor.Engines.Text;

/// <summary>
/// Writes a Markdown file's pictures beside it, and deals out the links.
///
/// Markdown points at its pictures by path, so every picture a document needs
/// has to land in one directory next to the document as it is written.
/// <para>
/// The directory is named after the document with a "_files" suffix and is
/// only created once the first picture needs it.
/// </para>
/// </summary>
internal sealed class MarkdownPictures
{
    public const string FolderSuffix = "_files";

    private readonly string _markdown;
    private readonly IOutputAllocator _output;
    private readonly string _convertFolder;
    private readonly Dictionary<string, string> _links = new(StringComparer.OrdinalIgnoreCase);
    private string? _folder;
    private bool _skipped;

    public MarkdownPictures(string markdown, IOutputAllocator output, string workDirectory)
    {
        _markdown = markdown;
        _output = output;
        _convertFolder = Path.Combine(workDirectory, "md-pictures-" + Guid.NewGuid().ToString("N")[..8]);
    }

    /// <returns>
    /// The path the picture should be linked with, or null when it could not be
    /// turned into a picture at all or has nowhere to go. A link to a picture
    /// that is missing is worse than none, whatever the cause, so both come out
    /// as null.
    /// </returns>
    public string? Add(string path)
    {
        // One file is written once however often it is linked, and every link to
        // it reads the same. Keying on the original path keeps two different
        // pictures that happen to be called the same from becoming one.
        if (_links.TryGetValue(path, out var link)) return link;

        var placed = EbookFiles.CommonImage(path, _convertFolder, named: true);
        if (placed is not ({ } source, _))
            return null;

        var folder = Folder();
        if (folder == null) return null;

        // Pictures are numbered rather than keeping their source's name: two
        // pictures can both be called cover.png without either being the other.
        var name = $"img{_links.Count + 1:0000}{Path.GetExtension(source).ToLowerInvariant()}";
        File.Copy(source, Path.Combine(folder, name), true);
        return _links[path] = Uri.EscapeDataString(Path.GetFileName(folder)) + "/" + name;
    }

    private string? Folder()
    {
        if (_folder != null || _skipped) return _folder;

        var document = Path.GetDirectoryName(Path.GetFullPath(_markdown));

        var intended = _output.Allocate("", FolderSuffix);
        if (intended != null
            && !string.Equals(Path.GetDirectoryName(Path.GetFullPath(intended)), document, StringComparison.OrdinalIgnoreCase))
        {
            // The allocated folder is not beside the document, where the links
            // expect it; put it there under the document's own name instead.
            intended = Path.Combine(document!, Path.GetFileNameWithoutExtension(_markdown) + FolderSuffix);
        }

        // No folder: the document still gets written, only without its pictures.
        if (intended == null)
        {
            _skipped = true;
            return null;
        }

        Directory.CreateDirectory(intended);
        return _folder = intended;
    }
}
