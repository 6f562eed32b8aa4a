/*
 * Shields conversion from nesting depth that the input document controls. Deeper measures XML
 * element depth with an explicit stack, and PlainParagraphs reduces a subtree to text paragraphs
 * while skipping Fallback branches. Limit recurses through tables, links, notes and text boxes one
 * call per level, so callers run it through OnLargeStack. Past MaxDepth it stops recursing and
 * hands that level's list to Flatten or FlattenInlines, which merge everything below into
 * paragraphs iteratively. Replace writes the merged content back into the owner's own list.
 */
using System.Runtime;
using System.Runtime.ExceptionServices;
using System.Xml.Linq;

namespace Pelritor.Engines.Hwp.Hwpx;

/// <summary>Shared protection against document-supplied nesting (XML tag depth, nested tables,
/// notes, text boxes - and, together with <see cref="Document.Reader"/>, object graphs).</summary>
static class Nesting
{
    /// <summary>Deeper tables are flattened to paragraphs (in lieu of office's table limit).</summary>
    public const int MaxDepth = 32;

    /// <summary>Recursion for XML this deep is parser work, not content - parse and walk on a
    /// large-stack thread (a stack overflow aborts the process, which no handler can catch).</summary>
    const int StackSize = 16 * 1024 * 1024;

    /// <summary>Runs <paramref name="work"/> on a thread with a 16MB stack and hands back its
    /// result; a failure is rethrown with its original stack trace.</summary>
    public static T OnLargeStack<T>(Func<T> work)
    {
        // The lambda captures result and error, the worker thread writes them, and the caller
        // reads them only after Join returns.
        var result = default(T);
        Exception? error = null;
        var thread = new Thread(() =>
        {
            // Catching everything on the worker stops an exception from going unhandled on that
            // thread, which would end the process; the caller rethrows it instead.
            try { result = work(); }
            catch (Exception caught) { error = caught; }
        }, StackSize);
        thread.Start();
        thread.Join();
        if (error is not null) ExceptionDispatchInfo.Capture(error).Throw();
        return result!;
    }

    /// <summary>The work that only needs deep stack space, nothing back.</summary>
    public static void OnLargeStack(Action work) => OnLargeStack(() => { work(); return true; });

    /// <summary>More than <paramref name="levels"/> element levels below <paramref name="root"/>.</summary>
    public static bool Deeper(XElement root, int levels)
    {
        // An explicit stack keeps the check itself from recursing; it visits every element unless
        // it finds one too deep first.
        var pending = new Stack<(XElement element, int depth)>();
        pending.Push((root, 0));
        while (pending.TryPop(out var next))
        {
            // The root is depth 0, so with levels 2 the chain root, a, b, c returns true when it
            // reaches c at depth 3.
            if (next.depth > levels) return true;
            foreach (var child in next.element.Elements())
                pending.Push((child, next.depth + 1));
        }
        return false;
    }

    /// <summary>The text under <paramref name="root"/>: one paragraph per <paramref name="paragraph"/>,
    /// its <paramref name="text"/> runs joined. The rest is refused content (inline shapes, charts,
    /// ...) and conditional content's fallback - its shapes, once flattened, show the picture twice.</summary>
    public static List<HBlock> PlainParagraphs(XElement root, string paragraph, string text)
    {
        var paragraphs = new List<System.Text.StringBuilder>();
        var stack = new Stack<(XElement element, System.Text.StringBuilder? into, bool withheld)>();
        // DescendantsAndSelf yields parents before their children, so the stack always holds the
        // current element's ancestor chain.
        foreach (var element in root.DescendantsAndSelf())
        {
            // Nesting follows the tree: base content nested in a fallback (or this paragraph in
            // another one) is not content.
            while (stack.Count > 0 && !ReferenceEquals(stack.Peek().element, element.Parent)) stack.Pop();
            // The nearest ancestor's paragraph and withheld flag are inherited; the root inherits
            // nothing.
            var (_, into, withheld) = stack.Count > 0 ? stack.Peek() : (null, null, false);
            // Once withheld, every descendant stays withheld and adds no text.
            if (withheld || element.Name.LocalName == "Fallback")
                withheld = true;
            else if (element.Name.LocalName == paragraph)
                paragraphs.Add(into = new System.Text.StringBuilder());
            else if (element.Name.LocalName == text)
            {
                // A run with no enclosing paragraph gets its own, and sibling stray runs each get
                // another, because each sibling peeks back at the parent's null.
                if (into is null) paragraphs.Add(into = new System.Text.StringBuilder());
                // Only the run's direct text nodes are appended.
                foreach (var content in element.Nodes().OfType<XText>()) into.Append(content.Value);
            }
            stack.Push((element, into, withheld));
        }
        // Paragraphs that gained no text, such as ones holding only withheld content, are dropped.
        return paragraphs.Where(p => p.Length > 0)
            .Select(p => (HBlock)new HParagraph
            {
                Inlines = { new HText(p.ToString(), default) },
            })
            .ToList();
    }

    /// <summary>Replaces tables and notes nested deeper than <see cref="MaxDepth"/> with their
    /// content (one recursion per level - run it on a large-stack thread).</summary>
    public static void Limit(HDocument document)
    {
        // Headers and footers start again at depth 0, separately from the body.
        foreach (var section in document.Sections)
        {
            Limit(section.Blocks, 0);
            foreach (var area in section.Headers.Concat(section.Footers)) Limit(area.Blocks, 0);
        }
    }

