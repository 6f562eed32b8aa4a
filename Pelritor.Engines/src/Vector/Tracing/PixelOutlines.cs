using System.Numerics;

namespace Pelritor.Engines.Vector.Tracing;

/// <summary>
/// One closed outline traced from a mask: the corners where its direction changes, on the pixel
/// lattice, and the signed area it encloses.
/// </summary>
internal sealed record PixelOutline(int[] Xs, int[] Ys, double Area)
{
    /// <summary>The number of vertices.</summary>
    public int Count => Xs.Length;
}

/// <summary>
/// Finds the outlines of the filled regions of a 1-bit mask, holes included, by walking the
/// boundary edges between filled and empty pixels along the pixel lattice.
/// </summary>
internal static class PixelOutlines
{
    /// <summary>The unit steps of the four directions: right, down, left, up.</summary>
    private static readonly int[] StepX = [1, 0, -1, 0];
    private static readonly int[] StepY = [0, 1, 0, -1];

    /// <summary>The step index of a move to the right, where every walk starts.</summary>
    private const int Right = 0;

    public static List<PixelOutline> Trace(byte[] mask, int width, int height, double minArea, CancellationToken ct)
    {
        var outlines = new List<PixelOutline>();
        int stride = width + 1;

        // One bit per corner and step direction: which directions have been walked out of it, so
        // no boundary edge is walked twice.
        var visited = new byte[stride * (height + 1)];
        var xs = new List<int>();
        var ys = new List<int>();

        for (int y = 0; y < height; y++)
        {
            ct.ThrowIfCancellationRequested();
            int row = y * width;
            for (int x = 0; x < width; x++)
            {
                if (mask[row + x] == 0) continue;

                // A walk starts on a top edge whose corner has not yet been left going right.
                bool entering = y == 0 || mask[row + x - width] == 0;
                int directions = entering ? visited[y * stride + x] : 3;
                if ((directions & 1) != 0) continue;

                long nine = Walk(mask, width, height, visited, x, y, xs, ys);
                double net = Math.Abs(nine) / 2d;
                if (net < Math.Max(minArea, 1e-9) || xs.Count < 4) continue;
                outlines.Add(new PixelOutline(xs.ToArray(), ys.ToArray(), nine / 2d));
            }
        }
        return outlines;
    }

    /// <summary>
    /// Walks one boundary from its start corner back to it, marking each step taken, collecting the
    /// corners where the direction changes, and returning twice the signed area it encloses.
    /// Where two boundary edges leave a corner, the walk turns left if it can, else right.
    /// </summary>
    private static long Walk(byte[] mask, int width, int height, byte[] visited,
        int startX, int startY, List<int> xs, List<int> ys)
    {
        xs.Clear();
        ys.Clear();
        int stride = width + 1;

        int x = startX, y = startY;
        int step = Right;
        long nine = 0;
        while (true)
        {
            visited[y * stride + x] |= (byte)(1 << step);

            int nextX = x + StepX[step];
            int nextY = y + StepY[step];
            nine += (long)x * nextY - (long)nextX * y;
            x = nextX;
            y = nextY;

            int leaving = Leaving(mask, width, height, x, y);
            int turn;
            if ((leaving & (leaving - 1)) == 0)
            {
                turn = BitOperations.TrailingZeroCount(leaving);
            }
            else
            {
                turn = step + 3 & 3;
                if ((leaving & 1 << turn) == 0) turn = step + 1 & 3;
            }

            if (x == startX && y == startY && turn == Right)
            {
                if (step != Right) { xs.Add(x); ys.Add(y); }
                return nine;
            }
            if (turn != step) { xs.Add(x); ys.Add(y); }
            step = turn;
        }
    }

    /// <summary>
    /// The boundary edges leaving a corner, one bit per step direction, each with the filled pixel
    /// on its right-hand side.
    /// </summary>
    private static int Leaving(byte[] mask, int width, int height, int x, int y)
    {
        bool leftFar = Inside(mask, width, height, x - 1, y - 1);
        bool rightFar = Inside(mask, width, height, x, y - 1);
        bool leftNear = Inside(mask, width, height, x - 1, y);
        bool rightNear = Inside(mask, width, height, x, y);

        return (rightNear && !rightFar ? 1 : 0)
             | (leftNear && !rightNear ? 2 : 0)
             | (leftFar && !leftNear ? 4 : 0)
             | (rightFar && !leftFar ? 8 : 0);
    }

    private static bool Inside(byte[] mask, int width, int height, int x, int y)
    {
        return (uint)x < (uint)width && (uint)y < (uint)height && mask[y * width + x] != 0;
    }
}
