using System;
using Avalonia;
using Avalonia.Controls;

namespace Pelritor.Setup.Controls;

/// <summary>
/// Calls <c>frame</c> once per rendered frame with the time since the control was put on screen,
/// for as long as it returns true and the control stays in a window. Without motion it never runs.
/// </summary>
public sealed class FrameLoop
{
    private readonly Visual _visual;
    private readonly Func<TimeSpan, bool> _frame;
    private TimeSpan? _start;
    private bool _running;

    public FrameLoop(Visual visual, Func<TimeSpan, bool> frame)
    {
        _visual = visual;
        _frame = frame;
        visual.AttachedToVisualTree += (_, _) => Start();
        visual.DetachedFromVisualTree += (_, _) => _running = false;
    }

    private void Start()
    {
        if (_running || !SetupMotion.Enabled)
            return;
        _running = true;
        _start = null;
        Request();
    }

    private void Request() => TopLevel.GetTopLevel(_visual)?.RequestAnimationFrame(OnFrame);

    private void OnFrame(TimeSpan now)
    {
        if (!_running)
            return;
        _start ??= now;
        if (_frame(now - _start.Value))
            Request();
        else
            _running = false;
    }
}
