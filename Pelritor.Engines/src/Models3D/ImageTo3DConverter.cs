using System.IO;
using System.Linq;
using System.Numerics;
using ImageMagick;
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Magick;

namespace Pelritor.Engines.Models3D;

/// <summary>
/// Pictures → 3D relief: the first picture of a file becomes a heightmap – brightness
/// → height, transparency → base only – with the picture laid onto the relief as a texture
/// or as vertex colours. The result is a closed solid, so every 3D target format works.
/// </summary>
public sealed class ImageTo3DConverter : IConverter
{
    public string Id => "image3d";
    public string DisplayName => "Pictures to 3D relief (built-in)";
    // Heightfield meshing is CPU- and memory-bound; parallel jobs only fragment the heap
    // and starve the Magick.NET native encoder.
    public int MaxParallelism => System.Math.Clamp(System.Environment.ProcessorCount / 2, 1, 4);

    public static readonly string[] InputFormats = ImageEncoder.Sources
        .Where(f => FormatRegistry.FindById(f) is { Category: FormatCategory.Image }).ToArray();

    public IReadOnlyList<ConversionEdge> Edges { get; }

    // A relief with a picture on it: 100 mm on the longest side, 2 mm of base, up to 8 mm
    // of relief, and a grid of at most 200 × 200 pixels.
    internal const float LongestSideMm = 100f;
    internal const float BaseMm = 2f;
    internal const float ReliefMm = 8f;
    internal const int MaxGrid = 200;
    internal static readonly Vector3 Background = new(0.85f, 0.85f, 0.85f);
    private static readonly HashSet<string> Textured = ["glb", "gltf", "obj"];    // .stl/.3mf/.ply carry no texture

    public ImageTo3DConverter()
    {
        var edges = new List<ConversionEdge>();
        edges.AddRange(InputFormats.SelectMany(source => ModelConverter.Formats,
            (source, target) => new ConversionEdge(source, target, 25)));
        Edges = new ReadOnlyListView<ConversionEdge>(edges);
    }

    public EngineStatus GetStatus()
        => EngineStatus.Available("Pictures → 3D relief (GLB, glTF, STL, OBJ, 3MF, PLY)", EngineVersions.BuiltIn);

