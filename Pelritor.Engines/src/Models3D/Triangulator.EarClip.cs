using System.Numerics;

namespace Pelritor.Engines.Models3D;

internal static partial class Triangulator
{
    /// <summary>
    /// Ear clipping on the polygon laid flat along its own normal. The triangles keep the
    /// polygon's winding. False, with nothing added, when the polygon has no area or no ear
    /// can be cut.
    /// </summary>
    private static bool EarClip(MeshPart part, ReadOnlySpan<int> corners)
    {
        int count = corners.Length;
        // Newell's normal: the dominant axis is the one dropped to lay the polygon flat.
        Vector3 normal = Vector3.Zero;
        for (int i = 0; i < count; i++)
        {
            Vector3 a = part.Position(corners[i]), b = part.Position(corners[(i + 1) % count]);
            normal += new Vector3((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
        }
        Vector3 size = Vector3.Abs(normal);
        if (!(size.X + size.Y + size.Z > 0))
            return false;
        var flat = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            Vector3 p = part.Position(corners[i]);
            // Each projection is chosen so that the polygon comes out counter-clockwise.
            flat[i] = size.X >= size.Y && size.X >= size.Z ? new Vector2(p.Y, p.Z) * new Vector2(Math.Sign(normal.X), 1)
                : size.Y >= size.Z ? new Vector2(p.Z, p.X) * new Vector2(Math.Sign(normal.Y), 1)
                : new Vector2(p.X, p.Y) * new Vector2(Math.Sign(normal.Z), 1);
        }

        var left = Enumerable.Range(0, count).ToList();
        var triangles = new List<(int, int, int)>(count - 2);
        while (left.Count > 3)
        {
            bool cut = false;
            for (int i = 0; i < left.Count && !cut; i++)
            {
                int previous = left[(i + left.Count - 1) % left.Count], current = left[i], next = left[(i + 1) % left.Count];
                Vector2 a = flat[previous], b = flat[current], c = flat[next];
                if (Cross(a, b, c) <= 0)
                    continue;
                bool blocked = false;
                foreach (int other in left)
                    if (other != previous && other != current && other != next && InTriangle(flat[other], a, b, c))
                    {
                        blocked = true;
                        break;
                    }
                if (blocked)
                    continue;
                triangles.Add((previous, current, next));
                left.RemoveAt(i);
                cut = true;
            }
            if (!cut)
                return false;
        }
        triangles.Add((left[0], left[1], left[2]));
        foreach ((int a, int b, int c) in triangles)
            part.AddTriangle(corners[a], corners[b], corners[c]);
        return true;
    }
}
