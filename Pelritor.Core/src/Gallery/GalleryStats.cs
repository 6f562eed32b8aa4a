namespace Pelritor.Core.Gallery;

/// <summary>
/// Engagement counters for a gallery entry: likes, comments, downloads, a
/// hot score, and the best score reached in each ranking period.
/// </summary>
public sealed record GalleryStats(
    int Likes, int Comments, int Downloads, double Hot,
    IReadOnlyDictionary<string, double> Best)
{
    public static readonly GalleryStats None = new(0, 0, 0, 0.0, new Dictionary<string, double>());

    public static readonly IReadOnlyList<string> Periods = ["day", "week", "month", "year", "all"];
    public double BestOf(string period) => Best.GetValueOrDefault(period);
}
