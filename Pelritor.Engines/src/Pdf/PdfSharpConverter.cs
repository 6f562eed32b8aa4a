/*
 * ConvertAsync writes one or more PDFs into a private work folder, passes each through Finish,
 * then moves it to a slot from the step's output; CombineAsync turns pictures into PDFs, merges
 * everything with Merge and finishes the result once. Both run their work on the thread pool
 * through Task.Run. Open is the shared way in: a password failure becomes a refusal, and other
 * parse failures are retried on repaired bytes. Keep and Finish change files in place, so a file
 * is always finished before it is moved.
 */
using ImageMagick;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;
using Pelritor.Core.Presets;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Pdf;

/// <summary>
/// The built-in PDF engine on PDFsharp: a PDF to a PDF (page range, rotation, split into
/// groups, pages per sheet, compression, finishing), pictures to a PDF, and many PDFs
/// and pictures merged into one.
/// </summary>
public sealed class PdfSharpConverter : IConverter, IFileCombiner
{
    internal static readonly string[] PictureSources = ["jpg", "png", "bmp", "gif", "tiff", "webp"];

    public string Id => "pdfsharp";
    public string DisplayName => "PDF tools (built-in)";
    public int MaxParallelism => 2;

    /// <summary>
    /// There are seven edges, pdf to pdf plus one from each picture format, all with the same
    /// weight of 10.
    /// </summary>
    public IReadOnlyList<ConversionEdge> Edges { get; } =
        [new("pdf", "pdf", 10), .. PictureSources.Select(f => new ConversionEdge(f, "pdf", 10))];

    public EngineStatus GetStatus() => EngineStatus.Available(
        "PDF → PDF, pictures → PDF",
        $"{EngineVersions.BuiltIn} · {EngineVersions.Library("PDFsharp", typeof(PdfDocument))}");

    public bool CanCombineInto(string format) => format == "pdf";

