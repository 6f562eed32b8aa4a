/*
 * Reads the setup assembly's informational version and repository metadata, with fixed fallbacks
 * when either attribute is missing.
 */
using System.Reflection;

namespace Pelritor.Setup;

public static class SetupInfo
{
    /// <summary>
    /// Drops build metadata after '+', so 1.4.0+abc123 gives 1.4.0.
    /// </summary>
    public static string Version =>
        typeof(SetupInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    public static string RepositoryUrl => typeof(SetupInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "RepositoryUrl")?.Value ?? "https://github.com/SolvaTor/Pelritor";
}
