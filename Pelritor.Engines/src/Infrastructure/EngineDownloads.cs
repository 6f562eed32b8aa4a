using System.IO;
using System.Text.Json;

namespace Pelritor.Engines.Infrastructure;

/// <summary>
/// The engine packages the engines page offers, as listed in the embedded <c>engine-packages.json</c>: each
/// package is one zip served as <c>&lt;id&gt;.zip</c> by the download server the <see cref="ServerSetting"/>
/// setting names (there is no built-in address; the stand-in is <c>stubs/engine-server</c>), with its SHA-256
/// and size. The zips are built for the catalogue's operating system.
/// </summary>
public static class EngineDownloads
{
    /// <summary>The setting that names the download server.</summary>
    public const string ServerSetting = "PELRITOR_ENGINE_SERVER";

    private static readonly Lazy<Catalogue> List = new(Load);

    public static IReadOnlyList<EnginePackage> Packages => List.Value.Packages;

    /// <summary>The download of each package, keyed by component id, at the server set now.</summary>
    public static IReadOnlyDictionary<string, EngineComponent> Components =>
        List.Value.Entries.ToDictionary(e => e.Id, e => new EngineComponent(e.Id, List.Value.Version,
            new Uri(new Uri(Server ?? "file:///"), e.Id + ".zip").AbsoluteUri, e.Sha256, e.Size, "zip"));

    /// <summary>The server the packages are downloaded from, or null when none is set.</summary>
    public static string? Server =>
        Environment.GetEnvironmentVariable(ServerSetting) is { Length: > 0 } server ? server.TrimEnd('/') + "/" : null;

    /// <summary>Data files a catalogue lists at its own <c>url</c>, taken by their file name from the server set
    /// now when one is.</summary>
    internal static IReadOnlyDictionary<string, EngineComponent> OnServer(IReadOnlyDictionary<string, EngineComponent> components) =>
        Server is not { } server ? components : components.ToDictionary(c => c.Key,
            c => c.Value with { Url = server + Path.GetFileName(new Uri(c.Value.Url).LocalPath) });

    /// <summary>The package's name and what it is for.</summary>
    public static (string Name, string Description) Describe(EnginePackage package) =>
        List.Value.Texts.TryGetValue(package.Id, out var text) ? text : (package.Id, "");

    /// <summary>Whether the package is built for this operating system.</summary>
    public static bool CanDownload(EnginePackage package) => OperatingSystem.IsOSPlatform(List.Value.Os);

    /// <summary>The addresses of the package's files, one a line.</summary>
    public static string DownloadList(EnginePackage package, IReadOnlyDictionary<string, EngineComponent> components) =>
        string.Join(Environment.NewLine, package.Components.Where(components.ContainsKey).Select(id => components[id].Url));

    private sealed record Entry(string Id, string Sha256, long Size);

    private sealed record Catalogue(string Version, string Os, IReadOnlyList<EnginePackage> Packages,
        IReadOnlyList<Entry> Entries, IReadOnlyDictionary<string, (string, string)> Texts);

    private static Catalogue Load()
    {
        using var stream = typeof(EngineDownloads).Assembly.GetManifestResourceStream("Pelritor.Engines.engine-packages.json")
            ?? throw new InvalidOperationException("Embedded engine-packages.json is missing.");
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        var packages = new List<EnginePackage>();
        var entries = new List<Entry>();
        var texts = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        foreach (var package in root.GetProperty("packages").EnumerateObject())
        {
            var size = package.Value.GetProperty("size").GetInt64();
            var engines = package.Value.GetProperty("engines").EnumerateArray().Select(e => e.GetString()!).ToList();
            packages.Add(new EnginePackage(package.Name, [package.Name], size, engines));
            entries.Add(new Entry(package.Name, package.Value.GetProperty("sha256").GetString()!, size));
            texts[package.Name] = (package.Value.GetProperty("name").GetString()!, package.Value.GetProperty("description").GetString()!);
        }
        return new Catalogue(root.GetProperty("version").GetString()!, root.GetProperty("os").GetString()!, packages, entries, texts);
    }
}
