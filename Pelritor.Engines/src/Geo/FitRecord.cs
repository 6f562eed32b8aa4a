namespace Pelritor.Engines.Geo;

/// <summary>
/// A measurement/next sample inside a FIT record stream — one timestamped
/// position (with optional heart rate, cadence, etc.).
/// </summary>
internal sealed record FitRecord(
    DateTime? Time,
    double? Latitude,
    double? Longitude,
    double? Elevation,
    int? HeartRate,
    int? Cadence,
    int? Power,
    double? Speed,
    double? Distance);
