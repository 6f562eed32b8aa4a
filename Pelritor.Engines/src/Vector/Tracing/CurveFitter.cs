using System;
using System.Collections.Generic;

namespace Pelritor.Engines.Vector.Tracing;

/// <summary>
/// Turns a pixel boundary into curves.
///
/// A traced outline arrives as a ring of corner vertices. This fitter samples it,
/// finds the corners, relaxes the jitter between them and fits what is left.
///
/// Per piece it works in two stages. Long runs that do not bend become straight lines;
/// the curved parts between them are fitted with cubic Beziers (Schneider, 1990).
/// </summary>
internal static class CurveFitter
{
    /// <summary>
    /// How far (in pixels) a candidate corner's neighbours are taken when measuring its
    /// turn. The wider check uses twice that reach.
    /// </summary>
    private const double CornerReach = 2.0;

    private const double SampleSpacing = 2.0;

    /// <summary>Reparameterization rounds before giving up on a pass and splitting.</summary>
    private const int MaxReparameterizations = 4;

    /// <summary>
    /// The shortest span a straight stretch can have.
    /// </summary>
    private const double MinStretch = 10.0;

    private const double StretchTolerance = 0.5;

    /// <summary>
    /// How far out of a line a run may bulge and still be called one: its middle
    /// lobe, over its length.
    /// </summary>
    private const double StretchBend = 0.035;

    public static TracedPath Fit(PixelOutline outline, TraceSettings settings)
    {
        (List<Vec> points, List<bool> hard) = Sample(outline, settings.CornerRun);
        bool[] corners = FindCorners(points, hard, settings.CornerAngle);
        Smooth(points, corners, settings.SmoothingPasses);

        double tolerance = settings.CurveTolerance;
        var segments = new List<PathSegment>();

        int n = points.Count;

        // Start at a corner when there is one, so the seams fall there rather
        // than somewhere arbitrary. A piece with neither is a closed curve: it gets two
        // halves, so it still closes exactly.
        int start = Array.IndexOf(corners, true);
        if (start < 0)
        {
            Vec[] ring = Rotated(points, 0);

            // Even a closed curve anchors its smooth joins on a straight region when there
            // is one.
            List<(int Start, int End)> straights = FindStretches(ring, 0, n);

            if (straights.Count > 0)
            {
                ring = Rotated(points, straights[0].Start);
                Vec lineOut = (ring[straights[0].End - straights[0].Start] - ring[0]).Normalized();
                FitBetween(ring, 0, n, lineOut, -lineOut,
                    FindStretches(ring, 0, n), tolerance, segments);
            }
            else
            {
                int mid = n / 2;
                Vec a = CenterTangent(ring, 0, 0, n - 1, closed: true);
                Vec b = CenterTangent(ring, mid, 0, n, closed: false);
                FitCubic(ring, 0, mid, -a, b, tolerance, segments);
                FitCubic(ring, mid, n, -b, a, tolerance, segments);
            }

            return new TracedPath(ring[0], segments);
        }

        Vec[] d = Rotated(points, start);

        int first = 0;
        for (int stop = 1; stop <= n; stop++)
        {
            if (stop >= n || corners[(start + stop) % n])
            {
                FitPiece(d, first, stop, tolerance, segments);
                first = stop;
            }
        }

        return new TracedPath(d[0], segments);
    }

    /// <summary>
    /// The curve as a closed ring starting at the given index, with the first point
    /// repeated at the end. Indexing never wraps again, which is what lets one fit cover
    /// the join between the last piece and the first.
    /// </summary>
    private static Vec[] Rotated(List<Vec> points, int start)
    {
        int n = points.Count;
        var d = new Vec[n + 1];
        for (int k = 0; k <= n; k++)
        {
            d[k] = points[(start + k) % n];
        }
        return d;
    }

    // --- sampling ------------------------------------------------------------------