    public Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress, CancellationToken cancellationToken)
        => Task.Run(() =>
        {
            progress?.Report(0.1);
            Model3D model;
            using (var frames = ImageReader.Read(step.InputPath, step.From, step.Preset, cancellationToken))
            {
                var frame = ImageEncoder.SelectFrames(frames, step.From, "png").FirstOrDefault()
                    ?? throw new InvalidDataException("The file holds no picture.");
                progress?.Report(0.3);
                model = Build(frame, Textured.Contains(step.To), cancellationToken);
            }
            progress?.Report(0.7);
            var outputs = new List<string>();
            try
            {
                ModelConverter.Write(model, step.To, step.Output, step.Preset.Image, outputs, cancellationToken);
            }
            catch
            {
                foreach (var made in outputs) try { File.Delete(made); } catch { /* nothing to undo */ }
                throw;
            }
            progress?.Report(1.0);
            return (IReadOnlyList<string>)outputs;
        }, cancellationToken);

    /// <summary>
    /// The relief itself: the picture is oriented, brought to sRGB and shrunk to at most
    /// <see cref="MaxGrid"/> pixels a side; every pixel becomes a grid vertex whose
    /// brightness sets its height, and the longest side spans <see cref="LongestSideMm"/>.
    /// <para>Each grid cell is split into two triangles; top and underside are joined by a
    /// wall around the edges, so the mesh is closed.</para>
    /// </summary>
    internal static Model3D Build(IMagickImage<byte> picture, bool texture, CancellationToken cancellationToken)
    {
        using var rgba = picture.Clone();
        rgba.AutoOrient();
        if (rgba.ColorSpace is not ColorSpace.sRGB) rgba.ColorSpace = ColorSpace.sRGB;
        if (rgba.Width > MaxGrid || rgba.Height > MaxGrid) rgba.Resize(new MagickGeometry(MaxGrid, MaxGrid));
        int w = (int)rgba.Width, h = (int)rgba.Height;
        if (w < 2 || h < 2) throw new InvalidDataException("The picture is too small for a relief: it needs at least 2 × 2 pixels.");
        using var view = rgba.GetPixels();
        byte[] pixels = view.ToByteArray(PixelMapping.RGBA)
                        ?? throw new InvalidDataException("The picture's pixels could not be read.");
        return Build(pixels, w, h, texture, cancellationToken);
    }

    internal static Model3D Build(byte[] rgba, int w, int h, bool texture, CancellationToken cancellationToken)
    {
        float step = LongestSideMm / (Math.Max(w, h) - 1);
        float width = step * (w - 1), depth = step * (h - 1);
        float[] height = new float[w * h];
        var colors = new Vector4[w * h];
        for (int p = 0; p < w * h; p++)
        {
            var rgb = new Vector3(rgba[p * 4], rgba[p * 4 + 1], rgba[p * 4 + 2]) / 255f;
            float alpha = rgba[p * 4 + 3] / 255f;
            height[p] = BaseMm + ReliefMm * Vector3.Dot(rgb, new Vector3(0.299f, 0.587f, 0.114f)) * alpha;
            colors[p] = new Vector4(rgb * alpha + Background * (1 - alpha), 1f);
        }

        var part = new MeshPart { Name = "relief", Normals = [], TexCoords = texture ? [] : null, Colors = texture ? null : [] };
        var model = new Model3D();
        model.Parts.Add(part);
        foreach (bool up in new[] { true, false })               // top first, then the underside
        {
            cancellationToken.ThrowIfCancellationRequested();
            int start = part.VertexCount;
            for (int p = 0; p < w * h; p++) Vertex(p, up ? height[p] : 0f);
            for (int j = 0; j < h - 1; j++)
                for (int i = 0; i < w - 1; i++)
                {
                    int a = start + j * w + i, b = a + 1, c = a + w, d = c + 1;
                    if (up) { part.AddTriangle(a, c, b); part.AddTriangle(b, c, d); }   // facing +Y atop the relief
                    else    { part.AddTriangle(a, b, c); part.AddTriangle(b, d, c); }
                }
        }
        // the wall ring around the four edges: one top and one bottom vertex per edge pixel,
        // kept apart from the surface's vertices so the side normals stay their own
        int[][] rings =
        [
            [.. Enumerable.Range(0, w).Select(i => (h - 1) * w + i)],
            [.. Enumerable.Range(0, h).Select(j => (h - 1 - j) * w + (w - 1))],
            [.. Enumerable.Range(0, w).Select(i => (w - 1 - i))],
            [.. Enumerable.Range(0, h).Select(j => j * w)]
        ];
        foreach (var ring in rings)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int start = part.VertexCount;
            foreach (int p in ring) { Vertex(p, height[p]); Vertex(p, 0f); }
            for (int k = 0; k < ring.Length - 1; k++)
            {
                int t = start + k * 2, s = t + 1, T = t + 2, S = t + 3;
                part.AddTriangle(s, S, T);
                part.AddTriangle(s, T, t);
            }
        }
        part.ComputeNormals();
        if (texture)
        {
            var pixels = new byte[w * h * 3];
            for (int p = 0; p < w * h; p++)
            {
                pixels[p * 3] = MeshMath.ToByte(colors[p].X);
                pixels[p * 3 + 1] = MeshMath.ToByte(colors[p].Y);
                pixels[p * 3 + 2] = MeshMath.ToByte(colors[p].Z);
            }
            using var image = new MagickImage();
            image.ReadPixels(pixels, new PixelReadSettings((uint)w, (uint)h, StorageType.Char, PixelMapping.RGB));
            model.Materials.Add(new Material3D { Name = "relief", BaseColorTexture = new Texture3D(image.ToByteArray(MagickFormat.Png32), "png", "relief") });
            part.Material = 0;
        }
        model.Validate();
        return model;

        // Grid position in millimetres, centred on the origin; V is flipped against the pixel rows.
        Vector3 At(int pixel, float y) => new(pixel % w * step - width / 2f, y, pixel / w * step - depth / 2f);
        Vector2 Uv(int pixel) => new((float)(pixel % w) / (w - 1), 1f - (float)(pixel / w) / (h - 1));
        int Vertex(int pixel, float y) => part.AddVertex(At(pixel, y), Vector3.Zero, Uv(pixel), colors[pixel]);
    }
}
