using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Pelritor.Engines.Pdf;

/// <summary>
/// Puts <see cref="Pelritor.Core.Presets.PdfOptions.PagesPerSheet"/> pages of the PDF on
/// every page of a new PDF, each scaled to fit its cell and centered.
/// </summary>
/// <remarks>
/// <para>
/// Pages are drawn as PDFsharp forms, so they stay vector. A page is turned a quarter
/// when that lets it print bigger in its cell. Set
/// <see cref="Pelritor.Core.Presets.PdfOptions.SheetBorders"/> to frame each page.
/// </para>
/// </remarks>
internal static class PdfSheets
{
    private const double PointsPerMm = 72 / 25.4;

    /// <summary>The grid for <paramref name="pages"/> cells: as square as it gets, longer side on the long axis.</summary>
    internal static (int Columns, int Rows) Grid(int pages, bool landscape)
    {
        var rows = (int)Math.Sqrt(pages);
        while (pages % rows != 0)
            rows--;

        var columns = pages / rows;
        return landscape ? (columns, rows) : (rows, columns);
    }

    /// <summary>The part of a page that prints (its <c>CropBox</c>, normalised to <paramref name="media"/>' origin) at its effective rotation.</summary>
    internal static ShownPage Shown(PdfRectangle media, PdfRectangle crop, int rotate)
    {
        var width = media.Width;

        var height = media.Height;

        // A CropBox should lie within the MediaBox, but some exporters don't care.
        var left = Math.Clamp(crop.X1 - media.X1, 0, width);

        var right = Math.Clamp(crop.X2 - media.X1, 0, width);

        var bottom = Math.Clamp(crop.Y1 - media.Y1, 0, height);

        var top = Math.Clamp(crop.Y2 - media.Y1, 0, height);

        if (right <= left || top <= bottom)
        {
            right = width;
            top = height;
            bottom = 0;
            left = 0;
        }

        return (((rotate % 360) + 360) % 360) switch
        {
            90 => new(height, width, new(bottom, left, top - bottom, right - left)),
            180 => new(width, height, new(width - right, bottom, right - left, top - bottom)),
            270 => new(height, width, new(height - top, width - right, top - bottom, right - left)),
            _ => new(width, height, new(left, height - top, right - left, top - bottom)),
        };
    }

    private static ShownPage Shown(PdfPage page) => Shown(page.MediaBox, page.EffectiveCropBoxReadOnly, page.Rotate);

    /// <summary>The output sheet for the first page; with no orientation chosen, the orientation that lets it print bigger.</summary>
    internal static XSize SheetSize(Core.Presets.PdfOptions options, int pages, ShownPage first)
    {
        var (width, height) = options.SheetPaper switch
        {
            Core.Presets.PdfSheetPaper.Letter => (612, 792),
            Core.Presets.PdfSheetPaper.A3 => (841.89, 1190.55),
            Core.Presets.PdfSheetPaper.Source => (first.Visible.Width, first.Visible.Height),
            _ => (595.28, 841.89),
        };

        var portrait = new XSize(Math.Min(width, height), Math.Max(width, height));

        var landscape = new XSize(portrait.Height, portrait.Width);

        return options.SheetOrientation switch
        {
            Core.Presets.PdfSheetOrientation.Portrait => portrait,
            Core.Presets.PdfSheetOrientation.Landscape => landscape,
            _ =>
                Fit(first.Visible.Size, Cells(landscape, options, pages)[0].Size) >
                    Fit(first.Visible.Size, Cells(portrait, options, pages)[0].Size) ? landscape : portrait,
        };
    }

    private static double Fit(XSize page, XSize cell) => Math.Min(cell.Width / page.Width, cell.Height / page.Height);

