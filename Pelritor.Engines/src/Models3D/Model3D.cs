using System.Numerics;
using SkiaSharp;

namespace Pelritor.Engines.Models3D;

/// <summary>
/// Triangle meshes and their materials as read from a 3D file.
/// </summary>
internal sealed class Model3D
{
    public List<MeshPart> Parts { get; } = new();
    public List<Material3D> Materials { get; } = new();

    public int TriangleCount => Parts.Sum(p => p.TriangleCount);
    public int VertexCount => Parts.Sum(p => p.VertexCount);

    public Material3D? MaterialOf(MeshPart part) =>
        part.Material >= 0 && part.Material < Materials.Count ? Materials[part.Material] : null;

    /// <summary>Axis-aligned bounds over all parts, or both <see cref="Vector3.Zero"/> when empty.</summary>
    public (Vector3 Min, Vector3 Max) Bounds()
    {
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var part in Parts)
        {
            var positions = part.PositionSpan;
            for (var i = 0; i + 2 < positions.Length; i += 3)
            {
                var p = new Vector3(positions[i], positions[i + 1], positions[i + 2]);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
        }
        return min.X > max.X ? (Vector3.Zero, Vector3.Zero) : (min, max);
    }

    /// <summary>Drops parts without triangles and checks that something is left to draw.</summary>
    public void Validate()
    {
        Parts.RemoveAll(p => p.TriangleCount == 0);
        foreach (var part in Parts)
            part.Validate();
        if (Parts.Count == 0)
            throw new InvalidDataException("The file contains no triangles (only points, lines or nothing at all).");
    }
}
