/*
 * Opens the radial "donut" menu for files handed over from anywhere (drops, the queue, the command
 * line, triggers). Until the donut joins the program, the files are staged on the home page's
 * queue and the main window is shown, so nothing handed over is lost.
 */
using Pelritor.Core.Web;

namespace Pelritor.App.Services;

public sealed class RadialController
{
    private readonly StagedFiles _staged;
    private readonly WindowService _windows;

    public RadialController(StagedFiles staged, WindowService windows)
    {
        _staged = staged;
        _windows = windows;
    }

    /// <summary>Offers the presets for <paramref name="paths"/> at screen point (x, y).</summary>
    public void ShowForFiles(double x, double y, IReadOnlyList<string> paths, bool fromTrigger = false,
        WebDrop? web = null, bool keepOpen = false, bool fromQueue = false, Action? started = null)
    {
        if (paths.Count == 0) return;
        _staged.Add(paths);
        _windows.ShowMain();
    }
}