    /// <summary>The cell rectangles of a sheet, left to right by default; vertical ones fill column by column.</summary>
    internal static IReadOnlyList<XRect> Cells(XSize sheet, Core.Presets.PdfOptions options, int pages)
    {
        var (columns, rows) = Grid(pages, sheet.Width > sheet.Height);

        var margin = Math.Clamp(options.SheetMarginMm * PointsPerMm, 0, Math.Min(sheet.Width, sheet.Height) / 4);

        var capacity = new XSize(sheet.Width - (2 * margin), sheet.Height - (2 * margin));

        var gap = Math.Clamp(options.SheetGapMm * PointsPerMm, 0, Math.Min(capacity.Width / columns, capacity.Height / rows) / 2);

        var cell = new XSize((capacity.Width - ((columns - 1) * gap)) / columns, (capacity.Height - ((rows - 1) * gap)) / rows);

        return [.. Enumerable.Range(0, pages).Select(k =>
        {
            var (column, row) = options.SheetOrder == Core.Presets.PdfSheetOrder.Vertical
                ? (k / rows, k % rows) : (k % columns, k / columns);

            return new XRect(margin + (column * (cell.Width + gap)), margin + (row * (cell.Height + gap)), cell.Width, cell.Height);
        })];
    }

    internal static void Write(
        string input,
        string output,
        Core.Presets.PdfOptions options,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        List<(int Page, ShownPage Shown)> pages;

        byte[]? source;

        using (var document = PdfSharpConverter.Open(input, PdfDocumentOpenMode.Import, out source, cancellationToken))
            pages = Core.Conversion.PageRange.Parse(options.PageRange, document.PageCount).Select(i => (i, Shown(document.Pages[i])))
                .ToList();

        if (pages.Count == 0)
            throw new InvalidOperationException("The PDF has no pages in the chosen range.");

        var per = Math.Clamp(options.PagesPerSheet, 2, 16);

        var sheetSize = SheetSize(options, per, pages[0].Shown);

        var cells = Cells(sheetSize, options, per);

        var form = source is null ? XPdfForm.FromFile(input) : XPdfForm.FromStream(new MemoryStream(source));

        try
        {
            using var destination = new PdfDocument();

            for (var start = 0; start < pages.Count; start += per)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var sheet = destination.AddPage();

                sheet.Width = XUnit.FromPoint(sheetSize.Width);

                sheet.Height = XUnit.FromPoint(sheetSize.Height);

                using (var gfx = XGraphics.FromPdfPage(sheet))
                    for (var k = 0; k < per && start + k < pages.Count; k++)
                    {
                        form.PageIndex = pages[start + k].Page;

                        Draw(gfx, form, pages[start + k].Shown, cells[k], options.SheetBorders);
                    }

                progress?.Report(Math.Min(1, (double)(start + per) / pages.Count));
            }

            destination.Save(output);
        }
        finally
            { form.Dispose(); }
    }

    private static void Draw(XGraphics gfx, XPdfForm form, ShownPage page, XRect cell, bool border)
    {
        var visible = page.Visible;

        var rotated = Fit(new(visible.Height, visible.Width), cell.Size) > (Fit(visible.Size, cell.Size) * 1.001);

        var state = gfx.Save();

        gfx.TranslateTransform(cell.X + (cell.Width / 2), cell.Y + (cell.Height / 2));

        if (rotated)
            gfx.RotateTransform(-90);

        var size = rotated ? new XSize(cell.Height, cell.Width) : cell.Size;

        var scale = Fit(visible.Size, size);

        var rect = new XRect(-visible.Width * scale / 2, -visible.Height * scale / 2, visible.Width * scale, visible.Height * scale);

        var clip = gfx.Save();

        gfx.IntersectClip(rect);

        var (imageWidth, imageHeight) = (form.PointWidth * scale, form.PointHeight * scale);

        gfx.DrawImage(
            form,
            rect.X - (visible.X * scale),
            rect.Y - (visible.Y * scale) + (page.Height * scale) - imageHeight,
            imageWidth,
            imageHeight);

        gfx.Restore(clip);

        if (border)
            gfx.DrawRectangle(new XPen(XColors.Gray, 0.5), rect);

        gfx.Restore(state);
    }
}

/// <summary>A page as it prints: its size after rotation and its visible area.</summary>
internal readonly record struct ShownPage(double Width, double Height, XRect Visible);
