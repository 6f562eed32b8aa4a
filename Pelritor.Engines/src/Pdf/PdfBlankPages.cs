/*
 * Remove tests every page with IsBlank, deletes the blank ones from last to first, saves to a
 * hidden work file beside the original, then moves that file over the original and returns how
 * many pages went. IsBlank keeps any page with annotations and otherwise parses its content, which
 * Paints searches recursively for an operator in Paint.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace Pelritor.Engines.Pdf;

/// <summary>
/// Removes pages that draw nothing and carry no annotations.
/// </summary>
internal static class PdfBlankPages
{
    public static int Remove(string path)
    {
        string file = Path.GetFullPath(path);
        // The work file sits in the same folder as the original, with a dot prefix and a fresh
        // GUID so it cannot clash with an existing file.
        string work = Path.Combine(Path.GetDirectoryName(file)!,
            $".{Path.GetFileNameWithoutExtension(path)}-{Guid.NewGuid():N}.pdf");

        try
        {
            int removed;
            using (PdfDocument document = PdfReader.Open(file, PdfDocumentOpenMode.Modify))
            {
                List<int> blanks = [..Enumerable.Range(0, document.PageCount)
                    .Where(i => IsBlank(document.Pages[i]))];
                // With no blank page, or with every page blank, nothing is saved, the file is left
                // as it is and 0 is returned.
                if (blanks.Count == 0 || blanks.Count == document.PageCount) return 0;

                // Removing in descending order keeps the indices still to remove valid: dropping
                // page 5 before page 2 leaves page 2 where it was.
                for (int i = blanks.Count - 1; i >= 0; i--)
                    document.Pages.RemoveAt(blanks[i]);
                removed = blanks.Count;
                document.Save(work);
            }
            // The move comes after the using block, once the document opened from this path has
            // been disposed.
            File.Move(work, file, overwrite: true);
            return removed;
        }
        finally
        {
            // This clears a work file left by a failure; after a successful move none remains, and
            // delete errors are swallowed so cleanup cannot replace the result or the exception.
            try { File.Delete(work); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    // Only pages without painting operators and annotations are removed.
    internal static bool IsBlank(PdfPage page)
    {
        if (page.Elements.GetArray("/Annots") is { Elements.Count: > 0 })
            return false;
        try
        {
            PdfContentNesting.Check(page);
            return !Paints(ContentReader.ReadContent(page));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A page whose content cannot be checked or parsed counts as not blank and is kept;
            // cancellation still propagates.
            return false;
        }
    }

    private static bool Paints(CSequence content)
    {
        foreach (CObject item in content)
        {
            // State-only operators such as "rg" or "cm" are not in Paint, so a page holding only
            // those counts as blank.
            if (item is COperator op && Paint.Contains(op.OpCode.OpCodeName))
                return true;
            if (item is CSequence nested && Paints(nested))
                return true;
        }
        return false;
    }

    // Operators that count as painting.
    private static readonly HashSet<OpCodeName> Paint =
    [
        OpCodeName.Tj, OpCodeName.TJ, OpCodeName.QuoteSingle, OpCodeName.QuoteDouble,
        OpCodeName.S, OpCodeName.s, OpCodeName.f, OpCodeName.F, OpCodeName.fx,
        OpCodeName.B, OpCodeName.b, OpCodeName.Bx, OpCodeName.bx,
        OpCodeName.Do, OpCodeName.BI, OpCodeName.sh,
    ];
}
