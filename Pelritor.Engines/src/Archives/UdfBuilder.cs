using Pelritor.Core.Conversion;

namespace Pelritor.Engines.Archives;

/// <summary>
/// The UDF side of <see cref="FolderIsoConverter"/>. No served library writes UDF, and a UDF
/// writer is far larger than its caller, so this takes the tree the caller lays out and refuses
/// to build it: a UDF image is refused with its own reason, and ISO 9660 images are unaffected.
/// </summary>
internal sealed class UdfBuilder
{
    private readonly List<(string Path, string? Source)> _entries = [];

    public string VolumeIdentifier { get; set; } = "";

    public void AddDirectory(string path) => _entries.Add((path, null));

    public void AddFile(string path, string source) => _entries.Add((path, source));

    public Stream Build() => throw new ConversionRefusedException("error.iso_udf_unavailable", $"{_entries.Count} entries");
}