    /// <summary>
    /// Densifies the pixel ring and decides which vertices are hard corners.
    ///
    /// A corner is a step the boundary actually takes: long on both sides. A short step
    /// between two long runs that turn the same way marks both of its ends as corners.
    /// </summary>
    internal static (List<Vec> Points, List<bool> Hard) Sample(PixelOutline outline, int cornerRun)
    {
        int n = outline.Count;

        // The length of the step each vertex makes to the next.
        var runX = new int[n];
        for (int i = 0; i < n; i++)
        {
            int j = (i + 1) % n;
            runX[i] = Math.Abs(outline.Xs[j] - outline.Xs[i]) + Math.Abs(outline.Ys[j] - outline.Ys[i]);
        }

        // Direction of the turn at each vertex.
        var turn = new int[n];
        for (int i = 0; i < n; i++)
        {
            int prev = (i + n - 1) % n, next = (i + 1) % n;
            long ax = outline.Xs[i] - outline.Xs[prev], ay = outline.Ys[i] - outline.Ys[prev];
            long bx = outline.Xs[next] - outline.Xs[i], by = outline.Ys[next] - outline.Ys[i];
            turn[i] = Math.Sign(ax * by - ay * bx);
        }

        var hard = new bool[n];
        for (int i = 0; i < n; i++)
        {
            int prev = (i + n - 1) % n;
            int next = (i + 1) % n;
            int before = runX[prev], after = runX[i];

            if (before >= cornerRun && after >= cornerRun)
            {
                hard[i] = true;
            }

            // A short step between two long runs turning the same way: both of its ends
            // are corners.
            if (after <= 2 && turn[i] == turn[next] && before >= cornerRun && runX[next] >= cornerRun)
            {
                hard[i] = true;
                hard[next] = true;
            }
        }

        var points = new List<Vec>(n * 2);
        var pointHard = new List<bool>(n * 2);

        for (int i = 0; i < n; i++)
        {
            var from = new Vec(outline.Xs[i], outline.Ys[i]);
            int j = (i + 1) % n;
            var to = new Vec(outline.Xs[j], outline.Ys[j]);

            if (hard[i])
            {
                points.Add(from);
                pointHard.Add(true);
            }

            // Every span gets sampled, including short ones, which get their midpoint.
            int run = runX[i];
            Vec step = (to - from) * (1.0 / run);

            if (run <= (int)SampleSpacing)
            {
                points.Add(from + step * (run / 2.0));
                pointHard.Add(false);
                continue;
            }

            // Longer spans get samples about every two pixels, from one pixel past the
            // start to one pixel before the end.
            int count = Math.Max(2, (int)Math.Ceiling((run - SampleSpacing) / SampleSpacing) + 1);
            for (int k = 0; k < count; k++)
            {
                double offset = 1.0 + (run - 2.0) * k / (count - 1);
                points.Add(from + step * offset);
                pointHard.Add(false);
            }
        }

        return (points, pointHard);
    }

    // --- corner detection ----------------------------------------------------------

