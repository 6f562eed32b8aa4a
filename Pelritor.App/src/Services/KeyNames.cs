using Avalonia.Input;

namespace Pelritor.App.Services;

/// <summary>Keys by the names settings keep them under: the global hook's key names ("F2", "A",
/// "7", "Tab", "Enter", "Left"), the same whichever keyboard layout records them.</summary>
public static class KeyNames
{
    /// <summary>The stored name of a key the user pressed, or null for a key the hook can't report.</summary>
    public static string? ToHookName(Key key) => key switch
    {
        >= Key.A and <= Key.Z or >= Key.F1 and <= Key.F24 => key.ToString(),
        >= Key.D0 and <= Key.D9 => ((int)(key - Key.D0)).ToString(),
        Key.Enter => "Enter",
        Key.Back => "Backspace",
        Key.PageUp => "PageUp",
        Key.PageDown => "PageDown",
        Key.Escape or Key.Tab or Key.Space or Key.Delete or Key.Insert or Key.Home or Key.End
            or Key.Left or Key.Right or Key.Up or Key.Down => key.ToString(),
        _ => null,
    };

    /// <summary>A stored key name as the user reads it.</summary>
    public static string Display(string name) => name switch
    {
        "Escape" => "Esc",
        "PageUp" => "Page Up",
        "PageDown" => "Page Down",
        _ => name,
    };
}
