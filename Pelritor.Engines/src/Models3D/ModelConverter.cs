using System.IO;
using System.Numerics;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Magick;
using ImageMagick;
using Microsoft.Extensions.Logging;
using NullLogger = Microsoft.Extensions.Logging.Abstractions.NullLogger;

namespace Pelritor.Engines.Models3D;

/// <summary>
/// Converts between 3D formats: GLB, glTF, STL, OBJ, 3MF and PLY each reads and
/// writes, and the binary and text forms of one format are separate formats here
/// rather than one format with a checkbox. FBX only reads.
/// </summary>
public sealed class ModelConverter : IConverter, IImageTransformer
{
    /// <summary>Model formats a step can produce.</summary>
    public static readonly string[] Formats = { "glb", "gltf", "stl", "obj", "3mf", "ply" };

    /// <summary>Every format a step can be started from.</summary>
    public static readonly string[] InputFormats = [.. Formats, "fbx"];

    /// <summary>Largest edge of the preview a single-frame rasterizer draws.</summary>
    internal const int PreviewSize = 1024;

    private readonly ILogger _logger;

    public ModelConverter(ILogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
        var edges = new List<ConversionEdge>();
        edges.AddRange(from source in InputFormats from target in Formats where source != target
                       select new ConversionEdge(source, target, 10));
        // A 3D model may be needed as 2D: every image target is a second edge
        // out of the same source, built the way the image engine builds its own.
        edges.AddRange(from source in InputFormats
                       from target in ImageEncoder.Writable
                       select ImageEncoder.Edge(source, target));
        Edges = edges.AsReadOnly();
    }

    public string Id => "model3d";
    public string DisplayName => "3D models (built-in)";

    public bool Transforms(string from, string to) => ImageEncoder.Writable.Contains(to);

    /// <summary>
    /// Parsing and writing are I/O-bound as much as CPU-bound — a million-triangle
    /// STL is a 50 MB file and the GLB container is written through one stream —
    /// so the CPU count is a ceiling, not a target.
    /// </summary>
    public int MaxParallelism => Math.Clamp(Environment.ProcessorCount / 2, 1, 4);

    public IReadOnlyList<ConversionEdge> Edges { get; }

    public EngineStatus GetStatus() => EngineStatus.Available(
        "GLB, glTF, STL, OBJ, 3MF, PLY ↔ each other; FBX → each of them",
        $"{EngineVersions.BuiltIn} · {EngineVersions.Library("SharpGLTF", typeof(SharpGLTF.Schema2.ModelRoot))}");

