/*
 * Parses bracketed coordinate-system definition text into a tree of named nodes by recursive
 * descent. Parse makes one ReadNode call at offset zero. ReadNode reads a name, then loops over
 * the bracket contents, adding quoted texts, numbers and recursively read nested nodes. All calls
 * share one position passed by reference, so each resumes where the last stopped. Text, Number,
 * Child and Children then read the finished items by index or by name.
 */
using System.Globalization;
using System.Text;

namespace Pelritor.Engines.Geo;

/// <summary>
/// A node of a well-known-text definition: a name, optionally followed by numbers, quoted
/// texts and nested nodes in round or square brackets, separated by ','. Text that does
/// not parse throws a <see cref="FormatException"/>.
/// </summary>
/// <param name="name">The name in upper case.</param>
/// <param name="items">Numbers, texts and nested nodes in order of appearance.</param>
internal sealed class WktNode(string name, List<object> items)
{
    /// <summary>WKT is structured but not unbounded; this stops a deliberately nested stream.</summary>
    private const int MaxDepth = 24;

    /// <summary>The name in upper case.</summary>
    public string Name { get; } = name;

    /// <summary>Numbers, texts and nested nodes in order of appearance.</summary>
    public List<object> Items { get; } = items;

    /// <summary>The item at <paramref name="index"/>, when it is a quoted text.</summary>
    public string? Text(int index) => index < Items.Count ? Items[index] as string : null;

    /// <summary>The item at <paramref name="index"/>, when it is a number.</summary>
    public double? Number(int index) => index < Items.Count && Items[index] is double d ? d : null;

    /// <summary>The first nested node if any, named.</summary>
    public WktNode? Child(string name) => Children(name).FirstOrDefault();

    /// <summary>All nested nodes, named.</summary>
    public IEnumerable<WktNode> Children(string name) => Items.OfType<WktNode>()
        .Where(n => n.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Reads one definition.</summary>
    /// <exception cref="FormatException">The text does not parse as WKT.</exception>
    public static WktNode Parse(string text)
    {
        var position = 0;
        // An empty or blank text gives null from ReadNode and so this exception, as does one whose
        // first character cannot start a name.
        return ReadNode(text, ref position, 0) ?? throw new FormatException("empty definition");
    }

    /// <summary>Reads a node at <paramref name="position"/>.</summary>
    /// <returns>The node, or <see langword="null"/> when nothing starts here.</returns>
    private static WktNode? ReadNode(string text, ref int position, int depth)
    {
        // The top node is read at depth 0, so up to 25 levels of nesting are accepted before this
        // throws.
        if (depth > MaxDepth)
            throw new FormatException("definition nested too deeply");
        SkipSpace(text, ref position);
        var start = position;
        // A name is a run of ASCII letters, digits and '_'; for example " geogcs [" yields the
        // name "GEOGCS".
        while (position < text.Length && (char.IsAsciiLetterOrDigit(text[position]) || text[position] == '_'))
            position++;
        if (position == start)
            return null;
        var name = text[start..position].ToUpperInvariant();
        SkipSpace(text, ref position);
        var items = new List<object>();
        // A name with no bracket after it becomes a bare keyword node with no items.
        if (position >= text.Length || text[position] is not ('(' or '['))
            return new WktNode(name, items);
        // A closer of the other kind, such as ')' after '[', is not matched here. It reaches the
        // nested-node branch, finds no name there and ends in the "unexpected" exception.
        var close = text[position] == '[' ? ']' : ')';
        position++;
        char character;
        while (true)
        {
            SkipSpace(text, ref position);
            if (position >= text.Length)
                throw new FormatException("missing closing bracket");
            character = text[position];
            if (character == close)
            {
                position++;
                return new WktNode(name, items);
            }
            // Commas are only separators and are skipped wherever they appear, so the item list
            // holds values only.
            if (character == ',')
            {
                position++;
            }
            else if (character == '"')
            {
                var builder = new StringBuilder();
                position++;
                while (true)
                {
                    if (position >= text.Length)
                        throw new FormatException("missing closing quote");
                    if (text[position] != '"')
                    {
                        builder.Append(text[position++]);
                    }
                    else if (position + 1 < text.Length && text[position + 1] == '"')
                    {
                        builder.Append('"');
                        position += 2;
                    }
                    else
                    {
                        position++;
                        break;
                    }
                }
                items.Add(builder.ToString());
            }
            else if (char.IsAsciiDigit(character) || character is '+' or '-' or '.')
            {
                // The scan greedily takes digits, signs, dots and E/e, so "-1.5E-3" is one number.
                // A run like "1-2" is also taken whole, then fails TryParse and throws.
                var start2 = position;
                while (position < text.Length && (char.IsAsciiDigit(text[position])
                    || text[position] is '+' or '-' or '.' or 'E' or 'e'))
                    position++;
                if (!double.TryParse(text.AsSpan(start2, position - start2), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var value))
                    throw new FormatException($"bad number '{text[start2..position]}'");
                items.Add(value);
            }
            else
            {
                // Any other character must begin a nested node, read one level deeper from the
                // same position.
                var child = ReadNode(text, ref position, depth + 1);
                // Null means the character cannot start a name, for example '}'. The loop then
                // ends in the throw below, with character still holding it.
                if (child is null)
                    break;
                // A nested node without items is stored as its name string. In AXIS["x",EAST], the
                // bare EAST becomes a string, so Text(1) returns "EAST".
                items.Add(child.Items.Count > 0 ? child : child.Name);
            }
        }
        throw new FormatException($"unexpected '{character}'");
    }

    /// <summary>Moves <paramref name="position"/> past white space.</summary>
    private static void SkipSpace(string text, ref int position)
    {
        while (position < text.Length && char.IsWhiteSpace(text[position]))
            position++;
    }
}
