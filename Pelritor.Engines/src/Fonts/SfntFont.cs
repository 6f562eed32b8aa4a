namespace Pelritor.Engines.Fonts;

/// <summary>A font as its sfnt tables: the version tag (0x00010000 for TrueType outlines,
/// 'OTTO' for CFF) and each table's bytes under its four-letter tag.</summary>
internal sealed class SfntFont(uint version)
{
    public uint Version { get; } = version;

    /// <summary>The tables, in tag order as the sfnt directory lists them.</summary>
    public SortedDictionary<string, byte[]> Tables { get; } = new(StringComparer.Ordinal);
}
