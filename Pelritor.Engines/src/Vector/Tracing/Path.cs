namespace Pelritor.Engines.Vector.Tracing;

/// <summary>
/// A 2-D point or vector. Minimal by design: the tracer needs sums,
/// differences and products, not a full vector algebra.
/// </summary>
internal readonly record struct Vec(double X, double Y)
{
    public static Vec operator +(Vec a, Vec b) => new(a.X + b.X, a.Y + b.Y);

    public static Vec operator -(Vec a, Vec b) => new(a.X - b.X, a.Y - b.Y);

    public static Vec operator -(Vec a) => new(-a.X, -a.Y);

    public static Vec operator *(Vec a, double s) => new(a.X * s, a.Y * s);

    public static Vec operator *(double s, Vec a) => new(a.X * s, a.Y * s);

    public double Dot(Vec other) => X * other.X + Y * other.Y;

    public double Length => Math.Sqrt(X * X + Y * Y);

    public double LengthSquared => X * X + Y * Y;

    /// <summary>
    /// Unit vector in the same direction, or zero for a (near) zero vector —
    /// the callers treat zero as "no direction" rather than handling NaN.
    /// </summary>
    public Vec Normalized()
    {
        double length = Length;
        return length < 1e-12 ? new Vec(0, 0) : new Vec(X / length, Y / length);
    }
}

/// <summary>
/// One outline element of a traced region: either a straight line to
/// <see cref="End"/> or a cubic Bézier from the previous path point through
/// the two control points to <see cref="End"/>. A line segment carries its
/// end point in both control positions as well.
/// </summary>
internal readonly record struct PathSegment(bool IsLine, Vec Control1, Vec Control2, Vec End)
{
    public static PathSegment Line(Vec end) => new(true, end, end, end);

    public static PathSegment Cubic(Vec c1, Vec c2, Vec end) => new(false, c1, c2, end);
}

/// <summary>
/// One traced sub-path: the outline of a single region, as a run of
/// straight segments and Bézier curves starting at <paramref name="Start"/>.
/// </summary>
internal sealed record TracedPath(Vec Start, List<PathSegment> Segments);
