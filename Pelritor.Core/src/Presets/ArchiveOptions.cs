namespace Pelritor.Core.Presets;

/// <summary>Knobs for archives and disk images.</summary>
public sealed class ArchiveOptions
{
    public ArchiveLevel Level { get; set; } = ArchiveLevel.Normal;

    /// <summary>File system a disk image is laid out with.</summary>
    public IsoFileSystem IsoFileSystem { get; set; }

    /// <summary>Combine several inputs into one archive instead of one each.</summary>
    public bool CombineIntoOne { get; set; }
    public ArchiveOptions Clone() => (ArchiveOptions)MemberwiseClone();
}
