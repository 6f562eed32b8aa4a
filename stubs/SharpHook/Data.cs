// Stand-in for SharpHook (not served): the event data of the hook.
namespace SharpHook.Data;

public enum EventType
{
    HookEnabled = 1,
    HookDisabled,
    KeyTyped,
    KeyPressed,
    KeyReleased,
    MouseClicked,
    MousePressed,
    MouseReleased,
    MouseMoved,
    MouseDragged,
    MouseWheel,
}

/// <summary>The mouse part of an event: button and position.</summary>
public struct MouseEventData
{
    /// <summary>As libuiohook numbers them: 1 left, 2 right, 3 middle, 4 back, 5 forward.</summary>
    public ushort Button;
    public short X;
    public short Y;
}

/// <summary>The keys by name; a key's name without "Vc" is the name the program stores.</summary>
public enum KeyCode : ushort
{
    VcUndefined,
    VcEscape, VcTab, VcSpace, VcEnter, VcBackspace, VcDelete, VcInsert, VcHome, VcEnd, VcPageUp, VcPageDown,
    VcLeft, VcRight, VcUp, VcDown,
    Vc0, Vc1, Vc2, Vc3, Vc4, Vc5, Vc6, Vc7, Vc8, Vc9,
    VcA, VcB, VcC, VcD, VcE, VcF, VcG, VcH, VcI, VcJ, VcK, VcL, VcM,
    VcN, VcO, VcP, VcQ, VcR, VcS, VcT, VcU, VcV, VcW, VcX, VcY, VcZ,
    VcF1, VcF2, VcF3, VcF4, VcF5, VcF6, VcF7, VcF8, VcF9, VcF10, VcF11, VcF12,
    VcF13, VcF14, VcF15, VcF16, VcF17, VcF18, VcF19, VcF20, VcF21, VcF22, VcF23, VcF24,
}

/// <summary>The keyboard part of an event.</summary>
public struct KeyboardEventData
{
    public KeyCode KeyCode;
}

/// <summary>One input event as the hook reports it.</summary>
public struct UioHookEvent
{
    public EventType Type;
    public ulong Time;
    /// <summary>The modifiers held, as libuiohook sets them: left/right Shift 1/16, Ctrl 2/32,
    /// Meta 4/64, Alt 8/128.</summary>
    public ushort Mask;
    public MouseEventData Mouse;
    public KeyboardEventData Keyboard;
}
