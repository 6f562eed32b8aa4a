/*
 * Opens the radial "donut" menu for files handed over from anywhere (drops, the queue, the command
 * line, triggers) and runs the preset picked in it over the files; the toasts follow the jobs.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Microsoft.Extensions.Logging;
using Pelritor.App.Controls;
using Pelritor.App.ViewModels;
using Pelritor.App.Views;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using Pelritor.Core.Web;

namespace Pelritor.App.Services;

public sealed class RadialController
{
    private readonly RadialViewModel _radial;
    private readonly ConversionService _conversions;
    private readonly ILogger<RadialController> _log;
    private Window? _open;
    private ToastWindow? _toasts;

    public RadialController(RadialViewModel radial, ConversionService conversions, ILogger<RadialController> log)
    {
        _radial = radial;
        _conversions = conversions;
        _log = log;
    }

    /// <summary>Offers the presets for <paramref name="paths"/> at screen point (x, y).</summary>
    public void ShowForFiles(double x, double y, IReadOnlyList<string> paths, bool fromTrigger = false,
        WebDrop? web = null, bool keepOpen = false, bool fromQueue = false, Action? started = null)
    {
        if (paths.Count == 0) return;
        _open?.Close();
        _radial.Load(paths);
        var menu = new DonutMenu
        {
            Items = _radial.Items,
            CenterTitle = _radial.CenterTitle,
            OuterRadius = _radial.OuterRadius,
            HoleRatio = _radial.HoleRatio,
            Opacity = _radial.SliceOpacity,
            ShowCaptions = _radial.ShowCaptions,
            LabelScale = _radial.LabelScale,
            DefaultShow = _radial.DefaultShow,
            CenterSubtitle = _radial.CenterSubtitle,
            CanFlip = _radial.CanFlip,
            FlipKey = _radial.FlipKey,
            FlipWithWheel = _radial.FlipWithWheel,
        };
        var window = new Window
        {
            Title = "Pelritor",
            WindowDecorations = WindowDecorations.None,
            Background = Brushes.Transparent,
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent],
            ShowInTaskbar = false,
            Topmost = true,
            CanResize = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Position = new PixelPoint((int)(x - _radial.OuterRadius), (int)(y - _radial.OuterRadius)),
            Content = menu,
        };
        menu.Dismissed += window.Close;
        menu.FaceSwapping += (_, _) =>
        {
            _radial.ToggleFace();
            menu.Items = _radial.Items;
            menu.CenterTitle = _radial.CenterTitle;
            menu.CenterSubtitle = _radial.CenterSubtitle;
        };
        menu.ItemPicked += item =>
        {
            // A group opens its members in the ring.
            if (item.CanExpand)
            {
                menu.Items = item.Children!;
                menu.CenterTitle = item.Label;
                return;
            }
            if (!keepOpen) window.Close();
            if (_radial.PresetOf(item) is not { } preset) return;
            started?.Invoke();
            _ = RunAsync(preset, paths, web);
        };
        window.Closed += (_, _) => { if (_open == window) _open = null; };
        window.Opened += (_, _) => { window.Activate(); menu.Focus(); };
        _open = window;
        window.Show();
    }

    private async Task RunAsync(Pelritor.Core.Presets.Preset preset, IReadOnlyList<string> paths, WebDrop? web)
    {
        try
        {
            // A browser drop's files are only placeholders until they are saved.
            if (web is not null)
                paths = await _conversions.SaveBrowserFilesAsync(web,
                    (placeholder, ex) => _log.LogWarning(ex, "A browser file could not be saved: {Placeholder}", placeholder));
            // A merge first shows the files to be put in order.
            if (paths.Count > 1 && MergeOrderWindow.Merges(preset))
            {
                if (await MergeOrderWindow.AskAsync(preset, paths) is not { } merge) return;
                (preset, paths) = merge;
            }
            _toasts ??= new ToastWindow { DataContext = _conversions };
            // A preset that asks for PDF pages asks for each PDF before it runs.
            if (AskedPages.Asks(preset) && paths.Any(AskedPages.IsPdf))
            {
                if (await AskPagesWindow.AskAsync(preset, paths) is not { } runs) return;
                foreach (var (files, asked) in runs)
                    _conversions.Start(asked, files);
                return;
            }
            // A preset that asks how much to compress asks before it runs; each group of files runs as the answer says.
            if (AskedCompression.Asks(preset) && AskedCompression.KindsOf(preset, paths).Count > 0)
            {
                if (await AskCompressionWindow.AskAsync(preset, paths) is not { } answer) return;
                if (answer.Remember && AppHost.Get<UserDataStore>() is var store && store.Presets.IndexOf(preset) is var at and >= 0)
                {
                    store.Presets[at] = AskedCompression.Apply(preset, answer.Choice);
                    store.SaveLibrary();
                }
                foreach (var (files, asked) in AskedCompression.Runs(preset, answer.Choice, paths))
                    _conversions.Start(asked, files);
                return;
            }
            // A picture, document or media tool (or a ringtone asking for its part) opens its window first; what is saved there runs as a conversion.
            if (paths.Count > 0 && !((preset.IsTool || AskedRingtone.Asks(preset)) && (PictureToolWindows.Open(preset, paths, _conversions) is not null || DocumentToolWindows.TryOpen(preset, paths, _conversions))))
                _conversions.Start(preset, paths);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "The preset {Preset} could not be run", preset.Name);
        }
    }
}
