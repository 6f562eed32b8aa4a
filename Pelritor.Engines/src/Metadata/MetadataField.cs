namespace Pelritor.Engines.Metadata;

/// <summary>One metadata field as the file carries it — its family, the group
/// it belongs to, the tag's own name, and its values.</summary>
public sealed record MetadataField(string Family, string Group, string Tag, IReadOnlyList<string> Items,
    bool IsList, bool Editable)
{
    /// <summary>The tag's group and name, joined by a colon.</summary>
    public string Key => Group + ":" + Tag;

    /// <summary>The values separated by newlines.</summary>
    public string Value => string.Join("\n", Items);

    public MetadataField(string family, string group, string tag, string value, bool editable) : this(
        family, group, tag, [value], false, editable)
    {
    }

    public string? CutShortList { get; init; }
}
