namespace Pelritor.Core.Settings;

/// <summary>Light, dark, or as the system is.</summary>
public enum ThemeMode { System, Light, Dark }

/// <summary>The accent colour, or none (grey).</summary>
public enum ThemeStyle { Accent, Monochrome }

/// <summary>A side of the donut menu.</summary>
public enum DonutFace { Front, Back }

/// <summary>What closing the main window does.</summary>
public enum CloseAction { Quit, Tray }

/// <summary>A trigger is a mouse button or a key chord.</summary>
public enum TriggerKind { MouseButton, KeyChord }

/// <summary>The modifier keys held with a trigger (0–15).</summary>
[Flags]
public enum ModifierKeys { None = 0, Control = 1, Alt = 2, Shift = 4, Meta = 8 }

/// <summary>The mouse buttons, numbered 1 to 5 as the pointer reports them.</summary>
public enum TriggerMouseButton { None, Left, Middle, Right, Back, Forward }

/// <summary>Where a trigger opens the menu: everywhere, or only over the desktop.</summary>
public enum TriggerScope { Everywhere, Desktop }

/// <summary>A global mouse or key gesture that opens the donut menu.</summary>
public sealed class TriggerGesture
{
	public TriggerKind Kind { get; set; }

	public ModifierKeys Modifiers { get; set; }

	public TriggerMouseButton Button { get; set; }

	/// <summary>The key of a key chord, by name (such as "F2").</summary>
	public string? Key { get; set; }

	public TriggerScope Scope { get; set; }

	/// <summary>The face of the donut the trigger opens.</summary>
	public DonutFace Face { get; set; }

	public bool IsEnabled { get; set; } = true;

	/// <summary>How long a mouse button is held before the menu opens; a shorter click stays a click.</summary>
	public int HoldMs { get; set; } = 400;

	/// <summary>How far, in pixels, the pointer may move while the button is held; further is a drag.</summary>
	public int Threshold { get; set; } = 8;

	/// <summary>Take the files on the clipboard when no files are selected.</summary>
	public bool ShareClipboard { get; set; } = true;
}
