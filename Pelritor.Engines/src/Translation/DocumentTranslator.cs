/*
 * Translates the text of a document's paragraphs in place, so each run keeps its character format.
 * TranslateBookAsync handles the book metadata, then passes the book's content to
 * TranslateDocumentAsync. That method gathers paragraphs with CollectParagraphs, turns each
 * paragraph's runs into write-back slots with CollectSlots, and translates one paragraph at a
 * time. A paragraph with one slot is sent as a plain request. Several slots go through
 * KeyedTranslation together, with a separate request for any slot it leaves null. Results pass
 * through StripSlotMarkers and PreserveWhitespace and are then written back into the model.
 */
using Pelritor.Engines.Ebooks;
using Pelritor.Engines.Hwp.Hwpx;

namespace Pelritor.Engines.Translation;

/// <summary>
/// Translates the text content of documents in place, preserving each paragraph's
/// formatting — one translator for EPUB books and HWP/HWPX documents alike, driven by
/// the shared content model (<see cref="Book"/>, <see cref="HDocument"/>).
/// </summary>
static class DocumentTranslator
{
    /// <summary>Translates a whole EPUB book in place.</summary>
    internal static async Task TranslateBookAsync(
        Book book, string toLang, string? fromLang, ITranslationService service,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        // A blank or whitespace-only title or description is left unchanged instead of being sent
        // to the service.
        if (!string.IsNullOrWhiteSpace(book.Metadata.Title))
            book.Metadata.Title = await service.TranslateTextAsync(
                book.Metadata.Title, toLang, fromLang, cancellationToken);
        if (!string.IsNullOrWhiteSpace(book.Metadata.Description))
            book.Metadata.Description = await service.TranslateTextAsync(
                book.Metadata.Description, toLang, fromLang, cancellationToken);
        // The language is set to the target even when no text was translated, in the form
        // TranslationService.NormalizeLanguage returns.
        book.Metadata.Language = TranslationService.NormalizeLanguage(toLang);

        await TranslateDocumentAsync(book.Document, toLang, fromLang, service,
            progress, cancellationToken);
    }

    /// <summary>Translates an HWP/HWPX document's text in place.</summary>
    internal static async Task TranslateDocumentAsync(
        HDocument document, string toLang, string? fromLang, ITranslationService service,
        IProgress<double>? progress, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(document.Title))
            document.Title = await service.TranslateTextAsync(
                document.Title, toLang, fromLang, cancellationToken);

        // The list is materialised so its count can be tested before any work starts.
        List<HParagraph> paragraphs = CollectParagraphs(document).ToList();
        // Even with nothing to translate, progress still ends at 1.
        if (paragraphs.Count == 0)
        {
            progress?.Report(1);
            return;
        }
        // Paragraphs whose runs are all blank, equations or non-text inlines yield no slots and
        // are dropped here, so they cost no request and do not count toward progress.
        List<(HParagraph Paragraph, List<TextSlot> Slots)> workItems = [];
        foreach (HParagraph paragraph in paragraphs)
        {
            List<TextSlot> slots = CollectSlots(paragraph);
            if (slots.Count > 0)
                workItems.Add((paragraph, slots));
        }
        if (workItems.Count == 0)
        {
            progress?.Report(1);
            return;
        }

