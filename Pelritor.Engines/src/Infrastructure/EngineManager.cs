namespace Pelritor.Engines.Infrastructure;

/// <summary>One file of an engine download: where it is served, its SHA-256 and size.</summary>
/// <param name="Kind">"zip" is unpacked into a folder named for the component; anything else is one data file.</param>
public sealed record EngineComponent(string Id, string Version, string Url, string Sha256, long Size, string Kind);

/// <summary>What the user installs in one go: its components, their total size, and the converters it serves.</summary>
public sealed record EnginePackage(string Id, IReadOnlyList<string> Components, long Size, IReadOnlyList<string> Engines);