    public Task<IReadOnlyList<string>> ConvertAsync(ConversionStep step, IProgress<double>? progress,
        CancellationToken cancellationToken) => Task.Run(async () =>
    {
        var options = step.Preset.Pdf;
        // Each call gets its own folder, "pdf-" followed by the first 8 hex digits of a GUID, so
        // parallel runs in one work directory do not collide.
        var work = Directory.CreateDirectory(Path.Combine(step.WorkDirectory, "pdf-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        var parts = new List<(string Path, string? Suffix)>();
        // The edges lead only from pdf and the picture formats, so any other source is handled as
        // a picture.
        if (step.From != "pdf")
        {
            var written = Path.Combine(work, "pictures.pdf");
            WritePictures(step.InputPath, written, options, step.Preset.Image.Quality, cancellationToken);
            parts.Add((written, null));
        }
        else if (options.MakesSheets)
        {
            // Pages per sheet goes through PdfSheets.Write as a single part, instead of the range,
            // rotation and split branch.
            var written = Path.Combine(work, "sheets.pdf");
            PdfSheets.Write(step.InputPath, written, options, progress, cancellationToken);
            parts.Add((written, null));
        }
        else
        {
            int count;
            // The source is opened only to count its pages and is disposed before Keep copies and
            // reopens the file.
            using (var source = Open(step.InputPath, PdfDocumentOpenMode.Import, cancellationToken))
                count = source.PageCount;
            // Keep compares these values with 0-based page positions, so the range yields 0-based
            // indices.
            var pages = PageRange.Parse(options.PageRange, count);
            if (pages.Count == 0)
                throw new InvalidOperationException("The PDF has no pages.");
            // With no split option set, all selected pages form one group.
            var groups = options.SplitPages || options.SplitEvery > 0 || options.SplitParts > 1
                ? PageGroups.Of(pages, options) : [pages];
            foreach (var group in groups)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var written = Path.Combine(work, $"part{parts.Count + 1}.pdf");
                Keep(step.InputPath, written, group, Degrees(options.Rotation), cancellationToken);
                // A suffix is given only when there are several groups, so a single result keeps
                // the plain output name.
                parts.Add((written, groups.Count > 1 ? PageGroups.Suffix(group) : null));
            }
        }
        // Writing counts as the first half of progress; each output moved adds its share of the
        // rest, so with 4 parts the second output reports 0.5 + 0.5 × 2 / 4 = 0.75.
        progress?.Report(0.5);

        var outputs = new List<string>();
        foreach (var (written, suffix) in parts)
        {
            await Finish(written, options, work, cancellationToken);
            var output = step.Output.Allocate("pdf", suffix);
            // When no output slot is allocated, that part is skipped and left in the work folder.
            if (output is null) continue;
            File.Move(written, output, overwrite: true);
            outputs.Add(output);
            progress?.Report(0.5 + 0.5 * outputs.Count / parts.Count);
        }
        // The cast makes the lambda return the interface type the method declares.
        return (IReadOnlyList<string>)outputs;
    }, cancellationToken);

    public Task CombineAsync(IReadOnlyList<string> inputPaths, string outputPath, string format, Preset preset,
        string workDirectory, IProgress<double>? progress, CancellationToken cancellationToken) => Task.Run(async () =>
    {
        var inputs = new List<PdfMergeInput>();
        foreach (var path in inputPaths)
        {
            // A picture joins as the pages it is written to.
            var pdf = path;
            // Detected pictures are first written to a GUID-named PDF in the work directory, using
            // the preset's PDF options and image quality.
            if (FormatRegistry.Detect(path)?.Category == FormatCategory.Image)
                WritePictures(path, pdf = Path.Combine(workDirectory, $"picture-{Guid.NewGuid():N}.pdf"), preset.Pdf, preset.Image.Quality, cancellationToken);
            // The name is the original file's name without its extension, even for a picture, and
            // Merge uses it as the bookmark title.
            inputs.Add(new PdfMergeInput(pdf, Path.GetFileNameWithoutExtension(path)));
        }
        var merged = Path.Combine(workDirectory, $"merged-{Guid.NewGuid():N}.pdf");
        Merge(inputs, merged, preset.Pdf, progress, cancellationToken);
        await Finish(merged, preset.Pdf, workDirectory, cancellationToken);
        File.Move(merged, outputPath, overwrite: true);
        // Merge reports at most 0.9, so completion is reported only after finishing and the move.
        progress?.Report(1);
    }, cancellationToken);

    /// <summary>Opens a PDF through PDFsharp; a file it cannot parse is read again from its repaired bytes.</summary>
    public static PdfDocument Open(string path, PdfDocumentOpenMode mode, CancellationToken cancellationToken = default)
        => Open(path, mode, out _, cancellationToken);

    /// <param name="source">The repaired bytes the document was read from, or null when the file read as it is.</param>
    public static PdfDocument Open(string path, PdfDocumentOpenMode mode, out byte[]? source, CancellationToken cancellationToken = default)
    {
        source = null;
        try
        {
            return PdfReader.Open(path, mode);
        }
        catch (Exception e) when (IsPassword(e))
        {
            throw PdfDocumentReader.PasswordProtected();
        }
        catch (Exception e) when (e is PdfReaderException or InvalidOperationException or FormatException or ArgumentException)
        {
            var repaired = PdfRepair.Repair(File.ReadAllBytes(path), cancellationToken);
            // When repair yields nothing, the original exception is rethrown unchanged.
            if (repaired is null) throw;
            source = repaired;
            // A failure on the repaired bytes is not caught here and reaches the caller.
            return PdfReader.Open(new MemoryStream(repaired), mode);
        }
    }

    /// <summary>
    /// A password is recognised only by the word in the exception's message, compared without
    /// regard to case.
    /// </summary>
    private static bool IsPassword(Exception e) =>
        e is PdfReaderException && e.Message.Contains("password", StringComparison.OrdinalIgnoreCase);

    /// <summary>Opens a PDF to be changed and saved back.</summary>
    public static PdfDocument OpenForChanges(string path, CancellationToken cancellationToken = default)
        => Open(path, PdfDocumentOpenMode.Modify, cancellationToken);

    /// <summary>Copies a PDF to where it is changed: a copy the user may write, whatever the original's attributes.</summary>
    public static void CopyWritable(string input, string output)
    {
        // The ReadOnly flag is cleared on the copy, leaving its other attributes as they are, so
        // the copy can be saved over later.
        File.Copy(input, output, overwrite: true);
        var attributes = File.GetAttributes(output);
        if (attributes.HasFlag(FileAttributes.ReadOnly))
            File.SetAttributes(output, attributes & ~FileAttributes.ReadOnly);
    }

    /// <summary>A copy of the source with only the pages of <paramref name="group"/>, turned by <paramref name="degrees"/>.</summary>
    internal static void Keep(string input, string output, IReadOnlyList<int> group, int degrees, CancellationToken cancellationToken)
    {
        CopyWritable(input, output);
        using (var document = OpenForChanges(output, cancellationToken))
        {
            // A set ignores order and duplicates in the group, so kept pages always stay in their
            // document order.
            var keep = group.ToHashSet();
            // Pages are removed from the end so the indices still to test keep pointing at the
            // same pages.
            for (var i = document.PageCount - 1; i >= 0; i--)
                if (!keep.Contains(i))
                    document.Pages.RemoveAt(i);
            if (degrees != 0)
                foreach (PdfPage page in document.Pages)
                    page.Rotate = (((page.Rotate + degrees) % 360) + 360) % 360;
            document.Save(output);
        }
    }

    /// <summary>
    /// Any other rotation gives 0, which skips turning pages in Keep.
    /// </summary>
    private static int Degrees(PdfRotation rotation) => rotation switch
    {
        PdfRotation.Rotate90 => 90,
        PdfRotation.Rotate180 => 180,
        PdfRotation.Rotate270 => 270,
        _ => 0,
    };

    /// <summary>Compression, metadata removal and finishing, in that order, on a written PDF.</summary>
    private static async Task Finish(string path, PdfOptions options, string work, CancellationToken cancellationToken)
    {
        // Ghostscript is used only when compression is asked for, the option selects it and the
        // program is found; otherwise compression falls to PDFsharp below.
        if (options.Compression != PdfCompression.None && options.CompressWithGhostscript
            && EngineEnvironment.SystemProgram("gs", "gswin64c.exe") is { } ghostscript)
        {
            await Ghostscript(ghostscript, path, options.Compression, work, cancellationToken);
        }
        else if (options.Compression != PdfCompression.None || options.RemoveMetadata)
        {
            using (var document = OpenForChanges(path, cancellationToken))
            {
                if (options.Compression != PdfCompression.None)
                    PdfCompressor.Compress(document, options.Compression, !options.RemoveMetadata, cancellationToken);
                if (options.RemoveMetadata)
                {
                    // This drops the catalog's XMP reference and empties the document information
                    // dictionary.
                    document.Internals.Catalog.Elements.Remove("/Metadata");
                    document.Info.Elements.Clear();
                }
                // The changes go to a sibling ".small" file, so the original stays intact until
                // the sizes are compared.
                document.Save(path + ".small");
            }
            // The smaller copy wins; a file that only grew stays as it was.
            if (options.RemoveMetadata || new FileInfo(path + ".small").Length < new FileInfo(path).Length)
                File.Move(path + ".small", path, overwrite: true);
            else
                File.Delete(path + ".small");
        }
        // Finishing runs last, on whichever file survived the size comparison.
        if (options.FinishesPdf)
            PdfFinishing.Finish(path, options, cancellationToken);
    }

    /// <summary>Recompresses through Ghostscript's pdfwrite, which also re-encodes fonts and content.</summary>
    private static async Task Ghostscript(string ghostscript, string path, PdfCompression level, string work, CancellationToken cancellationToken)
    {
        // Strong maps to /screen and Light to /printer; every other level uses /ebook.
        var settings = level switch
        {
            PdfCompression.Strong => "/screen",
            PdfCompression.Light => "/printer",
            _ => "/ebook",
        };
        var output = Path.Combine(work, $"gs-{Guid.NewGuid():N}.pdf");
        // Ghostscript runs with a 30-minute limit, and its output goes to a GUID-named file in the
        // work folder.
        var result = await ProcessRunner.RunAsync(ghostscript,
            ["-sDEVICE=pdfwrite", "-dCompatibilityLevel=1.5", $"-dPDFSETTINGS={settings}", "-dNOPAUSE", "-dBATCH",
             "-dQUIET", "-dSAFER", $"-sOutputFile={output}", path],
            TimeSpan.FromMinutes(30), cancellationToken, work);
        // A non-zero exit or a missing output file raises an error that carries Ghostscript's
        // standard error.
        if (result.ExitCode != 0 || !File.Exists(output))
            throw new InvalidOperationException($"Ghostscript failed (exit {result.ExitCode}). {result.StandardError.Trim()}");
        // As in the PDFsharp branch, the new file replaces the original only when it is strictly
        // smaller.
        if (new FileInfo(output).Length < new FileInfo(path).Length)
            File.Move(output, path, overwrite: true);
        else
            File.Delete(output);
    }

    /// <summary>
    /// One page per frame of the picture: the frame's own size, or the chosen paper (turned to the
    /// picture's orientation) with the picture fitted inside its margin. A CMYK frame stays CMYK.
    /// </summary>
    internal static void WritePictures(string input, string output, PdfOptions options, int quality, CancellationToken cancellationToken)
    {
        // Every frame is loaded, so a multi-frame GIF or TIFF gives one page per frame.
        using var frames = new MagickImageCollection(input);
        using var document = new PdfDocument();
        foreach (var frame in frames)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var density = frame.Density.ChangeUnits(DensityUnit.PixelsPerInch);
            // A density of 1 or less counts as unset and falls back to 96 dpi, and a missing
            // vertical density follows the horizontal one; a 1920 px frame at 96 dpi gives 1920 ×
            // 72 / 96 = 1440 pt.
            var dpi = density.X > 1 ? density.X : 96;
            var (width, height) = (frame.Width * 72 / dpi, frame.Height * 72 / (density.Y > 1 ? density.Y : dpi));
            var page = document.AddPage();
            var box = new XRect(0, 0, width, height);
            if (options.PageSize is PdfPageSize.A4)
            {
                // These are A4 sizes in points, turned to landscape when the picture is wider than
                // tall.
                var (paperWidth, paperHeight) = width > height ? (841.89, 595.28) : (595.28, 841.89);
                // Millimetres are converted to points, so 10 mm becomes 28.35 pt, and the margin
                // is capped at a quarter of the shorter paper side, 148.8 pt on A4.
                var margin = Math.Clamp(options.MarginMm * 72 / 25.4, 0, Math.Min(paperWidth, paperHeight) / 4);
                // The smaller ratio fits both sides and may enlarge a small picture: 1440 × 810 pt
                // on landscape A4 with a 28.35 pt margin gives min(785.2 / 1440, 538.6 / 810) ≈
                // 0.545, a 785 × 442 pt box centred 76.8 pt from the top.
                var scale = Math.Min((paperWidth - 2 * margin) / width, (paperHeight - 2 * margin) / height);
                box = new XRect((paperWidth - width * scale) / 2, (paperHeight - height * scale) / 2, width * scale, height * scale);
                (width, height) = (paperWidth, paperHeight);
            }
            page.Width = XUnit.FromPoint(width);
            page.Height = XUnit.FromPoint(height);
            frame.AutoOrient();
            // CmykPictures places a kept CMYK frame itself and is told whether the source was a
            // JPEG.
            if (CmykPictures.Keeps(frame))
            {
                CmykPictures.Place(document, page, frame, frame.Format is MagickFormat.Jpeg or MagickFormat.Jpg,
                    (uint)Math.Clamp(quality, 1, 100), box);
                continue;
            }
            using var stream = new MemoryStream();
            // A single-frame JPEG is embedded from the file's own bytes without re-encoding; every
            // other frame is encoded as PNG.
            if (frame.Format is MagickFormat.Jpeg or MagickFormat.Jpg && frames.Count == 1)
                stream.Write(File.ReadAllBytes(input));
            else
                PdfPictures.WritePng(frame, stream);
            // The stream is rewound so XImage reads it from the start.
            stream.Position = 0;
            using var picture = XImage.FromStream(stream);
            using var graphics = XGraphics.FromPdfPage(page);
            graphics.DrawImage(picture, box);
        }
        document.Save(output);
    }

