namespace Pelritor.Engines.Vector.Tracing;

/// <summary>
/// Flat-colour quantisation for the multi-colour tracer.
///
/// Quantises a flat RGBA buffer into at most N palette colours, repairs
/// single-pixel band artefacts along boundaries, and dissolves pockets too
/// small to trace into their surroundings. Every pass works on an index
/// map (<c>byte[]</c> per pixel, 255 = transparent), so nothing downstream
/// ever sees an anti-aliased hue.
///
/// The pipeline is dependency-free and deterministic: a 5-bit box histogram
/// for the initial reduction, farthest-point seeding and a weighted k-means
/// refinement, then flood fill and union-find for the region passes.
/// </summary>
internal static class ColorRegions
{
    /// <summary>Label for a fully transparent pixel.</summary>
    public const byte Transparent = 255;

    /// <summary>Pixels whose alpha is at least this value count as coloured.</summary>
    public const byte OpaqueAlpha = 128;

    private const int MaxIterations = 24;

    /// <summary>
    /// Quantises <paramref name="rgba"/> into at most <paramref name="colors"/>
    /// palette entries and returns the per-pixel index map.
    /// </summary>
    public static (int[] Palette, byte[] Labels) Quantize(
        byte[] rgba, int width, int height, int colors, CancellationToken ct)
    {
        int n = width * height;

        // Histogram over 5-bit boxes: pixel count and channel sums per box,
        // so each box is refined as its mean colour weighted by its count.
        var boxCounts = new long[32768];
        var boxSums = new long[32768 * 3];
        for (int i = 0; i < n; i++)
        {
            int p = i * 4;
            if (rgba[p + 3] < OpaqueAlpha) continue;
            int box = Box(rgba[p], rgba[p + 1], rgba[p + 2]);
            boxCounts[box]++;
            boxSums[box * 3] += rgba[p];
            boxSums[box * 3 + 1] += rgba[p + 1];
            boxSums[box * 3 + 2] += rgba[p + 2];
        }

        ct.ThrowIfCancellationRequested();

        var boxes = new List<int>();
        for (int b = 0; b < boxCounts.Length; b++)
        {
            if (boxCounts[b] > 0) boxes.Add(b);
        }

        var labels = new byte[n];
        if (boxes.Count == 0)
        {
            // Every pixel is translucent: nothing survives the alpha cut.
            Array.Fill(labels, Transparent);
            return ([], labels);
        }

        var points = new double[boxes.Count * 3];
        var weights = new double[boxes.Count];
        for (int i = 0; i < boxes.Count; i++)
        {
            int box = boxes[i];
            weights[i] = boxCounts[box];
            for (int ch = 0; ch < 3; ch++)
            {
                points[i * 3 + ch] = (double)boxSums[box * 3 + ch] / boxCounts[box];
            }
        }

        int k = Math.Min(colors, boxes.Count);
        var centers = InitialCenters(points, weights, k);
        var assignment = new int[boxes.Count];
        Array.Fill(assignment, -1);

        for (int iter = 0; iter < MaxIterations; iter++)
        {
            ct.ThrowIfCancellationRequested();
            bool moved = false;
            for (int i = 0; i < boxes.Count; i++)
            {
                int best = Nearest(centers, k, points[i * 3], points[i * 3 + 1], points[i * 3 + 2]);
                if (best != assignment[i])
                {
                    assignment[i] = best;
                    moved = true;
                }
            }
            if (!moved) break;
            Recenter(points, weights, assignment, centers, k);
        }

        Recenter(points, weights, assignment, centers, k);

        // Drop centres that ended up owning no box: they would emit
        // empty palette entries.
        var occupied = new bool[k];
        foreach (int a in assignment) occupied[a] = true;

        var boxToEntry = new int[k];
        var distinct = new List<int>();
        for (int c = 0; c < k; c++)
        {
            if (!occupied[c]) continue;
            boxToEntry[c] = distinct.Count;
            distinct.Add(ToByte(centers[c * 3]) << 16 | ToByte(centers[c * 3 + 1]) << 8 | ToByte(centers[c * 3 + 2]));
        }

        var boxToCenter = new byte[32768];
        for (int i = 0; i < boxes.Count; i++)
        {
            boxToCenter[boxes[i]] = (byte)boxToEntry[assignment[i]];
        }

        for (int i = 0; i < n; i++)
        {
            int p = i * 4;
            labels[i] = rgba[p + 3] < OpaqueAlpha ? Transparent : boxToCenter[Box(rgba[p], rgba[p + 1], rgba[p + 2])];
        }

        return (distinct.ToArray(), labels);
    }

    private static int Box(byte r, byte g, byte b) => (r >> 3) << 10 | (g >> 3) << 5 | (b >> 3);

    private static int ToByte(double value) => (int)Math.Clamp(Math.Round(value), 0, 255);