    /// <summary>
    /// A vertex is a corner if the boundary turns there. The turn is the angle between
    /// the chords to points a fixed reach either side.
    ///
    /// Corners on a curve come in clusters. Only the strongest of a cluster survives.
    /// </summary>
    internal static bool[] FindCorners(List<Vec> points, List<bool> hard, double cornerAngle)
    {
        int n = points.Count;
        var corner = new bool[n];
        for (int i = 0; i < n; i++)
        {
            corner[i] = hard[i];
        }
        if (n < 6)
        {
            return corner;
        }

        // The reach is measured by distance, but never walks further than a third of
        // the ring.
        int mid = n / 3;
        var turn = new double[n];
        var reachBack = new int[n];
        var reachFwd = new int[n];
        var candidate = new bool[n];

        double low = cornerAngle - 20;
        for (int i = 0; i < n; i++)
        {
            reachBack[i] = Reach(points, i, -1, CornerReach, mid);
            reachFwd[i] = Reach(points, i, +1, CornerReach, mid);
            turn[i] = Turn(points[reachBack[i]], points[i], points[reachFwd[i]]);

            if (hard[i] || turn[i] <= low)
            {
                continue;
            }

            if (turn[i] > cornerAngle)
            {
                candidate[i] = true;
                continue;
            }

            // Near the threshold, measure over twice the reach as well: a vertex whose
            // turn is mostly lost at the wider reach is a broad bend, not a corner.
            int b2 = Reach(points, i, -1, CornerReach * 2, mid);
            int f2 = Reach(points, i, +1, CornerReach * 2, mid);
            double wide = Turn(points[b2], points[i], points[f2]);
            candidate[i] = turn[i] >= 0.65 * wide;
        }

        // One corner survives per cluster: the candidate with the strongest turn within
        // its reach, and none next to a hard corner. Ties break toward lower index.
        for (int i = 0; i < n; i++)
        {
            if (!candidate[i])
            {
                continue;
            }

            bool best = !hard[reachBack[i]] && !hard[reachFwd[i]];
            for (int j = reachBack[i]; j != reachFwd[i] && best; j = (j + 1) % n)
            {
                if (j == i)
                {
                    continue;
                }
                if (hard[j] || (candidate[j] && (turn[j] > turn[i] || (turn[j] == turn[i] && j < i))))
                {
                    best = false;
                }
            }

            if (best)
            {
                corner[i] = true;
            }
        }

        return corner;
    }

    /// <summary>
    /// The angle a curve bends through at a vertex, in degrees: 0 for a straight run,
    /// growing as the shape turns back on itself.
    /// </summary>
    private static double Turn(Vec before, Vec here, Vec after)
    {
        Vec a = here - before;
        Vec b = after - here;
        double len = a.Length * b.Length;
        return len < 1e-12 ? 0 : Math.Acos(Math.Clamp(a.Dot(b) / len, -1, 1)) * 180.0 / Math.PI;
    }

    /// <summary>
    /// The index of the first vertex, walking from i in the given direction, that lies
    /// at least distance away, stepping at most limit vertices.
    /// </summary>
    private static int Reach(List<Vec> points, int i, int step, double distance, int limit)
    {
        int n = points.Count;
        int r = i;
        for (int k = 0; k < limit; k++)
        {
            r = (r + step + n) % n;
            if ((points[r] - points[i]).LengthSquared >= distance * distance)
            {
                break;
            }
        }
        return r;
    }

    // --- smoothing -----------------------------------------------------------------

    /// <summary>
    /// Relaxes the boundary before fitting, so the pixel staircase does not end up in
    /// the curves.
    ///
    /// Each pass moves a vertex to a quarter of each neighbour plus half of itself.
    /// Corners stay put, and so does any vertex with a neighbour more than 2.5 pixels
    /// away.
    /// </summary>
    private static void Smooth(List<Vec> points, bool[] corners, int passes)
    {
        int n = points.Count;
        if (n < 5)
        {
            return;
        }

        var next = new Vec[n];
        for (int pass = 0; pass < passes; pass++)
        {
            for (int i = 0; i < n; i++)
            {
                Vec p = points[(i + n - 1) % n];
                Vec nx = points[(i + 1) % n];
                Vec c = points[i];

                next[i] = corners[i] || (c - p).LengthSquared > 6.25 || (nx - c).LengthSquared > 6.25
                    ? c
                    : (p + c * 2.0 + nx) * 0.25;
            }
            for (int i = 0; i < n; i++)
            {
                points[i] = next[i];
            }
        }
    }

    // --- fitting -------------------------------------------------------------------

