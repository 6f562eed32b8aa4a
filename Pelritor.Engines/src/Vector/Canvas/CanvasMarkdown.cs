namespace Pelritor.Engines.Vector.Canvas;

internal static partial class CanvasMarkdown
{
    private const int NameLength = 60;

    /// <summary>
    /// The deepest level walked recursively; an arbitrarily
    /// deep nest is walked on an explicit stack instead.
    /// </summary>
    private const int MaxGroupDepth = 16;

    public static string Write(
        JsonCanvas canvas,
        string title,
        CanvasFiles files,
        Text.MarkdownPictures? pictures,
        CancellationToken ct)
    {
        var markdown = new System.Text.StringBuilder();
        markdown.Append("# ").Append(OneLine(title)).Append("\n\n");

        var children = canvas.Nodes.ToLookup(node => canvas.GroupOf(node)?.Id);

        // The spatial order (top-to-bottom, then left-to-right) is far
        // more readable than the raw insertion order in the JSON.
        Section(markdown, null, 1, children, files, pictures, ct);

        if (canvas.Edges.Count > 0)
        {
            markdown.Append("## Connections\n\n");
            foreach (CanvasEdge edge in canvas.Edges)
            {
                ct.ThrowIfCancellationRequested();
                string arrow = edge.FromArrow && edge.ToArrow ? "↔" :
                    edge.ToArrow ? "→" :
                    edge.FromArrow ? "←" : "—";
                markdown.Append("- **").Append(Escape(Name(edge.From))).Append("** ")
                        .Append(arrow).Append(" **").Append(Escape(Name(edge.To))).Append("**");
                if (edge.Label is not null)
                    markdown.Append(": ").Append(Escape(OneLine(edge.Label)));
                markdown.Append('\n');
            }
        }

        return markdown.ToString().TrimEnd('\n') + "\n";
    }

    private static void Section(
        System.Text.StringBuilder markdown,
        CanvasNode? group,
        int level,
        ILookup<string?, CanvasNode> children,
        CanvasFiles files,
        Text.MarkdownPictures? pictures,
        CancellationToken ct)
    {
        var inside = Inside(group, children);

        // Title cards come before nested groups, so a card introducing a
        // section sits above that section rather than under its tail.
        Cards(markdown, inside, level, files, pictures, ct);

        foreach (CanvasNode nested in inside.Where(node => node.Kind == CanvasNodeKind.Group))
        {
            Heading(markdown, nested, level + 1);
            if (level < MaxGroupDepth)
            {
                Section(markdown, nested, level + 1, children, files, pictures, ct);
                continue;
            }

            // Too deep for more recursion: print the cards inline and
            // walk the remaining nesting on an explicit stack, so a long
            // chain of groups inside groups cannot go too deep.
            var pending = new Stack<CanvasNode>();
            var deepBlock = Inside(nested, children);
            Cards(markdown, deepBlock, level + 1, files, pictures, ct);
            foreach (CanvasNode inner in Inside(nested, children).Where(n => n.Kind == CanvasNodeKind.Group).Reverse()) pending.Push(inner);

            while (pending.TryPop(out CanvasNode? groupDepth))
            {
                ct.ThrowIfCancellationRequested();
                Heading(markdown, groupDepth, level + 1);
                var deep = Inside(groupDepth, children);
                Cards(markdown, deep, level + 1, files, pictures, ct);
                foreach (CanvasNode inner in deep.Where(n => n.Kind == CanvasNodeKind.Group).Reverse()) pending.Push(inner);
            }
        }
    }

    private static List<CanvasNode> Inside(CanvasNode? group, ILookup<string?, CanvasNode> children) =>
        children[group?.Id].OrderBy(n => n.Y).ThenBy(n => n.X).ToList();

    private static void Heading(System.Text.StringBuilder markdown, CanvasNode group, int level)
    {
        markdown.Append(new string('#', Math.Min(6, level))).Append(' ')
            .Append(group.Content.Length > 0 ? OneLine(group.Content) : "Group").Append("\n\n");
    }

    private static void Cards(
        System.Text.StringBuilder markdown,
        List<CanvasNode> inside,
        int level,
        CanvasFiles files,
        Text.MarkdownPictures? pictures,
        CancellationToken ct)
    {
        foreach (CanvasNode card in inside.Where(node => node.Kind != CanvasNodeKind.Group))
        {
            ct.ThrowIfCancellationRequested();
            markdown.Append(Card(card, level, files, pictures).TrimEnd()).Append("\n\n");
        }
    }

