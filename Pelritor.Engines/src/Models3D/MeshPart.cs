using System.Numerics;
using System.Runtime.InteropServices;

namespace Pelritor.Engines.Models3D;

/// <summary>
/// One mesh primitive: flat vertex arrays plus a triangle index list.
/// </summary>
internal sealed class MeshPart
{
    public string Name { get; set; } = "";

    /// <summary>Index into <see cref="Model3D.Materials"/>, or -1 for the default material.</summary>
    public int Material { get; set; } = -1;

    /// <summary>x,y,z per vertex.</summary>
    public List<float> Positions { get; } = new();

    /// <summary>Per-vertex normals (x,y,z), or null when not supplied.</summary>
    public List<float>? Normals { get; set; }

    /// <summary>Per-vertex texture coordinates (x,y), or null when not supplied.</summary>
    public List<float>? TexCoords { get; set; }

    /// <summary>Per-vertex linear RGBA, or null when not supplied.</summary>
    public List<float>? Colors { get; set; }

    /// <summary>Triangle indices, three per triangle.</summary>
    public List<int> Indices { get; } = new();

    public int VertexCount => Positions.Count / 3;
    public int TriangleCount => Indices.Count / 3;

    /// <summary>
    /// Spans over the same storage as the accessors below, for callers doing
    /// per-vertex work.
    /// </summary>
    public Span<float> PositionSpan => CollectionsMarshal.AsSpan(Positions);
    public Span<int> IndexSpan => CollectionsMarshal.AsSpan(Indices);

    public Vector3 Position(int vertex) =>
        new(Positions[vertex * 3], Positions[vertex * 3 + 1], Positions[vertex * 3 + 2]);

    public Vector3 Normal(int vertex) =>
        Normals is null ? Vector3.Zero : new(Normals[vertex * 3], Normals[vertex * 3 + 1], Normals[vertex * 3 + 2]);

    public Vector2 TexCoord(int vertex) =>
        TexCoords is null ? Vector2.Zero : new(TexCoords[vertex * 2], TexCoords[vertex * 2 + 1]);

    public Vector4 Color(int vertex) =>
        Colors is null
            ? Vector4.One
            : new(Colors[vertex * 4], Colors[vertex * 4 + 1], Colors[vertex * 4 + 2], Colors[vertex * 4 + 3]);

    /// <summary>Appends one vertex; optional attributes that are missing become their identity.</summary>
    public int AddVertex(Vector3 position, Vector3? normal = null, Vector2? uv = null, Vector4? color = null)
    {
        int vertex = VertexCount;
        Positions.Add(position.X);
        Positions.Add(position.Y);
        Positions.Add(position.Z);
        if (Normals is not null)
        {
            Vector3 n = normal ?? Vector3.Zero;
            Normals.Add(n.X);
            Normals.Add(n.Y);
            Normals.Add(n.Z);
        }
        if (TexCoords is not null)
        {
            Vector2 t = uv ?? Vector2.Zero;
            TexCoords.Add(t.X);
            TexCoords.Add(t.Y);
        }
        if (Colors is not null)
        {
            Vector4 c = color ?? Vector4.One;
            Colors.Add(c.X);
            Colors.Add(c.Y);
            Colors.Add(c.Z);
            Colors.Add(c.W);
        }
        return vertex;
    }

    public void AddTriangle(int a, int b, int c)
    {
        Indices.Add(a);
        Indices.Add(b);
        Indices.Add(c);
    }

    /// <summary>
    /// The face normal of one triangle from its positions, zero for a degenerate
    /// one. It is computed on demand rather than stored per triangle.
    /// </summary>
    public Vector3 FaceNormal(int triangle)
    {
        Vector3 a = Position(Indices[triangle * 3]);
        Vector3 b = Position(Indices[triangle * 3 + 1]);
        Vector3 c = Position(Indices[triangle * 3 + 2]);
        Vector3 cross = Vector3.Cross(b - a, c - a);
        float length = cross.Length();
        return length > 0 && float.IsFinite(length) ? cross / length : Vector3.Zero;
    }