    private static void FitPiece(Vec[] d, int first, int last, double tolerance, List<PathSegment> output)
    {
        // A piece between two corners: a line when it is straight, otherwise curves
        // with its straight stretches held as lines.
        if (last - first <= 1 || IsStraight(d, first, last, Math.Max(1, tolerance)))
        {
            output.Add(PathSegment.Line(d[last]));
            return;
        }

        FitBetween(d, first, last, EndTangent(d, first, last, 1), EndTangent(d, last, first, -1),
            FindStretches(d, first, last), tolerance, output);
    }

    /// <summary>
    /// Fits the curved parts of [first, last], with each stretch held straight between
    /// the two joints it touches. The curves on either side of a stretch meet it along
    /// its own heading, so the joins stay smooth.
    /// </summary>
    private static void FitBetween(
        Vec[] d, int first, int last, Vec startTangent, Vec endTangent,
        List<(int Start, int End)> stretches, double tolerance, List<PathSegment> output)
    {
        int position = first;
        Vec tangent = startTangent;

        foreach ((int s0, int s1) in stretches)
        {
            Vec heading = (d[s1] - d[s0]).Normalized();
            if (s0 > position)
            {
                FitCubic(d, position, s0, tangent, -heading, tolerance, output);
            }
            output.Add(PathSegment.Line(d[s1]));
            position = s1;
            tangent = heading;
        }

        if (position < last)
        {
            FitCubic(d, position, last, tangent, endTangent, tolerance, output);
        }
    }

    /// <summary>
    /// Finds the straight stretches: long, close to a line, and no bending along them.
    ///
    /// Closeness to a line alone is not enough: a gentle arc also fits within the
    /// tolerance, so each stretch is checked for bending as well.
    /// </summary>
    private static List<(int Start, int End)> FindStretches(Vec[] d, int first, int last)
    {
        var found = new List<(int Start, int End)>();

        for (int i = first; i < last - 1;)
        {
            int best = LongestStretch(d, i, last);
            if ((d[best] - d[i]).Length >= MinStretch && !Bends(d, i, best))
            {
                found.Add((i, best));
                // Stretches meet but do not overlap.
                i = best;
            }
            else
            {
                i++;
            }
        }

        return found;
    }

    private static int LongestStretch(Vec[] d, int start, int last)
    {
        // The furthest point that the run from start still reaches in a straight line.
        int best = start + 1;
        for (int stop = start + 2; stop <= last; stop++)
        {
            if (!IsStraight(d, start, stop, StretchTolerance))
            {
                break;
            }
            best = stop;
        }
        return best;
    }

    /// <summary>
    /// Whether a stretch bends, from a least-squares fit of a parabolic bulge to the
    /// points' offsets from the chord.
    /// </summary>
    private static bool Bends(Vec[] d, int start, int end)
    {
        Vec across = d[end] - d[start];
        double length = across.Length;
        var normal = new Vec(-across.Y / length, across.X / length);

        double lift = 0, energy = 0;
        for (int i = start + 1; i < end; i++)
        {
            Vec off = d[i] - d[start];
            double frac = Math.Clamp(off.Dot(across) / (length * length), 0, 1);
            double bulge = 4 * frac * (1 - frac);
            lift += off.Dot(normal) * bulge;
            energy += bulge * bulge;
        }

        double height = energy > 0 ? lift / energy : 0;
        return Math.Abs(8 * height / length) > StretchBend;
    }

