using System.IO;

namespace Pelritor.Engines.Infrastructure;

public readonly record struct EngineInstallProgress(EngineInstallStage Stage, string ComponentId, double Fraction, long BytesDone = 0, long BytesTotal = 0);

public sealed record EngineCopy(
    EngineCopyStatus Status,
    string Folder,
    bool FromSystem,
    bool Outdated,
    string? OtherFolder = null);

public sealed class EngineBusyException : IOException
{
    public string PackageId { get; }
}
