using Pelritor.Setup.Platform;

namespace Pelritor.Setup;

/// <summary>
/// What every operation works against: the registry, the system, the paths and the log,
/// handed in so that each can be replaced.
/// </summary>
public sealed record SetupContext(
    ISetupRegistry Registry,
    ISetupSystem System,
    SetupPaths Paths,
    SetupLog Log,
    bool Sandbox = false);