    /// <summary>
    /// Computes smooth per-vertex normals by summing each face normal into its
    /// three vertices and writing normalized results.
    /// </summary>
    public void ComputeNormals()
    {
        var sums = new float[Positions.Count];
        Span<int> indices = IndexSpan;
        for (int i = 0; i + 2 < indices.Length; i += 3)
        {
            Vector3 a = Position(indices[i]);
            Vector3 face = Vector3.Cross(Position(indices[i + 1]) - a, Position(indices[i + 2]) - a);
            for (int corner = 0; corner < 3; corner++)
            {
                int v = indices[i + corner] * 3;
                sums[v] += face.X;
                sums[v + 1] += face.Y;
                sums[v + 2] += face.Z;
            }
        }
        for (int v = 0; v < sums.Length; v += 3)
        {
            Vector3 normal = Vector3.Normalize(new Vector3(sums[v], sums[v + 1], sums[v + 2]));
            if (!float.IsFinite(normal.X))
                normal = Vector3.UnitY; // a vertex with no real faces; avoid NaN propagating into a shader
            sums[v] = normal.X;
            sums[v + 1] = normal.Y;
            sums[v + 2] = normal.Z;
        }
        Normals = sums.ToList();
    }

    /// <summary>
    /// Transforms geometry by a matrix.
    /// </summary>
    /// <remarks>
    /// Normals use the inverse-transpose so non-uniform scale remains
    /// perpendicular to surfaces. Mirroring reverses triangle winding to restore
    /// front-facing orientation.
    /// </remarks>
    public void Transform(Matrix4x4 matrix)
    {
        if (matrix.IsIdentity)
            return;

        Span<float> positions = PositionSpan;
        for (int i = 0; i + 2 < positions.Length; i += 3)
        {
            Vector3 p = Vector3.Transform(new Vector3(positions[i], positions[i + 1], positions[i + 2]), matrix);
            positions[i] = p.X;
            positions[i + 1] = p.Y;
            positions[i + 2] = p.Z;
        }
        if (Normals is not null)
        {
            Matrix4x4 normalMatrix = Matrix4x4.Invert(matrix, out Matrix4x4 inverse)
                ? Matrix4x4.Transpose(inverse)
                : matrix;
            Span<float> normals = CollectionsMarshal.AsSpan(Normals);
            for (int i = 0; i + 2 < normals.Length; i += 3)
            {
                Vector3 n = Vector3.TransformNormal(new Vector3(normals[i], normals[i + 1], normals[i + 2]), normalMatrix);
                float length = n.Length();
                if (length > 0)
                    n /= length;
                normals[i] = n.X;
                normals[i + 1] = n.Y;
                normals[i + 2] = n.Z;
            }
        }
        if (matrix.GetDeterminant() < 0)
        {
            // Mirrored transforms reverse triangle orientation.
            Span<int> indices = IndexSpan;
            for (int i = 0; i + 2 < indices.Length; i += 3)
                (indices[i + 1], indices[i + 2]) = (indices[i + 2], indices[i + 1]);
        }
    }

    /// <summary>Checks the triangles against the vertices and drops attributes of the wrong length.</summary>
    public void Validate()
    {
        if (Indices.Count % 3 != 0)
            throw new InvalidDataException("A mesh has an incomplete triangle.");
        int vertices = VertexCount;
        foreach (int index in IndexSpan)
        {
            if ((uint)index >= (uint)vertices)
                throw new InvalidDataException($"A triangle refers to vertex {index + 1}, but the mesh has only {vertices} vertices.");
        }
        // A ragged attribute is dropped rather than carried: every writer indexes
        // attributes by vertex, and one short array is an index failure in the
        // middle of whatever format happens to need it.
        if (Normals is not null && Normals.Count != vertices * 3) Normals = null;
        if (TexCoords is not null && TexCoords.Count != vertices * 2) TexCoords = null;
        if (Colors is not null && Colors.Count != vertices * 4) Colors = null;
    }
}
