/*
 * Defines the values an engine install passes around: a progress snapshot by stage and component,
 * a record of one engine copy's folder and status, and an exception for busy package files.
 */
using System.IO;

namespace Pelritor.Engines.Infrastructure;

public readonly record struct EngineInstallProgress(EngineInstallStage Stage, string ComponentId, double Fraction, long BytesDone = 0, long BytesTotal = 0);

public sealed record EngineCopy(
    EngineCopyStatus Status,
    string Folder,
    bool FromSystem,
    bool Outdated,
    string? OtherFolder = null);

/// <summary>
/// Because this derives from IOException, handlers that catch IOException also catch it, and
/// PackageId keeps the package id that the message names.
/// </summary>
public sealed class EngineBusyException : IOException
{
    public EngineBusyException(string packageId, Exception? inner = null)
        : base($"The {packageId} engine's files are in use.", inner)
    {
        PackageId = packageId;
    }

    public string PackageId { get; }
}
