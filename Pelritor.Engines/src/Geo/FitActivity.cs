namespace Pelritor.Engines.Geo;

/// <summary>
/// An activity being assembled while walking FIT messages: its records,
/// the distinct sports seen and the earliest session start.
/// </summary>
internal sealed class FitActivity
{
    public List<FitRecord> Records { get; } = [];

    public List<string> Sports { get; } = [];

    public DateTime? SessionStart { get; private set; }

    /// <summary>
    /// Adds a session message's start timestamp and sport.
    /// </summary>
    internal void AddSession(DateTime? start, int? sport)
    {
        if (start is { } t && (SessionStart is null || t < SessionStart))
            SessionStart = t;

        if (sport is { } s)
        {
            var name = FitFormat.SportName(s);
            if (!Sports.Contains(name))
                Sports.Add(name);
        }
    }
}
