using Pelritor.Core.Settings;

namespace Pelritor.App.Services;

/// <summary>Readable names for modifier keys and trigger gestures, spelled the way the current
/// platform's keyboard shows them.</summary>
public static class GestureText
{
    public static string Modifiers(ModifierKeys modifiers)
    {
        var parts = new List<string>();
        if (modifiers.HasFlag(ModifierKeys.Control))
            parts.Add(OperatingSystem.IsMacOS() ? "⌃" : "Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt))
            parts.Add(OperatingSystem.IsMacOS() ? "⌥ Option" : "Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Meta))
            parts.Add(OperatingSystem.IsMacOS() ? "⌘" : "Win");
        return parts.Count == 0 ? "—" : string.Join(" + ", parts);
    }

    /// <summary>A line naming a gesture ("Ctrl + Middle", "Ctrl + S").</summary>
    public static string Describe(TriggerGesture gesture)
    {
        var modifiers = Modifiers(gesture.Modifiers);
        if (gesture.Kind != TriggerKind.KeyChord)
            return gesture.Modifiers == ModifierKeys.None ? gesture.Button.ToString() : $"{modifiers} + {gesture.Button}";
        return gesture.Modifiers == ModifierKeys.None
            ? gesture.Key ?? "—"
            : modifiers + " + " + (gesture.Key ?? "?");
    }
}
