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
    public ushort Button;
    public short X;
    public short Y;
}

/// <summary>The keyboard part of an event.</summary>
public struct KeyboardEventData
{
    public ushort KeyCode;
}

/// <summary>One input event as the hook reports it.</summary>
public struct UioHookEvent
{
    public EventType Type;
    public ulong Time;
    public ushort Mask;
    public MouseEventData Mouse;
    public KeyboardEventData Keyboard;
}
