/*
 * Opens the window of a picture tool preset (crop, hide, annotate, background, picture edit) over
 * the files handed over, before anything runs: what the window saves runs as an ordinary
 * conversion of the tool, one job per saved picture; a window closed without saving runs nothing.
 */
using Avalonia.Controls;
using ImageMagick;
using Microsoft.Extensions.Logging;
using Pelritor.App.ViewModels;
using Pelritor.App.Views;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;

namespace Pelritor.App.Services;

public static class PictureToolWindows
{
    /// <summary>Opens the tool's window for <paramref name="paths"/>; null when <paramref name="tool"/> is no picture tool.</summary>
    public static Window? Open(Preset tool, IReadOnlyList<string> paths, ConversionService conversions)
    {
        var loc = AppHost.Get<ILocalizer>();
        var store = AppHost.Get<UserDataStore>();
        var log = AppHost.Get<ILoggerFactory>().CreateLogger("PictureTools");
        var planner = AppHost.Get<JobQueue>().Catalog.Planner();
        string TargetFor(string path) => HideTool.TargetFor(FormatRegistry.Detect(path)?.Id ?? "", planner);
        void Export(string path, Preset conversion) => conversions.Start(conversion, [path]);

        Window? window = null;
        if (tool.IsCropTool)
        {
            window = new CropOverlayWindow(new CropOverlayViewModel(paths, tool, loc, store, log));
        }
        else if (tool.IsHideTool)
        {
            window = new HideWindow(new HideWindowViewModel(paths, tool, loc, store, TargetFor, Export, log));
        }
        else if (tool.IsAnnotateTool)
        {
            window = new AnnotateWindow(new AnnotateViewModel(paths, tool, loc, store, TargetFor, Export, log));
        }
        else if (tool.IsBackgroundTool)
        {
            var background = new BackgroundWindow();
            background.Wire(new BackgroundViewModel(paths, tool, loc, store, Export, log));
            window = background;
        }
        else if (tool.IsImageEditTool)
        {
            window = new ImageEditWindow(new ImageEditViewModel(paths, tool, loc, store,
                (path, chosen) => ImageEditTool.TargetFor(FormatRegistry.Detect(path)?.Id ?? "", chosen, planner),
                (files, conversion) => conversions.Start(conversion, files), SizeOf, log));
        }
        window?.Show();
        return window;
    }

    /// <summary>A picture's size as read from its header, or null when it can't be read.</summary>
    internal static (int, int)? SizeOf(string path)
    {
        try
        {
            var info = new MagickImageInfo(path);
            return ((int)info.Width, (int)info.Height);
        }
        catch (MagickException)
        {
            return null;
        }
    }
}