    private static double[] InitialCenters(double[] points, double[] weights, int k)
    {
        int n = weights.Length;
        var centers = new double[k * 3];
        var best = new double[n];
        Array.Fill(best, double.MaxValue);

        // Seed with the heaviest colour, then repeatedly take the colour
        // with the largest weighted distance to the chosen set.
        int first = 0;
        for (int i = 1; i < n; i++) if (weights[i] > weights[first]) first = i;
        int next = first;
        for (int c = 0; c < k; c++)
        {
            for (int ch = 0; ch < 3; ch++) centers[c * 3 + ch] = points[next * 3 + ch];
            double bestScore = -1;
            int bestIndex = 0;
            for (int i = 0; i < n; i++)
            {
                double d = Distance(points, i, centers, c);
                if (d < best[i]) best[i] = d;
                double score = best[i] * weights[i];
                if (score > bestScore)
                {
                    bestScore = score;
                    bestIndex = i;
                }
            }
            next = bestIndex;
        }

        return centers;
    }

    private static void Recenter(double[] points, double[] weights, int[] assignment, double[] centers, int k)
    {
        var sums = new double[k * 3];
        var counts = new double[k];

        for (int i = 0; i < assignment.Length; i++)
        {
            int c = assignment[i];
            counts[c] += weights[i];
            for (int ch = 0; ch < 3; ch++) sums[c * 3 + ch] += points[i * 3 + ch] * weights[i];
        }

        for (int c = 0; c < k; c++)
        {
            if (counts[c] <= 0) continue;
            for (int ch = 0; ch < 3; ch++) centers[c * 3 + ch] = sums[c * 3 + ch] / counts[c];
        }
    }

    private static int Nearest(double[] centers, int k, double r, double g, double b)
    {
        int best = 0;
        double bestDist = double.MaxValue;
        for (int c = 0; c < k; c++)
        {
            double dr = centers[c * 3] - r, dg = centers[c * 3 + 1] - g, db = centers[c * 3 + 2] - b;
            double d = dr * dr + dg * dg + db * db;
            if (d < bestDist)
            {
                bestDist = d;
                best = c;
            }
        }
        return best;
    }

    private static double Distance(double[] points, int i, double[] centers, int c)
    {
        double dr = points[i * 3] - centers[c * 3];
        double dg = points[i * 3 + 1] - centers[c * 3 + 1];
        double db = points[i * 3 + 2] - centers[c * 3 + 2];
        return dr * dr + dg * dg + db * db;
    }

