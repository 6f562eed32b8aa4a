using System.IO;
using System.Reflection;

namespace Pelritor.Engines.Infrastructure;

/// <summary>The version texts the engines page shows.</summary>
public static class EngineVersions
{
    /// <summary>Engines written into Pelritor itself carry its own version.</summary>
    public static readonly string BuiltIn = "Pelritor " + Version(typeof(EngineVersions).Assembly);

    /// <summary>"YamlDotNet 16.3.0": a library the engine is built on, at the version loaded.</summary>
    public static string Library(string name, Type type) => name + " " + Version(type.Assembly);

    /// <summary>The version of a downloaded component, or null when it was not downloaded.</summary>
    public static string? Component(string id) => EngineInstaller.InstalledVersion(EngineEnvironment.DownloadRoot, id);

    private static string Version(Assembly assembly)
    {
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return informational is { Length: > 0 }
            ? informational.Split('+')[0]
            : assembly.GetName().Version?.ToString(3) ?? "";
    }
}
