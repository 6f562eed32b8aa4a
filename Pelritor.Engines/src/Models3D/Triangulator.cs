/*
 * Adds a polygon's corner indices to a mesh part as triangles: it adds one triangle directly, ear
 * clips, or falls back to a fan, depending on the corner count and on whether clipping succeeds.
 */
using System.Numerics;

namespace Pelritor.Engines.Models3D;

/// <summary>
/// Triangulation of a single planar polygon, written straight into a <see cref="MeshPart"/>.
/// Polygons with more than 64 corners, or ones ear clipping cannot handle, fall back to a fan.
/// </summary>
internal static partial class Triangulator
{
    /// <summary>Triangulates and adds a polygon, fanned from corner 0 when ear clipping is not used or fails.</summary>
    public static void AddPolygon(MeshPart part, ReadOnlySpan<int> corners)
    {
        switch (corners.Length)
        {
            case < 3: return;
            case 3:
                part.AddTriangle(corners[0], corners[1], corners[2]);
                return;
        }

        // The fan joins corner 0 to each following edge; for example, corners a, b, c, d give (a,
        // b, c) and (a, c, d).
        if (corners.Length > 64 || !EarClip(part, corners))
            for (int i = 1; i + 1 < corners.Length; i++)
                part.AddTriangle(corners[0], corners[i], corners[i + 1]);
    }

    /// <summary>
    /// Twice the signed area of (a, b, c); positive when c lies to the left of a→b, so
    /// counter-clockwise.
    /// </summary>
    private static float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    /// <summary>True if p is inside or on the edge of the counter-clockwise triangle (a, b, c).</summary>
    private static bool InTriangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        return Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0;
    }
}