    /// <summary>
    /// Re-labels single-pixel bands that sit between two differently
    /// coloured neighbours. A pixel qualifies when its vertical (or else its
    /// horizontal) neighbours hold two distinct colours other than its own
    /// and its own colour lies between them in RGB; it then takes whichever
    /// of the two its source colour is closer to.
    /// </summary>
    public static void MergeEdgeBands(byte[] labels, byte[] rgba, int[] palette, int width, int height)
    {
        var snapshot = (byte[])labels.Clone();

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int idx = y * width + x;
                byte label = snapshot[idx];
                if (label == Transparent) continue;

                byte up = y > 0 ? snapshot[idx - width] : Transparent;
                byte down = y < height - 1 ? snapshot[idx + width] : Transparent;
                byte left = x > 0 ? snapshot[idx - 1] : Transparent;
                byte right = x < width - 1 ? snapshot[idx + 1] : Transparent;

                byte merged = Transparent;
                int mergedAlt = -1;

                if (up != label && down != label && up != Transparent && down != Transparent && up != down)
                {
                    merged = up;
                    mergedAlt = down;
                }
                else if (left != label && right != label && left != Transparent && right != Transparent && left != right)
                {
                    merged = left;
                    mergedAlt = right;
                }

                if (merged == Transparent || !IsBetween(palette[label], palette[merged], palette[mergedAlt])) continue;

                int pixel = idx * 4;
                int current = rgba[pixel] << 16 | rgba[pixel + 1] << 8 | rgba[pixel + 2];

                // Prefer whichever palette colour the source pixel already
                // resembles.
                labels[idx] = ColorDistance(current, palette[merged]) <= ColorDistance(current, palette[mergedAlt])
                    ? merged
                    : (byte)mergedAlt;
            }
        }
    }

    /// <summary>
    /// Whether colour <paramref name="c"/> lies close to the RGB segment
    /// between <paramref name="a"/> and <paramref name="b"/>, away from both ends.
    /// </summary>
    internal static bool IsBetween(int c, int a, int b)
    {
        double ar = a >> 16, ag = (a >> 8) & 0xFF, ab = a & 0xFF;
        double br = (b >> 16) - ar, bg = ((b >> 8) & 0xFF) - ag, bb = (b & 0xFF) - ab;
        double lengthSquared = br * br + bg * bg + bb * bb;
        if (lengthSquared < 1.0) return false;

        double cr = (c >> 16) - ar, cg = ((c >> 8) & 0xFF) - ag, cb = (c & 0xFF) - ab;
        double t = (cr * br + cg * bg + cb * bb) / lengthSquared;
        if (t is < 0.08 or > 0.92) return false;

        double dr = cr - t * br, dg = cg - t * bg, db = cb - t * bb;
        return dr * dr + dg * dg + db * db < 0.09 * lengthSquared;
    }

    private static int ColorDistance(int x, int y)
    {
        int dr = (x >> 16) - (y >> 16), dg = ((x >> 8) & 0xFF) - ((y >> 8) & 0xFF), db = (x & 0xFF) - (y & 0xFF);
        return dr * dr + dg * dg + db * db;
    }

    /// <summary>
    /// Absorbs connected regions smaller than <paramref name="minRegion"/>
    /// pixels into their most frequent four-connected neighbour.
    /// </summary>
    public static void MergeSmallRegions(byte[] labels, int[] palette, int width, int height, int minRegion, CancellationToken ct)
    {
        if (minRegion <= 1) return;

        int n = width * height;

        // Connected components of equal label, four-connectivity. Dense ids
        // come first so the rest of the passes work on flat arrays.
        var regionOf = new int[n];
        Array.Fill(regionOf, -1);
        var regionLabel = new List<byte>();
        var regionArea = new List<int>();
        var regionFirst = new List<int>();
        var stack = new Stack<int>();

        for (int start = 0; start < n; start++)
        {
            if (regionOf[start] >= 0) continue;
            if ((start & 0xFFFF) == 0) ct.ThrowIfCancellationRequested();

            int region = regionLabel.Count;
            byte label = labels[start];
            regionLabel.Add(label);
            regionFirst.Add(start);
            int area = 0;

            regionOf[start] = region;
            stack.Push(start);
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                area++;
                int x = i % width, y = i / width;
                if (x > 0 && regionOf[i - 1] < 0 && labels[i - 1] == label) { regionOf[i - 1] = region; stack.Push(i - 1); }
                if (x < width - 1 && regionOf[i + 1] < 0 && labels[i + 1] == label) { regionOf[i + 1] = region; stack.Push(i + 1); }
                if (y > 0 && regionOf[i - width] < 0 && labels[i - width] == label) { regionOf[i - width] = region; stack.Push(i - width); }
                if (y < height - 1 && regionOf[i + width] < 0 && labels[i + width] == label) { regionOf[i + width] = region; stack.Push(i + width); }
            }
            regionArea.Add(area);
        }

        int count = regionLabel.Count;
        var parent = new int[count];
        for (int i = 0; i < count; i++) parent[i] = i;

        int Find(int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }

        // Visit the smallest regions first, ordered by their own size; a
        // region that has already grown past the threshold through earlier
        // merges is skipped.
        var order = Enumerable.Range(0, count).Where(i => regionArea[i] < minRegion).OrderBy(i => regionArea[i]).ToList();

        var counts = new Dictionary<int, int>();
        var seen = new HashSet<int>();
        foreach (int root in order)
        {
            ct.ThrowIfCancellationRequested();
            int region = Find(root);
            if (regionArea[region] >= minRegion) continue; // already grew past the threshold

            // Count pixel adjacencies per neighbouring region. Ties go to
            // the neighbour whose colour is closer.
            counts.Clear();
            seen.Clear();
            int first = regionFirst[region];
            stack.Push(first);
            seen.Add(first);
            while (stack.Count > 0)
            {
                int i = stack.Pop();
                int x = i % width, y = i / width;
                Span<int> neighbours = [x > 0 ? i - 1 : -1, x < width - 1 ? i + 1 : -1, y > 0 ? i - width : -1, y < height - 1 ? i + width : -1];
                foreach (int j in neighbours)
                {
                    if (j < 0) continue;
                    int other = Find(regionOf[j]);
                    if (other == region)
                    {
                        if (seen.Add(j)) stack.Push(j);
                    }
                    else
                    {
                        counts[other] = counts.GetValueOrDefault(other) + 1;
                    }
                }
            }

            int target = -1;
            foreach (var (candidate, adjacency) in counts)
            {
                if (target < 0
                    || adjacency > counts[target]
                    || (adjacency == counts[target] && LabelDistance(regionLabel[region], regionLabel[candidate], palette)
                        < LabelDistance(regionLabel[region], regionLabel[target], palette)))
                {
                    target = candidate;
                }
            }
            if (target < 0) continue; // no neighbour: the region covers the whole image

            parent[region] = target;
            regionArea[target] += regionArea[region];
        }

        for (int i = 0; i < n; i++) labels[i] = regionLabel[Find(regionOf[i])];
    }

    private static int LabelDistance(byte a, byte b, int[] palette)
    {
        return a == Transparent || b == Transparent ? int.MaxValue : ColorDistance(palette[a], palette[b]);
    }
}