        // Progress counts paragraphs, not runs: with 4 work items it reports 0.25, 0.5, 0.75 and
        // 1, then 1 again after the loop.
        int total = workItems.Count, done = 0;
        for (int i = 0; i < workItems.Count; i++)
        {
            // Checked once per paragraph, so paragraphs already written stay translated when
            // cancellation stops the loop.
            cancellationToken.ThrowIfCancellationRequested();
            List<TextSlot> slots = workItems[i].Slots;
            if (slots.Count == 1)
            {
                // A paragraph with a single text run needs no markers.
                string original = slots[0].Text;
                string translated = await service.TranslateTextAsync(
                    original, toLang, fromLang, cancellationToken);
                // Markers are stripped here too, in case the service echoes any back.
                slots[0].SetText(PreserveWhitespace(original, StripSlotMarkers(translated)));
            }
            else
            {
                // All runs of the paragraph go in one keyed call, and the returned list lines up
                // with slots by index.
                IReadOnlyList<string?> translations = await KeyedTranslation.TranslateAsync(
                    slots.Select(s => s.Text).ToList(), toLang, fromLang, service,
                    "", cancellationToken);
                for (int k = 0; k < slots.Count; k++)
                {
                    string original = slots[k].Text;
                    // A null entry means the keyed call gave no result for that run, so the run is
                    // translated alone after trimming its whitespace, and markers are stripped
                    // from the reply.
                    string? translated = translations[k] ??
                        StripSlotMarkers(await service.TranslateTextAsync(
                            original.Trim(), toLang, fromLang, cancellationToken));
                    slots[k].SetText(PreserveWhitespace(original, translated!));
                }
            }
            progress?.Report((double)(++done) / total);
        }
        progress?.Report(1);
    }

    /// <summary>The paragraph's text runs — excluding equations — that get translated.</summary>
    static List<TextSlot> CollectSlots(HParagraph p)
    {
        List<TextSlot> slots = [];
        for (int i = 0; i < p.Inlines.Count; i++)
        {
            switch (p.Inlines[i])
            {
                // Equations derive from HText but are excluded, so their content is never sent,
                // and whitespace-only runs are skipped as well.
                case HText text when text is not HEquation:
                    if (!string.IsNullOrWhiteSpace(text.Text))
                        CollectInlineText(p, i);
                    break;
                // Runs inside a link become slots of the same paragraph and are translated
                // together with the text around it. The link stays in place, and only its content
                // entries are replaced.
                case HLink link:
                    for (int j = 0; j < link.Content.Count; j++)
                    {
                        if (link.Content[j] is HText linked && linked is not HEquation &&
                            !string.IsNullOrWhiteSpace(linked.Text))
                        {
                            // The for loop's j is one variable shared by all iterations, so it is
                            // copied. Without the copy, every setter would write to the index j
                            // holds after the loop.
                            int inner = j;
                            HText orig = linked;
                            // The setter swaps in a new HText carrying the old format, while the
                            // getter keeps reading the run captured here.
                            slots.Add(new TextSlot(
                                () => orig.Text,
                                s => link.Content[inner] = new HText(s, orig.Format),
                                orig.Format));
                        }
                    }
                    break;
            }
        }
        return slots;

        // idx is a parameter, so each setter closes over its own position in Inlines.
        void CollectInlineText(HParagraph p, int idx)
        {
            HText orig = (HText)p.Inlines[idx];
            slots.Add(new TextSlot(
                () => orig.Text,
                s => p.Inlines[idx] = new HText(s, orig.Format),
                orig.Format));
        }
    }

    /// <summary>Removes any <c>&lt;sN&gt;</c> / <c>&lt;/sN&gt;</c> markers a translator echoed back.</summary>
    static string StripSlotMarkers(string text) =>
        System.Text.RegularExpressions.Regex.Replace(text, @"<\/?s\d+>", "");

    /// <summary>A write-back target for one run's text.</summary>
    sealed class TextSlot
    {
        /// <summary>
        /// The get and set delegates let one slot type address both top-level inlines and entries
        /// inside a link's content.
        /// </summary>
        readonly Func<string> get;
        readonly Action<string> set;
        readonly HCharFormat format;

        public TextSlot(Func<string> get, Action<string> set, HCharFormat format)
        {
            this.get = get;
            this.set = set;
            this.format = format;
        }

        public string Text => get();
        public void SetText(string value) => set(value);
        public HCharFormat Format => format;
    }

    /// <summary>Keeps the run's original leading/trailing whitespace around translated text.</summary>
    static string PreserveWhitespace(string original, string translated)
    {
        // For example, an original of "  Hello\n" and a translation of " Bonjour" give "  " +
        // "Bonjour" + "\n". Slots never hold whitespace-only text, so lead and trail never take
        // the same characters.
        string lead = new string(original.TakeWhile(char.IsWhiteSpace).ToArray());
        string trail = new string(original.Reverse().TakeWhile(char.IsWhiteSpace).Reverse().ToArray());
        return lead + translated.Trim() + trail;
    }

    /// <summary>Every text-bearing paragraph of the document: body, headers, footers, notes, and tables.</summary>
    static IEnumerable<HParagraph> CollectParagraphs(HDocument doc)
    {
        // Within each section the order is first-page header, headers, footers, then body, and
        // translation and progress follow that order.
        foreach (HSection sec in doc.Sections)
        {
            // A missing first-page header counts as an empty block list.
            foreach (HParagraph p in CollectBlockParagraphs(sec.FirstPageHeader ?? []))
                yield return p;
            foreach (HHeaderFooter hf in sec.Headers)
                foreach (HParagraph p in CollectBlockParagraphs(hf.Blocks))
                    yield return p;
            foreach (HHeaderFooter hf in sec.Footers)
                foreach (HParagraph p in CollectBlockParagraphs(hf.Blocks))
                    yield return p;
            foreach (HParagraph p in CollectBlockParagraphs(sec.Blocks))
                yield return p;
        }
    }

    private static IEnumerable<HParagraph> CollectBlockParagraphs(IEnumerable<HBlock> blocks)
    {
        foreach (HBlock b in blocks)
        {
            switch (b)
            {
                case HParagraph p:
                    // The paragraph comes before the paragraphs of its notes and text boxes, which
                    // follow in inline order and are searched recursively.
                    yield return p;
                    foreach (HInline inline in p.Inlines)
                    {
                        if (inline is HNote note)
                            foreach (HParagraph np in CollectBlockParagraphs(note.Blocks))
                                yield return np;
                        else if (inline is HTextBox box)
                            foreach (HParagraph bp in CollectBlockParagraphs(box.Blocks))
                                yield return bp;
                    }
                    break;
                // Caption paragraphs come before cell paragraphs, which are walked row by row, and
                // tables nested in cells are reached by the recursion. Other block kinds yield
                // nothing.
                case HTable table:
                    foreach (HParagraph cp in CollectBlockParagraphs(table.Caption))
                        yield return cp;
                    foreach (HCell cell in table.Rows.SelectMany(r => r.Cells))
                        foreach (HParagraph tp in CollectBlockParagraphs(cell.Blocks))
                            yield return tp;
                    break;
            }
        }
    }
}
