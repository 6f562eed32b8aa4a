/*
 * Opens the window of a document or media tool preset (metadata, upscale, clip, PDF pages) over the files
 * handed over, before anything runs: what the window saves runs as an ordinary conversion of the
 * tool (the PDF pages window writes its PDF itself); a window closed without saving runs nothing.
 * A ringtone preset that asks for its part opens the clip window too, cut to what the phone keeps.
 * The spreadsheet print studio (the preset "tool-sheet-studio") prints its PDFs itself.
 */
using Avalonia.Controls;
using Microsoft.Extensions.Logging;
using Pelritor.App.ViewModels;
using Pelritor.App.Views;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;

namespace Pelritor.App.Services;

public static class DocumentToolWindows
{
    /// <summary>Opens the tool's window for <paramref name="paths"/>; false when <paramref name="tool"/> is none of these tools.</summary>
    public static bool TryOpen(Preset tool, IReadOnlyList<string> paths, ConversionService conversions)
    {
        var loc = AppHost.Get<ILocalizer>();
        var store = AppHost.Get<UserDataStore>();
        var logs = AppHost.Get<ILoggerFactory>();

        Window? window = null;
        if (tool.IsMetadataTool)
        {
            var metadata = new MetadataViewModel(paths, tool, loc, store, new MetadataEngines(),
                (path, conversion) => conversions.Start(conversion, [path]), logs.CreateLogger<MetadataViewModel>());
            // Its Install button downloads ExifTool in the engine setup window.
            metadata.InstallRequested += () => new EngineSetupWindow
            {
                DataContext = new EngineSetupViewModel(AppHost.Get<EngineDownloadService>(), loc, ["exiftool"]),
            }.Show();
            window = new MetadataWindow { DataContext = metadata };
        }
        else if (tool.IsUpscaleTool)
        {
            window = new UpscaleWindow
            {
                DataContext = new UpscaleViewModel(paths, tool, loc, store, PictureToolWindows.SizeOf,
                    (files, conversion) => conversions.Start(conversion, files), logs.CreateLogger<UpscaleViewModel>()),
            };
        }
        else if (tool.IsClipTool || AskedRingtone.Asks(tool))
        {
            // A ringtone that asks for its part is cut in the same window, to the part the phone keeps.
            var planner = AppHost.Get<JobQueue>().Catalog.Planner();
            window = new ClipWindow(new ClipWindowViewModel(paths, tool, loc, store, new FfmpegFrameSource(),
                path => ClipTool.TargetFor(FormatRegistry.Detect(path)?.Id, planner),
                (path, conversion) => conversions.Start(conversion, [path]), logs.CreateLogger<ClipWindowViewModel>(),
                ringtone: !tool.IsClipTool));
        }
        else if (tool.IsPdfEditorTool)
        {
            window = new PdfPageEditorWindow
            {
                DataContext = new PdfPageEditorViewModel(paths, tool, loc, store, logs.CreateLogger<PdfPageEditorViewModel>()),
            };
        }
        else if (tool.Id == SpreadsheetPrintStudioViewModel.PresetId)
        {
            foreach (var path in paths)
                new SpreadsheetPrintStudioWindow
                {
                    DataContext = new SpreadsheetPrintStudioViewModel(path, AppHost.Get<SpreadsheetPrintService>(), loc, store,
                        logs.CreateLogger<SpreadsheetPrintStudioViewModel>()),
                }.Show();
            return true;
        }
        if (window is null) return false;
        window.Show();
        return true;
    }
}
