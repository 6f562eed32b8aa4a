/*
 * Whether the interface animates. The theme's ReduceMotion setting decides; left unset, motion is
 * on. Tracked windows carry the "reduced-motion" class while motion is off, so styles can drop
 * their transitions.
 */
using Avalonia.Controls;

namespace Pelritor.App.Services;

public static class Motion
{
    private const string ReducedClass = "reduced-motion";

    public static bool Enabled { get; private set; } = true;

    public static event EventHandler? Changed;

    /// <summary>Sets whether the interface animates and updates every tracked window.</summary>
    public static void Set(bool enabled)
    {
        if (Enabled == enabled) return;
        Enabled = enabled;
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Keeps the window's reduced-motion class in step with <see cref="Enabled"/>.</summary>
    public static void Track(Window window)
    {
        void Apply(object? sender, EventArgs e) => window.Classes.Set(ReducedClass, !Enabled);
        Apply(null, EventArgs.Empty);
        Changed += Apply;
        window.Closed += (_, _) => Changed -= Apply;
    }
}
