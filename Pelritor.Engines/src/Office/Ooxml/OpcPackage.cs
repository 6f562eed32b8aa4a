using System.IO.Compression;
using System.Xml.Linq;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Office.Ooxml;

/// <summary>
/// An OPC package (DOCX, XLSX, PPTX) opened for reading: its parts as XML and the
/// relationships between them, with targets resolved to part names.
/// </summary>
internal sealed class OpcPackage : IDisposable
{
    private static readonly XNamespace Rels = "http://schemas.openxmlformats.org/package/2006/relationships";
    private readonly ZipArchive _zip;
    private readonly BoundedXml _xml = new();
    private readonly Dictionary<string, IReadOnlyDictionary<string, OpcRelationship>> _relationships = new(StringComparer.OrdinalIgnoreCase);

    public OpcPackage(string path)
    {
        _zip = ZipFile.OpenRead(path);
    }

    /// <summary>The part the package-level <c>officeDocument</c> relationship names, or null.</summary>
    public string? MainPartPath => TargetOfType("", "/officeDocument");

    /// <summary>A part as XML, or null when the package has no such part.</summary>
    public XDocument? Part(string partPath)
    {
        var entry = Entry(partPath);
        return entry is null ? null : _xml.Load(entry, LoadOptions.None);
    }

    public bool Exists(string partPath) => Entry(partPath) is not null;

    /// <summary>The part a relationship of <paramref name="sourcePart"/> points at, or null for an unknown id or an external target.</summary>
    public string? Target(string sourcePart, string? id) =>
        id is not null && Relationships(sourcePart).TryGetValue(id, out var relationship) && !relationship.External
            ? relationship.Target : null;

    /// <summary>The part the first internal relationship whose type ends with <paramref name="typeSuffix"/> points at.</summary>
    public string? TargetOfType(string sourcePart, string typeSuffix) =>
        Relationships(sourcePart).Values
            .FirstOrDefault(r => !r.External && r.Type.EndsWith(typeSuffix, StringComparison.Ordinal)).Target;

    /// <summary>The relationships of a part by id; the package's own for an empty part name.</summary>
    public IReadOnlyDictionary<string, OpcRelationship> Relationships(string sourcePart)
    {
        if (_relationships.TryGetValue(sourcePart, out var known)) return known;
        var folder = sourcePart.Contains('/') ? sourcePart[..sourcePart.LastIndexOf('/')] : "";
        var relsPath = (folder.Length > 0 ? folder + "/" : "") + "_rels/" + sourcePart[(sourcePart.LastIndexOf('/') + 1)..] + ".rels";
        var result = new Dictionary<string, OpcRelationship>(StringComparer.Ordinal);
        if (Part(relsPath)?.Root is { } root)
        {
            foreach (var item in root.Elements(Rels + "Relationship"))
            {
                var id = (string?)item.Attribute("Id");
                var target = (string?)item.Attribute("Target");
                if (id is null || target is null) continue;
                var external = string.Equals((string?)item.Attribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase);
                result.TryAdd(id, new OpcRelationship((string?)item.Attribute("Type") ?? "",
                    external ? target : Resolve(folder, target), external));
            }
        }
        _relationships[sourcePart] = result;
        return result;
    }

    /// <summary>A relative target resolved against the folder of its source part; "/x" is from the package root.</summary>
    private static string Resolve(string folder, string target)
    {
        var parts = new List<string>();
        if (!target.StartsWith('/') && folder.Length > 0) parts.AddRange(folder.Split('/'));
        foreach (var piece in Uri.UnescapeDataString(target).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (piece == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (piece != ".") parts.Add(piece);
        }
        return string.Join('/', parts);
    }

    private ZipArchiveEntry? Entry(string partPath) =>
        _zip.GetEntry(partPath.TrimStart('/'))
        ?? _zip.Entries.FirstOrDefault(e => e.FullName.Equals(partPath.TrimStart('/'), StringComparison.OrdinalIgnoreCase));

    public void Dispose() => _zip.Dispose();
}
