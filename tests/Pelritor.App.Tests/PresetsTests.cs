/*
 * Exercises presets from two sides. The presets page's editor refuses a blank name and writes
 * accepted edits to the data folder. A conversion run with a PDF preset that has text recognition
 * turns a rendered picture of words into a PDF whose text holds them. Each test builds the app's
 * services on its own new temporary data folder, so stored presets and language data stay apart
 * between tests.
 */
using ImageMagick;
using ImageMagick.Drawing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Pelritor.App.Services;
using Pelritor.App.ViewModels.Pages;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;

namespace Pelritor.App.Tests;

public class PresetsTests
{
    [Fact]
    public void Editor_save_refuses_an_empty_name_and_stores_the_edits()
    {
        var data = Path.Combine(Path.GetTempPath(), "pelritor-presets-" + Guid.NewGuid().ToString("N"));
        var services = AppHost.Build(data);
        var store = services.GetRequiredService<UserDataStore>();
        var page = new PresetsPageViewModel(store, services.GetRequiredService<ILocalizer>());
        var failed = 0;
        // Counts validation events so the blank-name save can be shown to raise exactly one.
        page.ValidationFailed += (_, _) => failed++;

        page.AddPresetCommand.Execute(null);
        var editor = page.Editor!;
        // A name of only a space must still be refused: one failure and a false SaveResult are
        // expected.
        editor.Name = " ";
        page.SaveCommand.Execute(null);
        Assert.Equal(1, failed);
        Assert.False(page.SaveResult);

        editor.Name = "Small JPEG";
        editor.TargetFormat = editor.Formats.First(f => f.Id == "jpg");
        editor.Quality = 60;
        // Setting a folder here is what the stored preset is expected to record as the
        // CustomFolder location.
        editor.OutputFolder = Path.Combine(data, "out");
        page.SaveCommand.Execute(null);
        Assert.True(page.SaveResult);

        // A second store opened on the same folder reads from disk, showing the save was written
        // out and not only held in memory.
        var saved = Assert.Single(new UserDataStore(data, NullLogger<UserDataStore>.Instance).Presets);
        Assert.Equal(("Small JPEG", "jpg", 60, OutputLocation.CustomFolder, Path.Combine(data, "out")),
            (saved.Name, saved.TargetFormat, saved.Image.Quality, saved.Output.Location, saved.Output.CustomFolder));
    }

    [Fact]
    public async Task A_preset_that_reads_text_makes_a_pdf_holding_the_words()
    {
        var data = Path.Combine(Path.GetTempPath(), "pelritor-ocr-" + Guid.NewGuid().ToString("N"));
        var services = AppHost.Build(data);
        // English data where a download would have left it: Debian's, recorded as installed.
        var languages = Path.Combine(data, "engines", "ocr-languages");
        Directory.CreateDirectory(Path.Combine(languages, "eng"));
        Directory.CreateDirectory(Path.Combine(languages, ".installed"));
        File.Copy("/usr/share/tesseract-ocr/5/tessdata/eng.traineddata", Path.Combine(languages, "eng", "eng.traineddata"));
        File.WriteAllText(Path.Combine(languages, ".installed", "eng"), "4.1.0");
        var scan = Path.Combine(data, "scan.png");
        using (var image = new MagickImage(MagickColors.White, 1400, 300))
        {
            new Drawables().FontPointSize(96).FillColor(MagickColors.Black).Text(60, 190, "QUIET HARBOR").Draw(image);
            // The picture is written at 300 dots per inch, so it reads as a scan at print
            // resolution.
            image.Density = new Density(300);
            image.Write(scan);
        }
        var preset = new Preset { Name = "Scan", TargetFormat = "pdf" };
        preset.Pdf.Ocr = true;
        preset.Pdf.OcrLanguage = "eng";

        var job = await services.GetRequiredService<ConversionService>().RunAsync(preset, [scan]);

        using var document = UglyToad.PdfPig.PdfDocument.Open(Assert.Single(job.Outputs));
        // Page texts are joined and upper-cased, so the check passes however recognition splits or
        // cases the words.
        Assert.Contains("HARBOR", string.Join(" ", document.GetPages().Select(p => p.Text)).ToUpperInvariant());
    }
}
