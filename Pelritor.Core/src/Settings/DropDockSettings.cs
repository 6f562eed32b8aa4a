namespace Pelritor.Core.Settings;

/// <summary>
/// Dock overlay configuration.
/// </summary>
public sealed class DropDockSettings
{
    public bool Enabled { get; set; }
    public int? X { get; set; }
    public int? Y { get; set; }

    /// <summary>
    /// Scale factor at which the dock was saved.
    /// Valid range: [0.5, 8.0], default 1.0.
    /// </summary>
    public double SavedScale { get; set; } = 1.0;

    public int? ScreenX { get; set; }

    public int? ScreenY { get; set; }

    /// <summary>
    /// Clamp decoded values to sane ranges. Invalid positions fall back to null.
    /// </summary>
    public void Normalize()
    {
        const int coordLimit = 1_000_000;
        if (X is < -coordLimit or > coordLimit || Y is < -coordLimit or > coordLimit)
        {
            X = null;
            Y = null;
        }

        if (X is null || Y is null)
        {
            X = null;
            Y = null;
        }

        if (!double.IsFinite(SavedScale) || SavedScale is < 0.5 or > 8.0)
        {
            SavedScale = 1.0;
        }
    }
}
