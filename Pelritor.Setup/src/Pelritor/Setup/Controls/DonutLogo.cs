using System;

namespace Pelritor.Setup.Controls;

/// <summary>The easing curves the setup's drawn animations share.</summary>
public static class DonutLogo
{
    /// <summary>Cubic ease-out: fast at first, settling at 1.</summary>
    public static double EaseOut(double t) => 1 - Math.Pow(1 - Math.Clamp(t, 0, 1), 3);

    /// <summary>Ease-out that overshoots 1 a little before it settles (the "back" curve).</summary>
    public static double BackOut(double t)
    {
        const double c1 = 1.70158;
        const double c3 = c1 + 1;
        var u = Math.Clamp(t, 0, 1) - 1;
        return 1 + c3 * u * u * u + c1 * u * u;
    }
}