    /// <summary>
    /// Depth counts containers, not paragraphs: a table cell, link, note or text box adds one, and
    /// a paragraph's inlines stay at its own depth.
    /// </summary>
    static void Limit(List<HBlock> blocks, int depth)
    {
        // A table whose cells lie at depth 33 is not walked further; its cell list is flattened
        // right here.
        if (depth > MaxDepth)
        {
            // One per paragraph means about twice the depth, which then escapes through the
            // notes - only levels that cost something more.
            if (blocks.Any(b => b is not HParagraph paragraph || paragraph.Inlines.Any(IsContainer)))
                Replace(blocks, Flatten(blocks));
            // Nothing below this level is visited, because flattening has already removed every
            // deeper container.
            return;
        }
        foreach (var block in blocks)
            switch (block)
            {
                case HParagraph paragraph:
                    Limit(paragraph.Inlines, depth);
                    break;
                case HTable table:
                    // Captions count as one level deeper, the same as cells.
                    foreach (var cell in table.Rows.SelectMany(r => r.Cells)) Limit(cell.Blocks, depth + 1);
                    Limit(table.Caption, depth + 1);
                    break;
            }
    }

    static void Limit(List<HInline> inlines, int depth)
    {
        if (depth > MaxDepth)
        {
            // A list with no container inlines is left untouched, since nothing in it can nest
            // further.
            if (inlines.Any(IsContainer)) Replace(inlines, FlattenInlines(inlines));
            return;
        }
        foreach (var inline in inlines)
            switch (inline)
            {
                case HLink link:
                    Limit(link.Content, depth + 1);
                    break;
                case HNote note:
                    Limit(note.Blocks, depth + 1);
                    break;
                case HTextBox box:
                    Limit(box.Blocks, depth + 1);
                    break;
            }
    }

    /// <summary>Inlines whose content can descend another level - one merge deeper above the limit.</summary>
    static bool IsContainer(HInline inline) => inline is HLink or HNote or HTextBox;

    /// <summary>Copies the new content into the original list (its owner reads the list itself).</summary>
    static void Replace<T>(List<T> list, List<T> content)
    {
        list.Clear();
        list.AddRange(content);
    }

    /// <summary>Depth-first flatten on an explicit stack - the tree is as deep as the input makes it.</summary>
    static List<HBlock> Flatten(IEnumerable<HBlock> blocks)
    {
        var output = new List<HBlock>();
        // Pending holds blocks, inlines and Resume markers, and Push reverses each list so that
        // items pop in document order.
        var pending = new Stack<object>();
        HParagraph? template = null;
        HParagraph? current = null;

        // Each call opens a new output paragraph with the given format and remembers it as the
        // template for inlines that arrive after a break.
        void Start(HParagraph? like)
        {
            template = like;
            current = new HParagraph { Format = like?.Format ?? default, MarkFormat = like?.MarkFormat ?? default };
            output.Add(current);
        }

        void Push(IEnumerable<object> items)
        {
            foreach (var item in items.Reverse()) pending.Push(item);
        }

        Push(blocks);
        while (pending.TryPop(out var item))
        {
            switch (item)
            {
                case HParagraph paragraph:
                    Start(paragraph);
                    Push(paragraph.Inlines);
                    break;
                case HTable table:
                    // Inlines that follow a table's content start a fresh paragraph from the
                    // template rather than joining the last cell's paragraph.
                    current = null;
                    Push(table.Rows.SelectMany(r => r.Cells).SelectMany(c => c.Blocks).Concat(table.Caption));
                    break;
                case HLink link:
                    Push(link.Content);
                    break;
                case HNote or HTextBox:
                    // A deeper level pops back to the template when this content leaves the stack.
                    pending.Push(new Resume(template));
                    Push(item is HNote note ? note.Blocks : ((HTextBox)item).Blocks);
                    // The note's or box's own paragraphs open their own output paragraphs, so the
                    // open one is closed.
                    current = null;
                    break;
                case Resume resume:
                    Start(resume.Template);
                    break;
                // Leaf inlines land in the open paragraph; after a break, one is reopened from the
                // template.
                case HInline inline:
                    if (current is null) Start(template);
                    current!.Inlines.Add(inline);
                    break;
            }
        }
        // Paragraphs opened but never filled, such as one started by a trailing Resume, are
        // removed.
        output.RemoveAll(b => b is HParagraph { Inlines.Count: 0 });
        return output;
    }

    /// <summary>Inlines inside inlines are flattened by lifting their content out - a line break between them.</summary>
    static List<HInline> FlattenInlines(List<HInline> inlines)
    {
        // Wrapping the inlines in a holder paragraph lets Flatten treat them as a block list, and
        // its output holds only paragraphs.
        var holder = new HParagraph();
        holder.Inlines.AddRange(inlines);
        var output = new List<HInline>();
        foreach (var paragraph in Flatten([holder]).Cast<HParagraph>())
        {
            // For a, a note containing b, then c, Flatten yields paragraphs a, b and c, which
            // become a, break, b, break, c.
            if (output.Count > 0) output.Add(new HLineBreak(paragraph.MarkFormat));
            output.AddRange(paragraph.Inlines);
        }
        return output;
    }

    /// <summary>Content paragraphs take the paragraph they were nested in (as office does).</summary>
    sealed record Resume(HParagraph? Template);
}