    public Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress, CancellationToken cancellationToken) =>
        Task.Run(() =>
        {
            // Reading is most of a model's time; writing is the rest. Reading
            // reports into its own fraction of the step.
            var parse = progress is null ? null : new SubProgress(progress, 0, 0.6);
            var model = Read(step.InputPath, step.From, parse, cancellationToken);
            _logger.LogDebug("{File}: {Parts} parts, {Vertices} vertices, {Triangles} triangles, {Materials} materials",
                step.InputPath, model.Parts.Count, model.VertexCount, model.TriangleCount, model.Materials.Count);
            progress?.Report(0.6);

            // An OBJ also has its .mtl and textures, and none of the outputs
            // outlives a failure.
            var outputs = new List<string>();
            try { Write(model, step.To, step.Output, step.Preset.Image, outputs, cancellationToken); }
            catch { foreach (string output in outputs) TryDelete(output); throw; }
            progress?.Report(1);
            return (IReadOnlyList<string>)outputs;
        }, cancellationToken);

    internal static Model3D Read(string path, string format, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        Model3D model = format switch
        {
            "stl" => StlFormat.Read(path, progress, cancellationToken),
            "obj" => ObjFormat.Read(path, progress, cancellationToken),
            "ply" => PlyFormat.Read(path, progress, cancellationToken),
            "3mf" => ThreeMfFormat.Read(path, progress, cancellationToken),
            "glb" or "gltf" => GltfFormat.Read(path, progress, cancellationToken),
            "fbx" => FbxFormat.Read(path, progress, cancellationToken),
            _ => throw new NotSupportedException($"Unknown 3D format '{format}'."),
        };
        // One place for the format-independent limits, so a parser that forgets
        // to check cannot produce a model the writers then trust blindly.
        model.Validate();
        return model;
    }

    /// <summary>
    /// Writes one format. OBJ travels with a .mtl and the images it names, so it
    /// has a writer of its own; every other format, image targets included, is
    /// one output file.
    /// </summary>
    internal static void Write(Model3D model, string format, IOutputAllocator output, ImageOptions imageOptions,
        List<string> outputs, CancellationToken cancellationToken)
    {
        if (format == "obj")
        {
            WriteObj(model, output, outputs, cancellationToken);
            return;
        }

        string? file = output.Allocate(format);
        if (file is null)
            return;
        outputs.Add(file);

        if (!Formats.Contains(format))
        {
            WriteImage(model, format, imageOptions, file, cancellationToken);
            return;
        }
        using var stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None, 65536);
        switch (format)
        {
            case "stl": StlFormat.Write(model, stream, cancellationToken); break;
            case "ply": PlyFormat.Write(model, stream, cancellationToken); break;
            case "3mf": ThreeMfFormat.Write(model, stream, cancellationToken); break;
            case "glb": case "gltf": GltfFormat.Write(model, stream, binary: format == "glb", cancellationToken); break;
        }
    }

    /// <summary>
    /// One whole OBJ: the mesh, and the .mtl and texture files it names beside it.
    /// The names are allocated through the same collision handling as every other
    /// output, and the sibling references resolve no matter what each ended up
    /// called.
    /// </summary>
    private static void WriteObj(Model3D model, IOutputAllocator output, List<string> outputs, CancellationToken cancellationToken)
    {
        string? objPath = output.Allocate("obj");
        if (objPath is null)
            return;
        outputs.Add(objPath);

        string? mtlPath = null;
        var textures = new Dictionary<Texture3D, string>();
        if (model.Materials.Count > 0)
        {
            mtlPath = output.Allocate("mtl");
            if (mtlPath is not null)
            {
                outputs.Add(mtlPath);
                var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Texture3D texture in model.Materials.Select(m => m.BaseColorTexture).OfType<Texture3D>().Distinct())
                {
                    string name = SafeName(texture.Name);
                    for (int n = 2; !usedNames.Add(name); n++) name = $"{SafeName(texture.Name)}_{n}";
                    string? target = output.Allocate(texture.Extension is { Length: > 0 } ext ? ext : "png", "_" + name);
                    if (target is null) continue;
                    outputs.Add(target);
                    System.IO.File.WriteAllBytes(target, texture.Data);
                    textures[texture] = target;
                }
            }
        }

        ObjFormat.Write(model, objPath, mtlPath, textures, cancellationToken);
    }

    private static string SafeName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string clean = new(name.Where(c => !invalid.Contains(c) && !char.IsWhiteSpace(c)).ToArray());
        return clean switch { { Length: 0 } => "texture", { Length: > 40 } => clean[..40], _ => clean };
    }

    /// <summary>Rasterizes a preview of the model and writes it as one image.</summary>
    private static void WriteImage(Model3D model, string format, ImageOptions options, string path, CancellationToken cancellationToken)
    {
        using var shot = new MagickImage(MeshRenderer.RenderPng(model, PreviewSize, cancellationToken));
        ImageEncoder.ApplyOptions(shot, options, format);
        shot.Write(path, ImageEncoder.ToMagickFormat(format));
    }

    /// <summary>Maps this step's 0..1 onto its slice of the whole job.</summary>
    private sealed class SubProgress : IProgress<double>
    {
        private readonly IProgress<double> _parent;
        private readonly double _start, _length;
        public SubProgress(IProgress<double> parent, double start, double length) { _parent = parent; _start = start; _length = length; }
        public void Report(double value) => _parent.Report(_start + _length * value);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
