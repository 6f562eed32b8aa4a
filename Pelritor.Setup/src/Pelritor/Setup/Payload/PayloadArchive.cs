namespace Pelritor.Setup.Payload;

/// <summary>One file of the payload: where it lives, its size and its SHA-256.</summary>
public sealed record PayloadFile(string Path, long Size, string Sha256, int Segment = 0, string Filter = "");

/// <summary>
/// An engine that can be offered: its id, the folders that mark it as present, its download and
/// installed sizes, and whether it is suggested.
/// </summary>
public sealed record EngineOffer(string Id, IReadOnlyList<string> MarkerFolders,
                                 long DownloadSize, long InstalledSize, bool Suggested);

/// <summary>Where a signature starts, and how many bytes it takes.</summary>
public sealed record ProgramSignature(long Offset, int Size);
