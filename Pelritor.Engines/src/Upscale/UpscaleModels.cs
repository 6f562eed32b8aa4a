using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Upscale;

/// <summary>
/// The AI image models upscayl-bin can apply. Each model is downloaded into its own folder under
/// the download root the first time it is asked for. Each is one ncnn <c>.param</c> + <c>.bin</c>
/// pair. The embedded <c>upscale-models.json</c> maps model names to their download URLs, sizes
/// and hashes; the engine server, when one is set, serves the same files.
/// </summary>
public static class UpscaleModels
{
    /// <summary>The model identifier used when a preset does not name one.</summary>
    public const string Default = "4x_NMKD-Superscale-SP_178000_G";

    /// <summary>Every model this engine can request, as listed in the embedded <c>upscale-models.json</c>.</summary>
    public static IReadOnlyList<UpscaleModel> All => List.Models;

    /// <summary>The download entries for the models in <see cref="All"/>, keyed by component id.</summary>
    internal static IReadOnlyDictionary<string, EngineComponent> Components => EngineDownloads.OnServer(List.Components);

    /// <summary>The folder under the download root the models sit in (one subfolder per model).</summary>
    public static string Root => Path.Combine(EngineEnvironment.DownloadRoot, "upscale-models");

    /// <summary>The model for an id, or null when the id is not one this engine knows.</summary>
    public static UpscaleModel Find(string id) =>
        All.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The downloaded model.param/model.bin pair as a one-folder path suitable for upscayl-bin's
    /// <c>-m</c> argument, or null when the model has not been downloaded yet. A folder counts as
    /// ready only when both files are present and the installer records the package as installed.
    /// </summary>
    public static string FolderOf(string id)
    {
        var model = Find(id);
        if (model is null) return null;
        var arch = Path.Combine(Root, model.Id);
        if (!File.Exists(Path.Combine(arch, model.ParamFileName))
            || !File.Exists(Path.Combine(arch, model.BinFileName)))
            return null;

        return new EngineInstaller(Http.Value, Root, Components).IsInstalled(PackageOf(model.Id))
            ? arch
            : null;
    }

    /// <summary>Whether this model's pair are on disk. An installed check, not a network one.</summary>
    public static bool IsInstalled(string id) => FolderOf(id) is not null;

    /// <summary>The models whose pair are already on disk.</summary>
    public static IReadOnlyList<UpscaleModel> InstalledModels =>
        All.Where(m => IsInstalled(m.Id)).ToList();

    /// <summary>
    /// The model folder, downloading its pair first through the general installer. One at a time.
    /// </summary>
    public static async Task<string> EnsureAsync(
        string id,
        IProgress<EngineInstallProgress> progress = null,
        CancellationToken cancellationToken = default)
    {
        var model = Find(id);
        if (model is null) throw new ArgumentException($"Unknown upscale model '{id}'.", nameof(id));

        await OneAtATime.WaitAsync(cancellationToken);
        try
        {
            var folder = FolderOf(model.Id);
            if (folder is not null) return folder;

            var installer = new EngineInstaller(Http.Value, Root, Components);
            await installer.InstallAsync(PackageOf(model.Id), progress, cancellationToken);
            return FolderOf(model.Id) ?? throw new InvalidDataException(
                $"The {model.Id} model files are missing after download.");
        }
        finally
        {
            OneAtATime.Release();
        }
    }

    /// <summary>Removes a downloaded model's pair.</summary>
    public static void Uninstall(string id)
    {
        var model = Find(id);
        if (model is null) return;
        new EngineInstaller(Http.Value, Root, Components).Uninstall(PackageOf(model.Id));
    }

    private static EnginePackage PackageOf(string id) => new(
        $"upscale-model-{id}",
        new[] { $"{id}-param", $"{id}-bin" },
        Components[$"{id}-param"].Size + Components[$"{id}-bin"].Size,
        new[] { "upscaler" });

    private static readonly (IReadOnlyList<UpscaleModel> Models, IReadOnlyDictionary<string, EngineComponent> Components) List = Load();

    /// <summary>
    /// The embedded <c>upscale-models.json</c> expanded into the model descriptors and their
    /// download entries. The URL template takes the file name of each component.
    /// </summary>
    private static (IReadOnlyList<UpscaleModel> Models, IReadOnlyDictionary<string, EngineComponent> Components) Load()
    {
        using var stream = typeof(UpscaleModels).Assembly.GetManifestResourceStream("Pelritor.Engines.upscale-models.json")
            ?? throw new InvalidOperationException("Embedded upscale-models.json is missing.");
        using var doc = JsonDocument.Parse(stream);
        var root = doc.RootElement;
        var urlTemplate = root.GetProperty("url").GetString();
        var commit = root.GetProperty("commit").GetString();

        var models = new List<UpscaleModel>();
        var downloads = new Dictionary<string, EngineComponent>();
        foreach (var entry in root.GetProperty("models").EnumerateObject())
        {
            var id = entry.Name;
            var model = entry.Value;
            var param = model.GetProperty("param");
            var paramHash = param.GetProperty("sha256").GetString();
            var paramSize = param.GetProperty("size").GetInt64();
            var bin = model.GetProperty("bin");
            var binHash = bin.GetProperty("sha256").GetString();
            var binSize = bin.GetProperty("size").GetInt64();

            models.Add(new UpscaleModel(
                id,
                model.GetProperty("name").GetString(),
                model.GetProperty("scale").GetInt32(),
                model.GetProperty("license").GetString(),
                model.GetProperty("author").GetString(),
                model.GetProperty("description").GetString(),
                paramSize, paramHash, binSize, binHash));

            downloads[$"{id}-param"] = new EngineComponent($"{id}-param", commit,
                string.Format(CultureInfo.InvariantCulture, urlTemplate, $"{id}.param"),
                paramHash, paramSize, "ncnn-param");
            downloads[$"{id}-bin"] = new EngineComponent($"{id}-bin", commit,
                string.Format(CultureInfo.InvariantCulture, urlTemplate, $"{id}.bin"),
                binHash, binSize, "ncnn-bin");
        }
        return (models, downloads);
    }

    private static readonly Lazy<HttpClient> Http = new(() => EngineInstaller.CreateHttpClient(TimeSpan.FromMinutes(10)));

    private static readonly SemaphoreSlim OneAtATime = new(1, 1);
}