    /// <summary>
    /// A card as Markdown: a text card keeps its own formatting (its
    /// headings and lists are shifted below the section heading), a link
    /// card is a link, a file card is a link - or an embedded picture when
    /// the referenced image is in the archive, which is what the card
    /// looked like on the canvas.
    /// </summary>
    private static string Card(
        CanvasNode card,
        int level,
        CanvasFiles files,
        Text.MarkdownPictures? pictures)
    {
        switch (card.Kind)
        {
            case CanvasNodeKind.Text:
                return Demote(card.Content, level + 1);
            case CanvasNodeKind.Link:
                // A bare URL in angle brackets, so the characters of a URL
                // that are special inside a pair of parentheses cannot
                // break the link.
                return "<" + card.Content.Trim().Replace(">", "%3E", StringComparison.Ordinal) + ">";
        }

        string name = Path.GetFileName(card.Content.Replace('\\', '/'));
        string label = Escape(CanvasFiles.IsNote(name) ? name[..^3] : name);

        if (CanvasFiles.IsPicture(name))
        {
            string? archived = files.Find(card.Content);
            if (archived is not null)
            {
                string? relative = pictures?.Add(archived);
                if (relative is not null)
                {
                    return $"![{label}]({relative})";
                }
            }
        }

        string destination = string.Join('/', card.Content.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));
        string? heading = card.Subpath;
        string fragment = heading is { Length: > 1 } ? "#" + Uri.EscapeDataString(heading.TrimStart('#')) : "";
        return $"[{label}]({destination}{fragment})";
    }

    /// <summary>
    /// A card's name as it appears in the Markdown: the first line of a
    /// text card (without Markdown syntax), the file name without its
    /// extension, the link's target for a link card.
    /// </summary>
    public static string Name(CanvasNode node)
    {
        string name = node.Kind switch
        {
            CanvasNodeKind.Text =>
                // A fenced line is code, not a name, and neither is a line
                // that vanishes without Markdown syntax.
                node.Content.Split('\n').Where(line => !IsFence(line)).Select(Plain)
                    .FirstOrDefault(line => line.Length > 0) ?? "",
            CanvasNodeKind.File =>
                Path.GetFileNameWithoutExtension(node.Content.Replace('\\', '/')),
            CanvasNodeKind.Link => node.Content.Trim(),
            _ => node.Content.Length > 0 ? OneLine(node.Content) : "Group",
        };

        if (name.Length == 0) name = "Card";
        return name.Length <= NameLength ? name : name[..NameLength].TrimEnd() + "…";
    }

    private static string Plain(string line)
    {
        line = LeadingMarks().Replace(line.Trim(), "");
        line = WikiLink().Replace(line, m => m.Groups["alias"].Success ? m.Groups["alias"].Value : m.Groups["target"].Value);
        line = MarkdownLink().Replace(line, "$1");
        return Emphasis().Replace(line, "").Trim();
    }

    /// <summary>
    /// The text of a text card with its headings pushed down so the top
    /// one lands on <paramref name="level"/>; headings are never raised
    /// and never go below level 6.
    /// </summary>
    private static string Demote(string text, int level)
    {
        string[] lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');

        bool inFence = false;
        int deepest = 7;
        foreach (string line in lines)
        {
            if (IsFence(line)) inFence = !inFence;
            else if (!inFence)
            {
                int heading = HeadingLevel(line);
                if (heading > 0) deepest = Math.Min(deepest, heading);
            }
        }

        int shift = deepest <= 6 ? Math.Max(0, level - deepest) : 0;
        if (shift == 0) return text;

        inFence = false;
        for (int i = 0; i < lines.Length; i++)
        {
            if (IsFence(lines[i]))
            {
                inFence = !inFence;
                continue;
            }
            if (inFence) continue;

            int heading = HeadingLevel(lines[i]);
            if (heading == 0) continue;

            string trimmed = lines[i].TrimStart();
            lines[i] = new string('#', Math.Min(6, heading + shift)) + trimmed[heading..];
        }
        return string.Join('\n', lines);
    }

    private static bool IsFence(string line)
    {
        string trimmed = line.TrimStart();
        return trimmed.StartsWith("```", StringComparison.Ordinal) ||
               trimmed.StartsWith("~~~", StringComparison.Ordinal);
    }

    /// <summary>
    /// The level of an ATX heading, or 0 when <paramref name="line"/> is
    /// not one: 1-6 hashes followed by a space or the end of the line, the
    /// text at most three spaces in.
    /// </summary>
    private static int HeadingLevel(string line)
    {
        if (line.Length - line.TrimStart().Length > 3) return 0;

        string trimmed = line.TrimStart();
        int level = 0;
        while (level < trimmed.Length && trimmed[level] == '#') level++;
        return level is >= 1 and <= 6 && (level == trimmed.Length || trimmed[level] is ' ' or '\t') ? level : 0;
    }

    /// <summary>Collapses newlines so a multi-line text stays on one line.</summary>
    private static string OneLine(string text) =>
        string.Join(' ', text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>
    /// Escapes the inline characters the converter's Markdown reader treats
    /// as syntax, so a card's text cannot turn into a link, an HTML tag,
    /// code or an emphasis span.
    /// </summary>
    private static string Escape(string text) => MarkdownSpecial().Replace(text, "\\$0");

    [System.Text.RegularExpressions.GeneratedRegex(@"^(#{1,6}\s+|[-*+]\s+(\[[ xX]\]\s+)?|\d+[.)]\s+|>\s*)+")]
    private static partial System.Text.RegularExpressions.Regex LeadingMarks();

    [System.Text.RegularExpressions.GeneratedRegex(@"!?\[\[(?<target>[^\[\]|]+)(?:\|(?<alias>[^\[\]]+))?\]\]")]
    private static partial System.Text.RegularExpressions.Regex WikiLink();

    [System.Text.RegularExpressions.GeneratedRegex(@"!?\[([^\]]*)\]\([^)]*\)")]
    private static partial System.Text.RegularExpressions.Regex MarkdownLink();

    [System.Text.RegularExpressions.GeneratedRegex(@"\*\*|__|==|~~|`|(?<!\w)[*_](?=\S)|(?<=\S)[*_](?!\w)")]
    private static partial System.Text.RegularExpressions.Regex Emphasis();

    [System.Text.RegularExpressions.GeneratedRegex(@"[\\`*_\[\]<>]")]
    private static partial System.Text.RegularExpressions.Regex MarkdownSpecial();
}
