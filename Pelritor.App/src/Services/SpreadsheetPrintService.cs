/*
 * The spreadsheet print studio's work: the workbook is read by SpreadsheetPrintInspector, each print
 * region is written into a copy of the workbook by SpreadsheetPrintPackage (that sheet alone shown,
 * its print area and page setup set) and printed to PDF by the office converter (LibreOffice).
 * An export joins the regions' PDFs into one, or keeps one PDF per region.
 */
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;
using Pelritor.Core.Presets;
using Pelritor.Engines.Office.Sheets;
using Pelritor.Engines.Pdf;

namespace Pelritor.App.Services;

public sealed class SpreadsheetPrintService(ConverterCatalog converters)
{
    public SpreadsheetWorkbookInfo Inspect(string path) => SpreadsheetPrintInspector.Read(path);

    /// <summary>The region printed to a PDF in a folder of its own, opened for the preview; <see cref="Release"/> removes it.</summary>
    public async Task<SpreadsheetRenderedRegion> RenderAsync(SpreadsheetWorkbookInfo workbook, SpreadsheetPrintRegion region,
        CancellationToken cancellationToken)
    {
        var folder = WorkFolder();
        try
        {
            var pdf = await PrintAsync(workbook, region, folder, 0, cancellationToken);
            return new SpreadsheetRenderedRegion(pdf, PdfPreviewDocument.Open(pdf), folder);
        }
        catch
        {
            Directory.Delete(folder, true);
            throw;
        }
    }

    /// <summary>The regions printed to <paramref name="outputPath"/>, or each to a PDF named after it beside it;
    /// a name taken is dealt with as <paramref name="collisions"/> says. Returns the files written.</summary>
    public async Task<IReadOnlyList<string>> ExportAsync(SpreadsheetWorkbookInfo workbook, IReadOnlyList<SpreadsheetPrintRegion> regions,
        string outputPath, bool individual, ConflictPolicy collisions, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        var folder = WorkFolder();
        try
        {
            var pdfs = new List<string>();
            for (var i = 0; i < regions.Count; i++)
            {
                pdfs.Add(await PrintAsync(workbook, regions[i], folder, i, cancellationToken));
                progress?.Report((i + 1d) / (regions.Count + 1));
            }
            var outputs = new List<string>();
            var rule = new OutputRule { Conflict = collisions };
            if (individual)
            {
                var stem = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outputPath))!, Path.GetFileNameWithoutExtension(outputPath));
                for (var i = 0; i < regions.Count; i++)
                {
                    var sheet = regions[i].Sheet;
                    var repeat = regions.Take(i).Count(region => region.Sheet.Index == sheet.Index);
                    var name = stem + "_" + OutputPathResolver.Sanitize(sheet.Name, "sheet") + (repeat > 0 ? "_" + (repeat + 1) : "") + ".pdf";
                    if (OutputPathResolver.Resolve(rule, new(name, "", i, DateTime.Now), "pdf", File.Exists) is not { } target) continue;
                    File.Copy(pdfs[i], target, true);
                    outputs.Add(target);
                }
            }
            else if (OutputPathResolver.Resolve(rule, new(outputPath, "", 0, DateTime.Now), "pdf", File.Exists) is { } target)
            {
                PdfPageTools.Save([.. pdfs.SelectMany(pdf => Enumerable.Range(0, PdfPageTools.PageCount(pdf)).Select(page => new PdfPageReference(pdf, page)))],
                    target, cancellationToken);
                outputs.Add(target);
            }
            progress?.Report(1);
            return outputs;
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    public static void Release(SpreadsheetRenderedRegion? rendered)
    {
        if (rendered is not null && Directory.Exists(rendered.TemporaryDirectory))
            Directory.Delete(rendered.TemporaryDirectory, true);
    }

    private static string WorkFolder() =>
        Directory.CreateDirectory(Path.Combine(JobQueue.DefaultWorkRoot, "sheet-" + Guid.NewGuid().ToString("N")[..12])).FullName;

    /// <summary>A copy of the workbook set up for the region, printed by the office converter; the PDF's path.</summary>
    private async Task<string> PrintAsync(SpreadsheetWorkbookInfo workbook, SpreadsheetPrintRegion region, string folder, int index,
        CancellationToken cancellationToken)
    {
        var from = FormatRegistry.ExtensionOf(workbook.Path);
        var copy = Path.Combine(folder, $"region-{index}.{from}");
        await Task.Run(() => SpreadsheetPrintPackage.Create(workbook.Path, copy, workbook, region), cancellationToken);
        var office = converters.All.First(converter => converter.Id == "libreoffice");
        var step = new ConversionStep(copy, from, "pdf", new Preset { TargetFormat = "pdf" },
            new ConversionJobExecutor.FolderOutput(folder, $"region-{index}"), folder,
            OriginalSourcePath: workbook.Path);
        return (await office.ConvertAsync(step, null, cancellationToken)).Single();
    }
}