    private static bool IsStraight(Vec[] d, int first, int last, double tolerance)
    {
        Vec a = d[first];
        Vec b = d[last] - a;
        double len = b.Length;
        if (len < 1e-9)
        {
            return false;
        }
        var normal = new Vec(-b.Y / len, b.X / len);

        for (int i = first + 1; i < last; i++)
        {
            Vec p = d[i] - a;
            if (Math.Abs(p.Dot(normal)) > tolerance)
            {
                return false;
            }
            double frac = p.Dot(b) / (len * len);
            if (frac < -0.05 || frac > 1.05)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The tangent at an end of a piece: away from d[at] towards the first point at
    /// least 2.5 pixels along, or towards the other end if none is that far.
    /// </summary>
    private static Vec EndTangent(Vec[] d, int at, int other, int step)
    {
        int i = at;
        while (i != other)
        {
            i += step;
            if ((d[i] - d[at]).LengthSquared >= 6.25)
            {
                break;
            }
        }
        return (d[i] - d[at]).Normalized();
    }

    /// <summary>
    /// The tangent at a sampled point, as the chord between the neighbours it follows and
    /// precedes.
    /// </summary>
    private static Vec CenterTangent(Vec[] d, int center, int first, int last, bool closed = false)
    {
        int Step(int i) => closed ? (i % (last + 1) + last + 1) % (last + 1) : Math.Clamp(i, first, last);

        int n = closed ? last + 1 : last - first + 1;
        int before = center, after = center;

        // Walk out until the chord is past noise. The walk is capped either way: a span
        // whose neighbours never open out could otherwise be walked across more than once.
        const double Settled = 2.25;
        for (int k = 0; k < n / 3 + 1; k++)
        {
            int next = Step(before - 1);
            if (next == before)
            {
                break;
            }
            before = next;
            if ((d[before] - d[center]).LengthSquared >= Settled)
            {
                break;
            }
        }
        for (int k = 0; k < n / 3 + 1; k++)
        {
            int next = Step(after + 1);
            if (next == after)
            {
                break;
            }
            after = next;
            if ((d[after] - d[center]).LengthSquared >= Settled)
            {
                break;
            }
        }

        Vec t = (d[before] - d[after]).Normalized();
        return t.LengthSquared > 0
            ? t
            : (d[Step(center - 1)] - d[Step(center + 1)]).Normalized();
    }

    private static void FitCubic(
        Vec[] d, int first, int last, Vec startTangent, Vec endTangent,
        double tolerance, List<PathSegment> output)
    {
        double tol2 = tolerance * tolerance;
        var work = new Stack<(int First, int Last, Vec T1, Vec T2)>();
        work.Push((first, last, startTangent, endTangent));

        while (work.Count > 0)
        {
            (int f, int l, Vec t1, Vec t2) = work.Pop();

            if (l - f == 1)
            {
                // Two points: any cubic works, so give it room proportional to the span.
                double dist = (d[l] - d[f]).Length / 3.0;
                output.Add(PathSegment.Cubic(d[f] + t1 * dist, d[l] + t2 * dist, d[l]));
                continue;
            }

            double[] u = ChordLengths(d, f, l);
            Vec[] bezier = GenerateBezier(d, f, l, u, t1, t2);
            (double Err, int Split) = MaxError(d, f, l, bezier, u);

            if (Err > tol2 && Err < tol2 * 4)
            {
                // Close enough to be worth refining: newton steps move the parameters
                // towards where the Bezier actually meets the points.
                for (int attempt = 0; attempt < MaxReparameterizations && Err > tol2; attempt++)
                {
                    u = Reparameterize(d, f, l, u, bezier);
                    bezier = GenerateBezier(d, f, l, u, t1, t2);
                    (Err, Split) = MaxError(d, f, l, bezier, u);
                }
            }

            if (Err <= tol2)
            {
                output.Add(PathSegment.Cubic(bezier[1], bezier[2], bezier[3]));
            }
            else
            {
                // Split at the worst point and fit each half with a tangent borrowed
                // from the shape rather than from the chord, so pieces stay joined.
                Vec tCenter = CenterTangent(d, Split, f, l);
                work.Push((Split, l, -tCenter, t2));
                work.Push((f, Split, t1, tCenter));
            }
        }
    }

    private static double[] ChordLengths(Vec[] d, int first, int last)
    {
        var u = new double[last - first + 1];
        for (int i = first + 1; i <= last; i++)
        {
            u[i - first] = u[i - first - 1] + (d[i] - d[i - 1]).Length;
        }
        double len = u[^1];
        for (int i = 1; i < u.Length; i++)
        {
            u[i] = len > 0 ? u[i] / len : (double)i / (u.Length - 1);
        }
        return u;
    }

    /// <summary>
    /// Least-squares Bezier for fixed tangents and fixed parameterization: unknowns are
    /// only the two handle lengths along their tangents.
    /// </summary>
    private static Vec[] GenerateBezier(
        Vec[] d, int first, int last, double[] u, Vec t1, Vec t2)
    {
        double c00 = 0, c01 = 0, c11 = 0, x0 = 0, x1 = 0;
        Vec start = d[first], end = d[last];

        for (int i = 0; i < u.Length; i++)
        {
            double t = u[i], q = 1 - t;
            double b0 = q * q * q, b1 = 3 * t * q * q, b2 = 3 * t * t * q, b3 = t * t * t;

            Vec a1 = t1 * b1, a2 = t2 * b2;
            c00 += a1.Dot(a1);
            c01 += a1.Dot(a2);
            c11 += a2.Dot(a2);

            Vec rest = d[first + i] - (start * (b0 + b1) + end * (b2 + b3));
            x0 += a1.Dot(rest);
            x1 += a2.Dot(rest);
        }

        double det = c00 * c11 - c01 * c01;
        double s1 = 0, s2 = 0;
        if (Math.Abs(det) > 1e-12)
        {
            s1 = (x0 * c11 - x1 * c01) / det;
            s2 = (c00 * x1 - c01 * x0) / det;
        }

        // Degenerate solutions (negative or absurd handles) fall back to handles a
        // third of the chord long.
        double chord = (end - start).Length;
        double epsilon = 1e-6 * chord;
        if (s1 < epsilon || s2 < epsilon || s1 > chord * 2 || s2 > chord * 2)
        {
            s1 = s2 = chord / 3;
        }

        return new[] { start, start + t1 * s1, end + t2 * s2, end };
    }

    private static (double Err, int Split) MaxError(
        Vec[] d, int first, int last, Vec[] bezier, double[] u)
    {
        int split = (first + last) / 2;
        double worst = 0;
        for (int i = first + 1; i < last; i++)
        {
            Vec diff = Evaluate(bezier, u[i - first]) - d[i];
            double err = diff.LengthSquared;
            if (err >= worst)
            {
                worst = err;
                split = i;
            }
        }
        return (worst, split);
    }

    private static double[] Reparameterize(
        Vec[] d, int first, int last, double[] u, Vec[] bezier)
    {
        var next = new double[u.Length];
        for (int i = 0; i < u.Length; i++)
        {
            next[i] = NewtonRaphson(bezier, d[first + i], u[i]);
        }
        return next;
    }

    /// <summary>
    /// One Newton step towards the parameter whose Bezier point is nearest to the
    /// data point.
    /// </summary>
    private static double NewtonRaphson(Vec[] q, Vec point, double u)
    {
        Vec diff = Evaluate(q, u) - point;

        double t = 1 - u;
        Vec d1 = 3 * (t * t * (q[1] - q[0]) + 2 * t * u * (q[2] - q[1]) + u * u * (q[3] - q[2]));
        Vec d2 = 6 * (t * (q[2] - 2 * q[1] + q[0]) + u * (q[3] - 2 * q[2] + q[1]));

        double num = diff.Dot(d1);
        double denom = d1.Dot(d1) + diff.Dot(d2);

        if (Math.Abs(denom) < 1e-12)
        {
            return u;
        }

        return Math.Clamp(u - num / denom, 0, 1);
    }

    internal static Vec Evaluate(Vec[] q, double t)
    {
        double q1 = 1 - t;
        return q[0] * (q1 * q1 * q1) + q[1] * (3 * t * q1 * q1) +
               q[2] * (3 * t * t * q1) + q[3] * (t * t * t);
    }
}