    /// <summary>
    /// Joins the inputs' pages into one PDF in order, carrying their outlines, links, named
    /// destinations and form fields; with <see cref="PdfOptions.NormalizeMergePaper"/> every page
    /// is fitted onto one paper.
    /// </summary>
    internal static void Merge(IReadOnlyList<PdfMergeInput> inputs, string outputPath, PdfOptions options,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        if (inputs.Count == 0)
            throw new InvalidOperationException("There is nothing to merge.");
        using var output = new PdfDocument();
        // The structure and the fitter share these limits.
        var limits = new PdfMergeStructure.Limits();
        var structure = new PdfMergeStructure(output, limits);
        var fitter = options.NormalizeMergePaper ? new PdfMergePaperFitter(output, limits.Paper, limits.AppearanceLength) : null;
        var paper = new PdfMergePaper(options.MergePaper, options.MergeOrientation);
        (double Width, double Height)? target = null;
        var done = 0;
        foreach (var input in inputs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            using var source = Open(input.PdfPath, PdfDocumentOpenMode.Import, cancellationToken);
            // The annotations are collected before any of this source's pages are added.
            fitter?.CollectAnnotations(source);
            var pages = new Dictionary<PdfObjectID, PdfPage>();
            var transforms = fitter is null ? null : new Dictionary<PdfObjectID, PdfMergePaperFitter.Transform>();
            PdfPage? first = null;
            foreach (var page in source.Pages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var added = output.AddPage(page);
                first ??= added;
                // Each source page's object id maps to its copy, so Carry can point outlines,
                // links and destinations at the new pages.
                pages[page.Reference!.ObjectID] = added;
                if (fitter is null) continue;
                var geometry = fitter.Snapshot(page);
                target ??= PdfMergePaperFitter.Target(geometry, paper);
                var transform = PdfMergePaperFitter.Fit(geometry, target.Value);
                fitter.Normalize(page, added, transform);
                fitter.Annotations(page, added, transform);
                // The transform is recorded per source page so Carry can move carried positions
                // the same way as the page.
                transforms![page.Reference.ObjectID] = transform;
            }
            structure.Carry(source, pages, cancellationToken,
                options.SourceBookmarks ? input.SourceName : null, first, transforms);
            // Inputs share 90% of progress, so three inputs report 0.3, 0.6 and 0.9.
            progress?.Report(0.9 * ++done / inputs.Count);
        }
        // The carried structure is written once, after every input has been added and before
        // saving.
        structure.Write(cancellationToken);
        output.Save(outputPath);
    }
}
