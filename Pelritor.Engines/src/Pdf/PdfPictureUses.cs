/*
 * Measures the largest physical size, in inches, at which each image XObject in a PDF is drawn.
 * Find walks every page's content stream with a stack of scale-and-shear matrices. It descends
 * into form XObjects and into annotation appearance streams, and records each image's transformed
 * size in shared per-instance sets. Images that are listed but never traced, or whose drawing
 * could not be followed, are then given the largest size the biggest page allows. A second class
 * reads annotation /F flags and checks the page tree with depth and node limits.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;

namespace Pelritor.Engines.Pdf;

/// <summary>
/// The largest width and height, in inches, at which a picture is shown on the pages
/// that use it.
/// </summary>
internal readonly record struct PictureUse(double WidthInches, double HeightInches);

/// <summary>
/// Finds every image a page shows and the space each occupies. Occurrences are found in
/// content streams (walked through nested forms and their matrices) and in the appearance
/// streams of annotations, which paint with a matrix that stretches the form's BBox onto
/// the annotation's /Rect. An image whose drawing could not be followed is marked unsure
/// and is assumed shown as large as the page allows.
/// </summary>
internal sealed class PdfPictureUses
{
    private const double PointsPerInch = 72;
    private const int MaxDepth = 12;
    private const int MaxForms = 20_000;

    /// <summary>
    /// Counts forms entered across the whole document, not per page, so MaxForms is one budget
    /// shared by all pages and annotations.
    /// </summary>
    private int _forms;

    /// <summary>Every distinct image that a page draws, with its largest use in inches.</summary>
    public static IReadOnlyList<(PdfDictionary Image, PictureUse Use)> Find(PdfDocument document)
    {
        PdfPictureUses walk = new();
        double pageWidth = 0, pageHeight = 0;
        foreach (PdfPage page in document.Pages)
        {
            // Width and height are maximised separately, so they may come from different pages.
            pageWidth = Math.Max(pageWidth, page.Width.Point);
            pageHeight = Math.Max(pageHeight, page.Height.Point);
            PdfDictionary? resources = page.Elements.GetDictionary("/Resources");
            walk.Collect(resources);
            CSequence? content = null;
            try
            {
                PdfContentNesting.Check(page);
                content = ContentReader.ReadContent(page);
            }
            // Nested too deep, or a content stream that will not read: the page's images
            // stay found but are marked unsure.
            catch (Exception ex) when (ex is not OperationCanceledException) { walk.Unsure(resources); }
            if (content != null)
                walk.Walk(content, page.Elements.GetDictionary("/Resources"), Matrix.Identity, 0);
            walk.WalkAnnotations(page);
        }
        // The floor of one point avoids dividing by zero on zero-size pages; a 612×792-point page
        // gives 8.5×11 inches.
        double pageWidthIn = Math.Max(pageWidth, 1) / PointsPerInch;
        double pageHeightIn = Math.Max(pageHeight, 1) / PointsPerInch;
        List<(PdfDictionary, PictureUse)> result = [];
        foreach (PdfDictionary image in walk._found)
        {
            // A zero or negative pixel count becomes 1, which keeps the resolution and the claimed
            // size finite.
            int pixelsWide = Math.Max(1, image.Elements.GetInteger("/Width"));
            int pixelsHigh = Math.Max(1, image.Elements.GetInteger("/Height"));
            // The lowest resolution at which the picture still fits on the largest page,
            // in either orientation.
            double lastPlacement = Math.Min(
                Math.Max(pixelsWide / pageWidthIn, pixelsHigh / pageHeightIn),
                Math.Max(pixelsWide / pageHeightIn, pixelsHigh / pageWidthIn));
            (double Width, double Height) use = walk._drawn.TryGetValue(image, out (double, double) known)
                ? known : (0, 0);
            // A picture never traced to a drawing, or one whose drawing could not be
            // followed, claims the largest size the page allows.
            if (!walk._drawn.ContainsKey(image) || walk._unsure.Contains(image))
                use = (Math.Max(use.Width, pixelsWide / lastPlacement),
                    Math.Max(use.Height, pixelsHigh / lastPlacement));
            // For a 3000×2000-pixel image and an 8.5×11-inch largest page, lastPlacement is
            // min(max(352.9, 181.8), max(272.7, 235.3)) = 272.7 pixels per inch, so an untraced or
            // unsure image claims 11×7.33 inches, merged by maximum with any traced size.
            result.Add((image, new PictureUse(use.Width, use.Height)));
        }
        return result;
    }

    /// <summary>
    /// Adds every image XObject with a stream listed in the resources to _found, whether or not any
    /// content draws it, so listed-but-undrawn images still get a size.
    /// </summary>
    private void Collect(PdfDictionary? resources)
    {
        PdfDictionary? xObjects = resources?.Elements.GetDictionary("/XObject");
        if (xObjects == null)
            return;
        foreach (string key in xObjects.Elements.Keys)
        {
            if (PdfCompressor.Resolve(xObjects.Elements[key]) is PdfDictionary xObject
                && xObject.Stream != null
                && xObject.Elements.GetName("/Subtype") == "/Image")
                _found.Add(xObject);
        }
    }

    /// <summary>
    /// Marks every resolved XObject in the resources as unsure, images and forms alike; only images
    /// matter later because Find reports only what is in _found.
    /// </summary>
    private void Unsure(PdfDictionary? resources)
    {
        PdfDictionary? xObjects = resources?.Elements.GetDictionary("/XObject");
        if (xObjects == null)
            return;
        foreach (string key in xObjects.Elements.Keys)
        {
            if (PdfCompressor.Resolve(xObjects.Elements[key]) is PdfDictionary xObject)
                _unsure.Add(xObject);
        }
    }

    /// <summary>
    /// Tracks the current matrix through q/Q and cm, and hands each Do to Draw with the matrix in
    /// force at that point.
    /// </summary>
    private void Walk(CSequence content, PdfDictionary? resources, Matrix start, int depth)
    {
        Stack<Matrix> saved = new();
        Matrix ctm = start;
        foreach (CObject item in content)
        {
            if (item is not COperator op)
                continue;
            switch (op.OpCode.OpCodeName)
            {
                case OpCodeName.q:
                    saved.Push(ctm);
                    break;
                case OpCodeName.Q:
                    // An unmatched Q is ignored rather than failing, so the matrix stays as it
                    // was.
                    if (saved.Count > 0)
                        ctm = saved.Pop();
                    break;
                // Only the first four operands are kept because translation never changes a size;
                // cm with another operand count is skipped.
                case OpCodeName.cm when op.Operands.Count == 6:
                    // cm multiplies onto the existing matrix, so the new matrix is the operands
                    // applied first and then the old CTM.
                    ctm = new Matrix(Number(op.Operands[0]), Number(op.Operands[1]),
                        Number(op.Operands[2]), Number(op.Operands[3])).Then(ctm);
                    break;
                case OpCodeName.Do when op.Operands.Count == 1 && op.Operands[0] is CName name:
                    Draw(name.Name, resources, ctm, depth);
                    break;
            }
        }
    }

    /// <summary>
    /// Resolves the name in the current resources; a missing entry, a non-dictionary or a
    /// streamless XObject draws nothing.
    /// </summary>
    private void Draw(string name, PdfDictionary? resources, Matrix ctm, int depth)
    {
        PdfDictionary? xObjects = resources?.Elements.GetDictionary("/XObject");
        if (xObjects == null
            || PdfCompressor.Resolve(xObjects.Elements[name]) is not PdfDictionary xObject
            || xObject.Stream == null)
            return;
        switch (xObject.Elements.GetName("/Subtype"))
        {
            case "/Image":
                // An image fills the unit square, so its drawn size is the length of the
                // transformed unit vectors; cm 200 0 0 100 gives 2.78×1.39 inches, and the rotated
                // 0 100 -100 0 gives 1.39×1.39.
                double width = Math.Sqrt(ctm.ScaleX * ctm.ScaleX + ctm.ShearY * ctm.ShearY) / PointsPerInch;
                double height = Math.Sqrt(ctm.ShearX * ctm.ShearX + ctm.ScaleY * ctm.ScaleY) / PointsPerInch;
                _found.Add(xObject);
                // Width and height keep their own maximum across every use of the same image.
                _drawn[xObject] = _drawn.TryGetValue(xObject, out (double Width, double Height) known)
                    ? (Math.Max(known.Width, width), Math.Max(known.Height, height))
                    : (width, height);
                break;
            case "/Form":
                WalkForm(xObject, resources, ctm, depth + 1);
                break;
        }
    }

    /// <summary>
    /// Once the depth or form budget is exceeded, the form's images are marked unsure instead of
    /// walked; a form without /Resources uses its parent's.
    /// </summary>
    private void WalkForm(PdfDictionary form, PdfDictionary? inherited, Matrix parent, int depth)
    {
        if (depth > MaxDepth || ++_forms > MaxForms)
        {
            Unsure(form.Elements.GetDictionary("/Resources") ?? inherited);
            return;
        }
        PdfDictionary? resources = form.Elements.GetDictionary("/Resources") ?? inherited;
        // Collecting before reading the content keeps the form's images found even if its stream
        // then fails to parse.
        Collect(resources);
        CSequence content;
        try
        {
            content = ContentReader.ReadContent(PdfContentNesting.Checked(form.Stream.UnfilteredValue));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Unsure(resources);
            return;
        }
        // The form's own /Matrix applies inside the parent's matrix.
        Walk(content, resources, FormMatrix(form).Then(parent), depth);
    }

    /// <summary>
    /// Only annotations with an /AP and a four-number /Rect are walked. Each of /N, /R and /D is
    /// either one appearance stream or a dictionary of state streams, and every one is walked.
    /// </summary>
    private void WalkAnnotations(PdfPage page)
    {
        PdfArray? annotations = page.Elements.GetArray("/Annots");
        if (annotations == null)
            return;
        foreach (PdfItem item in annotations.Elements)
        {
            if (PdfCompressor.Resolve(item) is not PdfDictionary annotation)
                continue;
            PdfDictionary? appearances = annotation.Elements.GetDictionary("/AP");
            if (appearances == null)
                continue;
            PdfArray? rect = annotation.Elements.GetArray("/Rect");
            if (rect?.Elements is not { Count: 4 })
                continue;
            double width = Math.Abs(rect.Elements.GetReal(2) - rect.Elements.GetReal(0));
            double height = Math.Abs(rect.Elements.GetReal(3) - rect.Elements.GetReal(1));
            foreach (string key in new[] { "/N", "/R", "/D" })
            {
                if (PdfCompressor.Resolve(appearances.Elements[key]) is not PdfDictionary appearance)
                    continue;
                if (appearance.Stream != null)
                {
                    WalkAppearance(appearance, page, width, height);
                    continue;
                }
                foreach (string state in appearance.Elements.Keys)
                {
                    if (PdfCompressor.Resolve(appearance.Elements[state]) is PdfDictionary stateForm
                        && stateForm.Stream != null)
                        WalkAppearance(stateForm, page, width, height);
                }
            }
        }
    }

    /// <summary>
    /// The BBox extent after the form matrix is |a|w+|c|h by |b|w+|d|h. The fit matrix stretches
    /// that extent onto the annotation rectangle: a 100×50 BBox under an identity matrix on a
    /// 200×100 Rect gives a fit of (2,0,0,2). A missing or degenerate BBox leaves the fit as
    /// identity.
    /// </summary>
    private void WalkAppearance(PdfDictionary form, PdfPage page, double rectWidth, double rectHeight)
    {
        Matrix matrix = FormMatrix(form);
        double boxWidth = 0, boxHeight = 0;
        PdfArray? box = form.Elements.GetArray("/BBox");
        if (box?.Elements is { Count: 4 })
        {
            double width = Math.Abs(box.Elements.GetReal(2) - box.Elements.GetReal(0));
            double height = Math.Abs(box.Elements.GetReal(3) - box.Elements.GetReal(1));
            boxWidth = Math.Abs(matrix.ScaleX) * width + Math.Abs(matrix.ShearX) * height;
            boxHeight = Math.Abs(matrix.ShearY) * width + Math.Abs(matrix.ScaleY) * height;
        }
        Matrix fit = boxWidth > 0 && boxHeight > 0
            ? new Matrix(rectWidth / boxWidth, 0, 0, rectHeight / boxHeight)
            : Matrix.Identity;
        // WalkForm applies the form matrix again before the fit, and the page resources serve as
        // the fallback when the appearance form has none.
        WalkForm(form, page.Elements.GetDictionary("/Resources"), fit, 1);
    }

    /// <summary>
    /// A /Matrix without exactly six entries is treated as identity.
    /// </summary>
    private static Matrix FormMatrix(PdfDictionary form)
    {
        PdfArray? matrix = form.Elements.GetArray("/Matrix");
        return matrix?.Elements is { Count: 6 }
            ? new Matrix(matrix.Elements.GetReal(0), matrix.Elements.GetReal(1),
                matrix.Elements.GetReal(2), matrix.Elements.GetReal(3))
            : Matrix.Identity;
    }

    /// <summary>
    /// Any operand that is not an integer or real reads as 0.
    /// </summary>
    private static double Number(CObject item) => item switch
    {
        CInteger integer => integer.Value,
        CReal real => real.Value,
        _ => 0,
    };

    /// <summary>
    /// Keys compare by reference, so the same object reached from several pages is counted once,
    /// while equal copies stay separate.
    /// </summary>
    private readonly Dictionary<PdfDictionary, (double Width, double Height)> _drawn = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<PdfDictionary> _found = new(ReferenceEqualityComparer.Instance);
    private readonly HashSet<PdfDictionary> _unsure = new(ReferenceEqualityComparer.Instance);

    /// <summary>The scaling and shearing part of a PDF matrix; translation does not change a size.</summary>
    private readonly record struct Matrix(double ScaleX, double ShearY, double ShearX, double ScaleY)
    {
        public static readonly Matrix Identity = new(1, 0, 0, 1);

        /// <summary>
        /// Row-vector product this × outer: this matrix is applied first and outer second, matching
        /// the PDF concatenation order.
        /// </summary>
        public Matrix Then(Matrix outer) => new(
            ScaleX * outer.ScaleX + ShearY * outer.ShearX,
            ScaleX * outer.ShearY + ShearY * outer.ScaleY,
            ShearX * outer.ScaleX + ScaleY * outer.ShearX,
            ShearX * outer.ShearY + ScaleY * outer.ScaleY);
    }
}

/// <summary>
/// Annotation flags that decide whether an annotation is printed and shown, and a
/// bounded check of the page tree.
/// </summary>
internal static class PdfPrintableAnnotations
{
    /// <summary>
    /// Bit positions of the annotation /F flags: bits 1, 2, 3, 6 and 9.
    /// </summary>
    private const int Invisible = 1 << 0;
    private const int Hidden = 1 << 1;
    private const int Print = 1 << 2;
    private const int NoView = 1 << 5;
    private const int ToggleNoView = 1 << 8;

    /// <summary>
    /// A missing /F means no flags (0), and a direct or indirect integer gives its value. Any other
    /// type returns null, so a malformed entry differs from zero.
    /// </summary>
    private static int? Flags(PdfDictionary annotation)
    {
        switch (PdfCompressor.Resolve(annotation.Elements["/F"]))
        {
            case null:
                return 0;
            case PdfInteger i:
                return i.Value;
            case PdfIntegerObject io:
                return io.Value;
            default:
                return null;
        }
    }

    private const int MaxTreeDepth = 64;
    private const int MaxTreeNodes = 100_000;

    /// <summary>
    /// True when the page tree can be walked from the catalog's /Pages without meeting a
    /// node twice, going deeper than <see cref="MaxTreeDepth"/> or visiting more than
    /// <see cref="MaxTreeNodes"/> nodes.
    /// </summary>
    private static bool PageTreeIsSafe(string input)
    {
        using PdfDocument document = PdfReader.Open(input, PdfDocumentOpenMode.Import);
        // Opens the file in import mode and fails when the catalog has no resolvable /Pages
        // dictionary.
        if (PdfCompressor.Resolve(document.Internals.Catalog.Elements["/Pages"]) is not PdfDictionary root)
            return false;
        HashSet<PdfDictionary> visited = new(ReferenceEqualityComparer.Instance);
        Stack<(PdfDictionary Node, int Depth)> stack = [];
        stack.Push((root, 1));
        while (stack.TryPop(out var entry))
        {
            // A node seen twice, whether through a cycle or a shared kid, fails the check, as does
            // a depth beyond 64 (the root counts as 1) or more than 100,000 distinct nodes.
            if (entry.Depth > MaxTreeDepth || !visited.Add(entry.Node) || visited.Count > MaxTreeNodes)
                return false;
            // Kids that do not resolve to dictionaries are skipped rather than failing the check.
            if (PdfCompressor.Resolve(entry.Node.Elements["/Kids"]) is PdfArray kids)
                foreach (PdfItem kid in kids.Elements)
                    if (PdfCompressor.Resolve(kid) is PdfDictionary child)
                        stack.Push((child, entry.Depth + 1));
        }
        return true;
    }
}
