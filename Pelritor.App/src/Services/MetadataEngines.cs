using Pelritor.Engines.Metadata;

namespace Pelritor.App.Services;

/// <summary>The exiftool functions the metadata window uses; each can be replaced, e.g. by stubs.</summary>
public sealed class MetadataEngines {
	/// <summary>Locate the exiftool it should run.</summary>
	public Func<string?> Locate { get; init; } = ExifTool.Locate;
	/// <summary>Whether that exiftool needs perl.</summary>
	public Func<string, bool> NeedsPerl { get; init; } = ExifTool.NeedsPerl;
	/// <summary>Read a file's metadata fields.</summary>
	public Func<string, string, CancellationToken, Task<IReadOnlyList<MetadataField>>> Read { get; init; } = ExifTool.ReadAsync;
}
