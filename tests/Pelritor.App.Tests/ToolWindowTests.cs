/*
 * Drives the merge, metadata, clip, PDF page and spreadsheet print tool windows through their view
 * models, then inspects the files written. Each test starts services on a fresh folder with
 * TestApp.StartServices and makes its inputs there with ImageMagick, PdfSharp or ffmpeg. The
 * metadata and clip tools hand their conversion to a callback that starts
 * ConversionService.RunAsync and keeps the task, so the output can be awaited. Results are read
 * back with PdfPig, PdfSharp, the video prober or ExifTool.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using ImageMagick;
using Microsoft.Extensions.DependencyInjection;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;
using Pelritor.Core.Presets;

namespace Pelritor.App.Tests;

/// <summary>The document and media tool windows, through the view models and services they run.</summary>
public class ToolWindowTests
{
    /// <summary>
    /// Writes a 20 by 10 PNG of one solid colour, so each input can be recognised by sampling a
    /// pixel after merging.
    /// </summary>
    private static string Picture(string folder, string name, MagickColor colour)
    {
        var path = Path.Combine(folder, name + ".png");
        using var image = new MagickImage(colour, 20, 10);
        image.Write(path, MagickFormat.Png);
        return path;
    }

    [AvaloniaFact]
    public async Task A_merge_joins_the_pictures_in_the_order_chosen()
    {
        var (services, files) = TestApp.StartServices();
        string[] paths = [Picture(files, "a", MagickColors.Red), Picture(files, "b", MagickColors.Lime), Picture(files, "c", MagickColors.Blue)];
        var preset = new Preset { Name = "Join", TargetFormat = "png", Image = { JoinIntoOne = true } };
        using var order = new MergeOrderViewModel(paths, preset.Image);
        // Moving index 2 to 0 turns a, b, c into c, a, b, so the joined picture should read blue,
        // red, lime.
        order.MoveFile(2, 0);
        order.ApplyTo(preset.Image);

        var job = await services.GetRequiredService<ConversionService>().RunAsync(preset, order.OrderedFiles);

        using var joined = new MagickImage(Assert.Single(job.Outputs));
        using var pixels = joined.GetPixels();
        // The three 20-pixel-wide pictures lie side by side, so x = 5, 25 and 45 fall inside each
        // one, at row 5 of the 10-pixel height.
        Assert.Equal([MagickColors.Blue.ToHexString(), MagickColors.Red.ToHexString(), MagickColors.Lime.ToHexString()],
            new[] { 5, 25, 45 }.Select(x => pixels.GetPixel(x, 5).ToColor()!.ToHexString()));
    }

    /// <summary>Shows the merge window as the donut does, lets <paramref name="order"/> arrange it, presses Merge and runs what it hands back.</summary>
    private static async Task<Pelritor.Core.Conversion.ConversionJob> MergeAsync(IServiceProvider services, Preset preset, string[] paths, Action<MergeOrderViewModel>? order = null)
    {
        // The window is caught through the class-wide opened event, since AskAsync returns only a
        // task for the answer.
        Views.MergeOrderWindow? window = null;
        using var opened = Window.WindowOpenedEvent.AddClassHandler<Views.MergeOrderWindow>((shown, _) => window = shown);
        var asked = Views.MergeOrderWindow.AskAsync(preset, paths);
        // The window is used straight after AskAsync returns, so it must have opened before the
        // call's first wait.
        order?.Invoke((MergeOrderViewModel)window!.DataContext!);
        var merge = window!.FindControl<Button>("StartMerge")!;
        Assert.True(merge.IsEnabled);
        // Raising the Click routed event presses Merge, which completes the task with the preset
        // to run and the files in the chosen order.
        merge.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        var (chosen, files) = (await asked)!.Value;
        return await services.GetRequiredService<ConversionService>().RunAsync(chosen, files);
    }

    [AvaloniaFact]
    public async Task A_pdf_merge_makes_a_picture_among_the_pdfs_a_page_in_the_order_chosen()
    {
        var (services, files) = TestApp.StartServices();
        string[] paths = [Path.Combine(files, "a.pdf"), Path.Combine(files, "b.pdf"), Picture(files, "c", MagickColors.Red)];
        // Only the first two paths become PDFs, 300 and 400 points wide, so each page's width
        // tells which input it came from.
        foreach (var (pdf, width) in paths[..2].Zip([300, 400]))
        {
            using var document = new PdfSharp.Pdf.PdfDocument();
            document.AddPage().Width = PdfSharp.Drawing.XUnit.FromPoint(width);
            document.Save(pdf);
        }
        var preset = new Preset { Name = "One PDF", TargetFormat = "pdf", Pdf = { MergeIntoSingle = true } };

        // Moving index 2 to 1 puts the picture between the PDFs. Its 20 pixels come out as a
        // 15-point page, matching 20 × 72 / 96.
        var job = await MergeAsync(services, preset, paths, order => order.MoveFile(2, 1));

        using var merged = PdfSharp.Pdf.IO.PdfReader.Open(Assert.Single(job.Outputs), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        Assert.Equal([300.0, 15.0, 400.0], merged.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(page => page.Width.Point));
    }

    [AvaloniaFact]
    public async Task Sounds_join_into_one_m4a_as_long_as_both()
    {
        var (services, files) = TestApp.StartServices();
        string[] paths = [Path.Combine(files, "a.wav"), Path.Combine(files, "b.mp3")];
        // Sine tones of 1 and 2 seconds are written as .wav and .mp3, so the join takes two kinds
        // of input.
        foreach (var (sound, seconds) in paths.Zip([1, 2]))
            await System.Diagnostics.Process.Start(Pelritor.Engines.Media.FfmpegConverter.Locate()!.Value.Ffmpeg,
                ["-loglevel", "error", "-f", "lavfi", "-i", $"sine=duration={seconds}", sound]).WaitForExitAsync(TestContext.Current.CancellationToken);
        var preset = new Preset { Name = "One M4A", TargetFormat = "m4a", Media = { JoinIntoOne = true } };

        var job = await MergeAsync(services, preset, paths);

        var joined = await Pelritor.Engines.Media.VideoFrames.ProbeAsync(Assert.Single(job.Outputs), TestContext.Current.CancellationToken);
        // The inputs add up to 1 + 2 = 3 seconds, with a tenth either way allowed.
        Assert.InRange(joined.Duration, 2.9, 3.1);
    }

    [AvaloniaFact]
    public async Task Removing_the_location_writes_a_copy_without_the_gps_fields()
    {
        var (services, files) = TestApp.StartServices();
        var photo = Path.Combine(files, "photo.jpg");
        using (var image = new MagickImage(MagickColors.Orange, 20, 10))
        {
            var exif = new ExifProfile();
            // A latitude of 48° 51′ north is enough to give the photo GPS fields for the tool to
            // strip.
            exif.SetValue(ExifTag.GPSLatitude, [new Rational(48, 1), new Rational(51, 1), new Rational(0, 1)]);
            exif.SetValue(ExifTag.GPSLatitudeRef, "N");
            image.SetProfile(exif);
            image.Write(photo, MagickFormat.Jpeg);
        }
        var conversions = services.GetRequiredService<ConversionService>();
        Task<Pelritor.Core.Conversion.ConversionJob>? written = null;
        var tool = new Preset { Kind = PresetKind.Tool, Tool = Preset.MetadataTool, TargetFormat = "*" };
        using var metadata = new MetadataViewModel([photo], tool, services.GetRequiredService<Pelritor.Core.Localization.ILocalizer>(),
            services.GetRequiredService<Pelritor.Core.Settings.UserDataStore>(), new MetadataEngines(),
            (path, conversion) => written = conversions.RunAsync(conversion, [path]));
        while (metadata.IsBusy) await Task.Delay(50);

        // The view model loads the photo's fields on its own; the loop above waits for IsBusy to
        // clear before they are edited.
        metadata.RemoveLocationCommand.Execute(null);
        await metadata.SaveCommand.ExecuteAsync(null);

        var output = Assert.Single((await written!).Outputs);
        var left = await Pelritor.Engines.Metadata.ExifTool.ReadAsync(Pelritor.Engines.Metadata.ExifTool.Locate()!, output);
        // No field in the GPS group remains when the output is read back with ExifTool.
        Assert.DoesNotContain(left, field => field.Group == "GPS");
    }

    /// <summary>
    /// Runs once as a trim tool with exact cutting and once as an m4r preset that asks for a
    /// ringtone part, both through the same clip window.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_clip_or_a_ringtone_part_set_in_the_clip_window_is_saved_trimmed(bool ringtone)
    {
        var (services, files) = TestApp.StartServices();
        var video = Path.Combine(files, "clip.mp4");
        // Six seconds of a 160 by 120 test pattern at 25 frames per second, with a sine soundtrack
        // in yuv420p, gives a short video with sound to cut.
        var make = new System.Diagnostics.ProcessStartInfo(Pelritor.Engines.Media.FfmpegConverter.Locate()!.Value.Ffmpeg,
            ["-loglevel", "error", "-f", "lavfi", "-i", "testsrc=size=160x120:rate=25:duration=6", "-f", "lavfi", "-i", "sine=duration=6", "-pix_fmt", "yuv420p", video]);
        await System.Diagnostics.Process.Start(make)!.WaitForExitAsync(TestContext.Current.CancellationToken);
        var conversions = services.GetRequiredService<ConversionService>();
        Task<Pelritor.Core.Conversion.ConversionJob>? written = null;
        var tool = ringtone
            ? new Preset { Name = "Ringtone", TargetFormat = "m4r", Media = { AskRingtonePart = true } }
            : new Preset { Name = "Trim", Kind = PresetKind.Tool, Tool = Preset.ClipTool, TargetFormat = "*", Media = { ExactCut = true } };
        // The job queue catalog's planner lets ClipTool.TargetFor choose an output for each
        // detected input format.
        var planner = services.GetRequiredService<JobQueue>().Catalog.Planner();
        var clip = new ClipWindowViewModel([video], tool, services.GetRequiredService<Pelritor.Core.Localization.ILocalizer>(),
            services.GetRequiredService<Pelritor.Core.Settings.UserDataStore>(), new FfmpegFrameSource(),
            path => ClipTool.TargetFor(Pelritor.Core.Formats.FormatRegistry.Detect(path)?.Id, planner),
            (path, conversion) => written = conversions.RunAsync(conversion, [path]), ringtone: ringtone);
        var window = new Views.ClipWindow(clip);
        window.Show();
        while (clip.IsLoading || clip.Duration == 0) await Task.Delay(50);

        // Once loading ends and a duration is known, the sliders are set on the window's own
        // controls, so 1 and 4 seconds reach the view model through the view.
        window.FindControl<Slider>("StartSlider")!.Value = 1;
        window.FindControl<Slider>("EndSlider")!.Value = 4;
        await clip.SaveCommand.ExecuteAsync(null);

        // Saving closes the window, and keeping 1 to 4 seconds should give about 3 seconds of
        // output.
        Assert.False(window.IsVisible);
        var output = Assert.Single((await written!).Outputs);
        var trimmed = await Pelritor.Engines.Media.VideoFrames.ProbeAsync(output, TestContext.Current.CancellationToken);
        Assert.InRange(trimmed.Duration, 2.9, 3.1);
    }

    [AvaloniaFact]
    public async Task The_pdf_pages_window_saves_the_pages_reordered_without_the_one_deleted()
    {
        var (services, files) = TestApp.StartServices();
        var pdf = Path.Combine(files, "three.pdf");
        using (var document = new PdfSharp.Pdf.PdfDocument())
        {
            foreach (var width in new[] { 100, 200, 300 })
                document.AddPage().Width = PdfSharp.Drawing.XUnit.FromPoint(width);
            document.Save(pdf);
        }
        var store = services.GetRequiredService<Pelritor.Core.Settings.UserDataStore>();
        var tool = new Preset { Kind = PresetKind.Tool, Tool = Preset.PdfEditorTool, TargetFormat = "pdf" };
        var editor = new PdfPageEditorViewModel([pdf], tool, services.GetRequiredService<Pelritor.Core.Localization.ILocalizer>(), store);
        var window = new Pelritor.App.Views.PdfPageEditorWindow { DataContext = editor };
        window.Show();
        await editor.LoadThumbnailsAsync();

        // Widths start as 100, 200, 300. Moving the third page up twice gives 300, 100, 200, and
        // deleting the new third page leaves 300, 100.
        editor.SelectOnly(editor.Pages[2]);
        editor.MoveUpCommand.Execute(null);
        editor.MoveUpCommand.Execute(null);
        editor.SelectOnly(editor.Pages[2]);
        editor.DeleteCommand.Execute(null);
        Assert.True(await editor.SaveAsync());

        // The saved file is found through the first history entry, the only run recorded on this
        // fresh data folder.
        using var saved = PdfSharp.Pdf.IO.PdfReader.Open(Assert.Single(store.History[0].Outputs), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        Assert.Equal([300.0, 100.0], saved.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(page => page.Width.Point));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_spreadsheet_exports_to_pdf_only_its_print_region()
    {
        var (services, files) = TestApp.StartServices();
        var csv = Path.Combine(files, "book.csv");
        // Thirty rows of eight cells each hold their own r-row-c-column label, so any printed cell
        // can be traced to its position.
        File.WriteAllLines(csv, Enumerable.Range(1, 30).Select(row => string.Join(',', Enumerable.Range(1, 8).Select(column => $"r{row}c{column}"))));
        var book = Assert.Single((await services.GetRequiredService<ConversionService>().RunAsync(new Preset { Name = "Excel", TargetFormat = "xlsx" }, [csv])).Outputs);
        using var studio = new SpreadsheetPrintStudioViewModel(book, services.GetRequiredService<SpreadsheetPrintService>(),
            services.GetRequiredService<Pelritor.Core.Localization.ILocalizer>(), services.GetRequiredService<Pelritor.Core.Settings.UserDataStore>());
        await studio.Initialization;

        studio.SelectedSheet!.Range = "B2:C4";
        await studio.ExportAsync(Path.Combine(files, "region.pdf"));

        using var pdf = UglyToad.PdfPig.PdfDocument.Open(Path.Combine(files, "region.pdf"));
        // The sheet's name above and its page number below are the workbook's own header and footer.
        var cells = pdf.GetPages().SelectMany(page => page.GetWords()).Select(word => word.Text).Where(text => text.StartsWith('r'));
        // Keeping only words that start with r drops the header and footer. B2:C4 covers rows 2 to
        // 4 of columns 2 and 3, six cells, compared sorted so page reading order doesn't matter.
        Assert.Equal(["r2c2", "r2c3", "r3c2", "r3c3", "r4c2", "r4c3"], cells.Order());
    }
}
