/*
 * Turns a tree of MathNode values into three forms: an equation script, a plain linear reading,
 * and a measured layout box. Script walks the tree through Write, Group and Cells into one
 * StringBuilder, padding every token with spaces, and Collapse then tidies the spacing in a single
 * pass. Linear does a similar walk with LinearOperand, LinearScripts and LinearCells, adding
 * parentheses only where an operand would not read as one. Measure dispatches on node kind to the
 * Measure helpers, which size text through TextWidth and CharacterWidth. BreakLines uses Measure
 * to split an over-wide top-level row into several rows. The class keeps no state between calls.
 */
using System.Text;

namespace Pelritor.Engines.Hwp.Hwpx;

/// <summary>
/// Writes an equation tree as an equation script or a linear reading form, and measures its layout.
/// </summary>
///
/// <remarks>
/// Measurement works in units of the size: a character of em width one is <c>size</c> wide, so a
/// node's box scales linearly with the size it is laid out at. Sub and super scripts are measured
/// at the script scale.
/// </remarks>
internal static class EquationScript
{
    const double ScriptScale = 0.7;   // sub- and super-script size relative to the base
    const double FractionPad = 0.2;   // horizontal padding around a fraction stack, in em
    const double FractionLine = 0.04; // the fraction rule's thickness, in em
    const double RootPad = 0.1;       // the gap between a radicand and its bar, in em
    const double BracketPad = 0.08;   // gap between a bracket and its body, in em
    /// <summary>
    /// Big operator glyphs such as a sum are sized at 1.5 times the base size in
    /// MeasureBigOperator.
    /// </summary>
    const double BigOperatorScale = 1.5;
    /// <summary>
    /// An integral sign is 2.5 times the base size tall in MeasureIntegral.
    /// </summary>
    const double IntegralScale = 2.5;
    const double BigOperatorTrail = 0.45; // room after a big operator, in em
    const double MatrixColumnGap = 0.8;   // gap between two matrix columns, in em
    const double MatrixRowGap = 0.3;      // gap between two stacked rows, in em
    const double Axis = 0.25;             // mathematical axis above the baseline, em

    /// <summary>
    /// Greedy line breaking. Items are gathered into groups, and a new group starts at each +, - or
    /// =. Flush puts each finished group on the current line, or starts a new line first if the
    /// group would push the line past width. A single group wider than width still gets a line of
    /// its own and is never split. When no break is needed, the result is a one-item list holding
    /// the original node.
    /// </summary>
    public static IReadOnlyList<MathNode> BreakLines(MathNode equation, double width, double size)
    {
        // A wrapper row around a single row breaks the row it wraps, not itself.
        var expression = equation;
        // Unwraps nested single-item rows to the row that holds the real items. For example,
        // Row[Row[Row[a,+,b]]] reaches Row[a,+,b].
        while (expression is MathRow { Items.Count: 1 } row && row.Items[0] is MathRow inner)
            expression = inner;

        // A width of zero or less means no limit. A non-row, or a row of one item, has nowhere to
        // break. A row that already fits is returned unchanged, still as the original wrapper.
        if (width <= 0 || expression is not MathRow r || r.Items.Count <= 1 ||
            Measure(r, size).Width <= width)
            return [equation];

        // Plus, minus and equals signs lead the lines they open rather than trailing the ones
        // they close.
        var lines = new List<MathNode>();
        // line holds the items committed to the output line being built, and lineWidth is the sum
        // of their widths.
        var line = new List<MathNode>();
        double lineWidth = 0;
        // pending holds the current group: a leading sign, if any, and the items after it up to
        // the next +, - or =.
        var pending = new List<MathNode>();
        double pendingWidth = 0;
        void Flush()
        {
            // The line.Count guard keeps an empty row from being emitted, so the first group
            // always lands on a line even when it alone exceeds width.
            if (line.Count > 0 && lineWidth + pendingWidth > width)
            {
                lines.Add(new MathRow(line));
                (line, lineWidth) = ([], 0);
            }
            line.AddRange(pending);
            lineWidth += pendingWidth;
            (pending, pendingWidth) = ([], 0);
        }

        foreach (var item in r.Items)
        {
            // The pending.Count check stops a sign that opens the row from flushing an empty
            // group. For example, with items a, +, b, = and c: a is pending, + flushes [a], then
            // [+, b] forms. At = that group either joins [a] or, if the sum is too wide, starts a
            // new line.
            if (item is MathSymbol { Text: "+" or "-" or "=" } && pending.Count > 0)
                Flush();
            pending.Add(item);
            // Widths are summed item by item, so zero-width items add nothing.
            pendingWidth += Measure(item, size).Width;
        }
        // Places the last group. The line that remains is never empty here, since the row has at
        // least two items.
        Flush();
        lines.Add(new MathRow(line));
        return lines;
    }

    /// <summary>
    /// Write over-pads with spaces around every token. Collapse then reduces the result to single
    /// spaces with none just inside braces.
    /// </summary>
    public static string Script(MathNode node)
    {
        var sb = new StringBuilder();
        Write(node, sb);
        return Collapse(sb.ToString());
    }

    /// <summary>Drops doubled spaces and the spaces inside braces, outside quoted runs.</summary>
    static string Collapse(string script)
    {
        // Quoted runs are literal: the spaces inside quotation marks are content.
        var builder = new StringBuilder(script.Length);
        // Each quotation mark flips the state and is still appended. Write turns any quotation
        // mark inside quoted text into an apostrophe, so marks always pair.
        bool quoted = false;
        foreach (char c in script)
        {
            if (c == '"')
                quoted = !quoted;
            // Outside quotes, a space is dropped at the start, after another space, or right after
            // an opening brace.
            if (!quoted && c == ' ' &&
                (builder.Length == 0 || builder[^1] is ' ' or '{'))
                continue;
            // One space before a closing brace is removed. Doubled spaces never reach the builder,
            // so one removal is enough. For example, " {  x } " becomes "{x}".
            if (!quoted && c == '}' && builder.Length > 0 && builder[^1] == ' ')
                builder.Length--;
            builder.Append(c);
        }
        // Trim removes the trailing space that most tokens leave behind.
        return builder.ToString().Trim();
    }

    /// <summary>
    /// Recursive writer. Every token is surrounded by spaces so that adjacent names never touch;
    /// Collapse removes the surplus. Node kinds with no case here, such as MathTab, write nothing.
    /// </summary>
    static void Write(MathNode node, StringBuilder sb)
    {
        switch (node)
        {
            case MathRow row:
                // A space between items keeps the identifiers on either side from fusing into
                // one name.
                for (int i = 0; i < row.Items.Count; i++)
                {
                    sb.Append(' ');
                    // A row nested inside a row is written in braces, so it stays one group in the
                    // script.
                    if (row.Items[i] is MathRow group)
                        Group(group, sb);
                    else
                        Write(row.Items[i], sb);
                }
                break;
            case MathText text:
                sb.Append(' ').Append(text.Text).Append(' ');
                break;
            case MathNumber number:
                sb.Append(' ').Append(number.Digits).Append(' ');
                break;
            case MathSymbol symbol:
                sb.Append(' ').Append(symbol.Text).Append(' ');
                break;
            case MathCommand command:
                sb.Append(' ').Append(command.Command).Append(' ');
                break;
            case MathQuoted quoted:
                // Apostrophes replace inner quotation marks so that the closing mark of this run
                // stays the only one that Collapse sees.
                sb.Append(" \"").Append(quoted.Text.Replace('"', '\'')).Append("\" ");
                break;
            case MathFunction function:
                sb.Append(' ').Append(function.Name).Append(' ');
                break;
            case MathFraction fraction:
                // The braces around the whole fraction keep over or atop bound to just these two
                // grouped operands. A fraction without a bar uses atop.
                sb.Append(" {");
                Group(fraction.Numerator, sb);
                sb.Append(fraction.Bar ? " over " : " atop ");
                Group(fraction.Denominator, sb);
                sb.Append("} ");
                break;
            case MathRoot root:
                // Without an index this writes sqrt {body}; with one it writes root {index} of
                // {body}.
                if (root.Index is null)
                    sb.Append(" sqrt ");
                else
                {
                    sb.Append(" root ");
                    Group(root.Index, sb);
                    sb.Append(" of ");
                }
                Group(root.Body, sb);
                break;
            case MathScripts scripts:
                // Wider bases go in braces whole, so a script applies to the whole base rather
                // than to its last identifier.
                if (IsAtom(scripts.Base))
                    Write(scripts.Base, sb);
                else
                    Group(scripts.Base, sb);
                // The subscript comes before the superscript. For example, x with sub i and sup 2
                // comes out of Script as "x _{i} ^{2}".
                if (scripts.Sub is not null)
                {
                    sb.Append(" _");
                    Group(scripts.Sub, sb);
                }
                if (scripts.Sup is not null)
                {
                    sb.Append(" ^");
                    Group(scripts.Sup, sb);
                }
                sb.Append(' ');
                break;
            case MathBigOperator big:
                // The operator's command word is followed by its optional lower and upper limits,
                // braced in the same way as scripts.
                sb.Append(' ').Append(big.Command);
                if (big.Lower is not null)
                {
                    sb.Append(" _");
                    Group(big.Lower, sb);
                }
                if (big.Upper is not null)
                {
                    sb.Append(" ^");
                    Group(big.Upper, sb);
                }
                sb.Append(' ');
                break;
            case MathLimit limit:
                // A limit has only a lower part, written right after lim with no space between.
                sb.Append(" lim ");
                if (limit.Lower is not null)
                {
                    sb.Append('_');
                    Group(limit.Lower, sb);
                }
                sb.Append(' ');
                break;
            case MathMatrix matrix:
                // The matrix command is followed by braced cells, with & between cells and #
                // between rows, as Cells writes them.
                sb.Append(' ').Append(matrix.Command).Append(" {");
                Cells(matrix.Rows, sb);
                sb.Append("} ");
                break;
            case MathCases cases:
                sb.Append(" cases {");
                Cells(cases.Rows, sb);
                sb.Append("} ");
                break;
            case MathPile pile:
                // Pile rows are separated by # and are not braced one by one.
                sb.Append(" pile {");
                for (int i = 0; i < pile.Rows.Count; i++)
                {
                    if (i > 0)
                        sb.Append(" # ");
                    Write(pile.Rows[i], sb);
                }
                sb.Append("} ");
                break;
            case MathBrackets brackets:
                // Fences become LEFT and RIGHT tokens. An absent fence (the empty string) becomes
                // "." through BracketToken.
                sb.Append(" LEFT ").Append(BracketToken(brackets.Left)).Append(' ');
                Write(brackets.Body, sb);
                sb.Append(" RIGHT ").Append(BracketToken(brackets.Right)).Append(' ');
                break;
            case MathAccent accent:
                sb.Append(' ').Append(accent.Command).Append(' ');
                Group(accent.Body, sb);
                break;
            case MathStyled styled:
                // The style command goes inside the outer braces with its body, so the style
                // reaches no further than that body.
                sb.Append(" {").Append(styled.Command).Append(' ');
                Group(styled.Body, sb);
                sb.Append("} ");
                break;
            case MathSpace:
                // A MathSpace node is written as "~".
                sb.Append(" ~ ");
                break;
        }
    }

    /// <summary>
    /// Wraps a node's script in braces so that a following operator, script or keyword treats it as
    /// one operand. A row's items come out space-separated inside the braces.
    /// </summary>
    static void Group(MathNode node, StringBuilder sb)
    {
        sb.Append('{');
        if (node is MathRow) Write(node, sb);
        else Write(node, sb);
        sb.Append('}');
    }

    /// <summary>
    /// Writes no separator before the first cell or row. An empty list of rows writes nothing.
    /// </summary>
    static void Cells(IReadOnlyList<IReadOnlyList<MathNode>> rows, StringBuilder sb)
    {
        for (int r = 0; r < rows.Count; r++)
        {
            if (r > 0) sb.Append(" # ");
            for (int c = 0; c < rows[r].Count; c++)
            {
                if (c > 0) sb.Append(" & ");
                Write(rows[r][c], sb);
            }
        }
    }

    /// <summary>
    /// Only single-token bases (text, numbers, commands and function names) are written bare before
    /// a script. Symbols and compound bases are braced.
    /// </summary>
    static bool IsAtom(MathNode node) =>
        node is MathText or MathNumber or MathCommand or MathFunction;

    /// <summary>
    /// Maps braces, angle brackets, ceilings, floors and the double bar to word tokens, and the
    /// empty string to ".". Both angle-bracket glyph forms map to the same token. Anything else,
    /// such as "(" or "|", passes through unchanged.
    /// </summary>
    static string BracketToken(string bracket) => bracket switch
    {
        "" => ".",
        "{" => "LBRACE",
        "}" => "RBRACE",
        "⟨" or "〈" => "LANGLE",
        "⟩" or "〉" => "RANGLE",
        "⌈" => "LCEIL",
        "⌉" => "RCEIL",
        "⌊" => "LFLOOR",
        "⌋" => "RFLOOR",
        "‖" => "VERT",
        _ => bracket,
    };

    /// <summary>
    /// Lists the fence strings treated as brackets, including the empty string for an absent fence.
    /// </summary>
    public static bool IsBracket(string bracket) => bracket is "(" or ")" or "[" or "]" or "{" or
        "|" or "}" or "‖" or "⌈" or "⌉" or "⌊" or "⌋" or "⟨" or "⟩" or "〈" or "〉" or "";

    /// <summary>The linear reading form of an equation.</summary>
    public static string Linear(MathNode node)
    {
        var sb = new StringBuilder();
        Linear(node, sb);
        return sb.ToString();
    }

    /// <summary>
    /// Unlike Write, this adds no separators between row items, so x, + and 1 read as "x+1". Only
    /// function names get a trailing space, as in "sin x".
    /// </summary>
    static void Linear(MathNode node, StringBuilder sb)
    {
        switch (node)
        {
            case MathRow row:
                foreach (var item in row.Items)
                    Linear(item, sb);
                break;
            case MathText text:
                sb.Append(text.Text);
                break;
            case MathNumber number:
                sb.Append(number.Digits);
                break;
            case MathSymbol symbol:
                sb.Append(symbol.Text);
                break;
            case MathCommand command:
                // A command is written as its glyph, not as its command word.
                sb.Append(command.Glyph);
                break;
            case MathQuoted quoted:
                sb.Append(quoted.Text);
                break;
            case MathFunction function:
                sb.Append(function.Name).Append(' ');
                break;
            case MathFraction fraction:
                // Each side is put in parentheses when compound. For example, (a+b) over 2 reads
                // "(a+b)/2". A fraction without a bar joins its two sides with a space.
                LinearOperand(fraction.Numerator, sb);
                sb.Append(fraction.Bar ? "/" : " ");
                LinearOperand(fraction.Denominator, sb);
                break;
            case MathRoot root:
                if (root.Index is not null)
                    sb.Append('[').Append(Linear(root.Index)).Append(']');
                sb.Append('√');
                LinearOperand(root.Body, sb);
                break;
            case MathScripts scripts:
                Linear(scripts.Base, sb);
                LinearScripts(scripts.Sub, scripts.Sup, sb);
                break;
            case MathBigOperator big:
                sb.Append(big.Glyph);
                LinearScripts(big.Lower, big.Upper, sb);
                sb.Append(' ');
                break;
            case MathLimit limit:
                sb.Append("lim");
                LinearScripts(limit.Lower, null, sb);
                sb.Append(' ');
                break;
            case MathMatrix matrix:
                // The delimiters depend on the command. Any command not listed, including a plain
                // matrix, falls back to square brackets. For example, a 2×2 pmatrix of a, b, c and
                // d reads "(a, b; c, d)".
                var (open, close) = matrix.Command switch
                {
                    "pmatrix" => ("(", ")"),
                    "bmatrix" => ("[", "]"),
                    "dmatrix" => ("|", "|"),
                    _ => ("[", "]"),
                };
                sb.Append(open);
                LinearCells(matrix.Rows, ", ", sb);
                sb.Append(close);
                break;
            case MathCases cases:
                // Only an opening brace is written. Cells are joined by a space and cases by "; ".
                sb.Append('{');
                LinearCells(cases.Rows, " ", sb);
                break;
            case MathPile pile:
                for (int i = 0; i < pile.Rows.Count; i++)
                {
                    if (i > 0)
                        sb.Append("; ");
                    Linear(pile.Rows[i], sb);
                }
                break;
            case MathBrackets brackets:
                // The fences are appended as they are, so an absent fence adds nothing.
                sb.Append(brackets.Left);
                Linear(brackets.Body, sb);
                sb.Append(brackets.Right);
                break;
            case MathAccent accent:
                // Each accent command maps to a combining mark written after the body. Unlisted
                // commands use the escaped default mark.
                string above = accent.Command switch
                {
                    "hat" => "̂",
                    "check" => "̌",
                    "tilde" => "̃",
                    "acute" => "́",
                    "grave" => "̀",
                    "dot" => "̇",
                    "ddot" => "̈",
                    "bar" or "OVERLINE" => "̅",
                    "vec" => "⃗",
                    "dyad" => "⃡",
                    _ => "\u0332",
                };
                string body = Linear(accent.Body);
                // Length counts UTF-16 units. A one-unit body takes the mark directly; any longer
                // body is spelled as the lowercase command with the body in parentheses, as in
                // "vec(AB)".
                if (body.Length == 1)
                    sb.Append(body).Append(above);
                else
                    sb.Append(accent.Command.ToLowerInvariant()).Append('(').Append(body).Append(')');
                break;
            case MathStyled styled:
                // A style command has no linear spelling: the body is written plain.
                Linear(styled.Body, sb);
                break;
            case MathSpace:
                sb.Append(' ');
                break;
        }
    }

    /// <summary>
    /// The subscript is written first, each part behind its _ or ^ marker. For example, x with sub
    /// i and sup n+1 reads "x_i^(n+1)".
    /// </summary>
    static void LinearScripts(MathNode? sub, MathNode? sup, StringBuilder sb)
    {
        if (sub is not null)
        {
            sb.Append('_');
            LinearOperand(sub, sb);
        }
        if (sup is not null)
        {
            sb.Append('^');
            LinearOperand(sup, sb);
        }
    }

    /// <summary>Parentheses are added where a longer operand would otherwise not read as one.</summary>
    static void LinearOperand(MathNode node, StringBuilder sb)
    {
        // The atom test looks through a one-item row. Numbers of any length, commands, bracket
        // groups and one-character text are never put in parentheses, and neither is any result of
        // at most one character, including an empty one. For example, text "ab" becomes "(ab)",
        // but the number 10 stays "10".
        string script = Linear(node);
        bool atom = (node is MathRow { Items.Count: 1 } only ? only.Items[0] : node) is
            MathNumber or MathCommand or MathBrackets or MathText { Text.Length: 1 };
        if (atom || script.Length <= 1)
            sb.Append(script);
        else
            sb.Append('(').Append(script).Append(')');
    }

    static void LinearCells(IReadOnlyList<IReadOnlyList<MathNode>> rows, string cellSeparator,
        StringBuilder sb)
    {
        // Has the same shape as Cells, with "; " between rows and the given separator between
        // cells.
        for (int r = 0; r < rows.Count; r++)
        {
            if (r > 0) sb.Append("; ");
            for (int c = 0; c < rows[r].Count; c++)
            {
                if (c > 0) sb.Append(cellSeparator);
                Linear(rows[r][c], sb);
            }
        }
    }

    /// <summary>
    /// A MathBox holds width, height and baseline. MeasureRow's arithmetic shows that the baseline
    /// is the distance from the box's top down to the baseline, so height minus baseline is the
    /// depth. Node kinds not listed, such as MathAlign, give the default all-zero box.
    /// </summary>
    public static MathBox Measure(MathNode node, double size)
    {
        return node switch
        {
            MathRow row => MeasureRow(row.Items, size),
            MathText text => Character(TextWidth(text.Text, size, italic: !IsCjk(text.Text)), size),
            MathNumber number => Character(TextWidth(number.Digits, size, italic: false), size),
            MathSymbol symbol => Character(TextWidth(symbol.Text, size,
                italic: false) + size * 2 * (symbol.Text is "+" or "-" or "=" or "<" or ">" ? 0.15 : 0.05), size),
            MathCommand command => Character(TextWidth(command.Glyph, size, italic: false), size),
            MathQuoted quoted => Character(TextWidth(quoted.Text, size, italic: false), size),
            MathFunction function => Character(TextWidth(function.Name, size,
                italic: false) + size * 0.02, size),
            MathFraction fraction => MeasureFraction(fraction, size),
            MathRoot root => MeasureRoot(root, size),
            MathScripts scripts => MeasureScripts(Measure(scripts.Base, size), scripts.Sub,
                scripts.Sup, size),
            MathBigOperator big => big.Integral ? MeasureIntegral(big, size)
                : MeasureBigOperator(big, size),
            MathLimit limit => MeasureLimit(limit, size),
            MathMatrix matrix => MeasureMatrix(matrix, size),
            MathCases cases => MeasureCases(cases, size),
            MathPile pile => MeasurePile(pile, size),
            MathBrackets brackets => MeasureBrackets(brackets, size),
            MathAccent accent => Raise(Measure(accent.Body, size), size * Axis),
            MathStyled styled => Measure(styled.Body, size),
            MathSpace => Character(size * 0.33, size),
            MathTab => Character(size, size),
            _ => default,
        };
    }

    /// <summary>
    /// A one-line box: one size tall with the baseline at 0.8 of it, leaving 0.2 size below the
    /// baseline.
    /// </summary>
    static MathBox Character(double width, double size) => new(width, size, size * 0.8);

    /// <summary>
    /// Adds room on top only: height and baseline both grow by room, so the depth below the
    /// baseline stays the same.
    /// </summary>
    static MathBox Raise(MathBox body, double room) =>
        new(body.Width, body.Height + room, body.Baseline + room);

    /// <summary>
    /// Rows align on the baseline. For example, boxes (w5, h10, b8) and (w3, h20, b12) give width
    /// 8, baseline 12, depth max(2, 8) = 8 and height 20.
    /// </summary>
    static MathBox MeasureRow(IReadOnlyList<MathNode> items, double size)
    {
        // MathAlign items are left out. A single remaining item is measured directly, even if it
        // is zero wide.
        var kept = items.Where(i => i is not MathAlign).ToList();
        if (kept.Count == 0) return default;
        if (kept.Count == 1) return Measure(kept[0], size);
        // Zero-width boxes are dropped so they cannot stretch the height. If none are left, the
        // result is an empty box one line high.
        var boxes = kept.Select(i => Measure(i, size)).Where(b => b.Width > 0).ToList();
        if (boxes.Count == 0) return new MathBox(0, size, size * 0.8);
        double baseline = boxes.Max(b => b.Baseline);
        return new(boxes.Sum(b => b.Width),
            baseline + boxes.Max(b => b.Height - b.Baseline), baseline);
    }

    /// <summary>
    /// Trace at size 10, with a numerator 6 wide and 10 tall and a denominator 8 wide and 10 tall.
    /// The pad is 2, so width is 12, top is 12 and bottom is 12. With a bar, height is 24.4 and the
    /// baseline is 12 + 0.2 + 2.5 = 14.7. Without a bar, they are 24 and 14.5.
    /// </summary>
    static MathBox MeasureFraction(MathFraction fraction, double size)
    {
        var num = Measure(fraction.Numerator, size);
        var den = Measure(fraction.Denominator, size);
        double h = size * FractionPad;
        double width = Math.Max(num.Width, den.Width) + h * 2;
        double top = num.Height + h;
        double bottom = den.Height + h;
        if (!fraction.Bar)
            return new(width, top + bottom, top + size * Axis);
        double line = size * FractionLine;
        return new(width, top + line + bottom, top + line / 2 + size * Axis);
    }

    /// <summary>
    /// The root sign's stroke is 0.6 size. An index, measured at script size, widens the sign only
    /// when it is wider than half the stroke. Trace at size 10, with a body 10 wide and 10 tall and
    /// a baseline of 8: width is 3 + 3 + 11 = 17, height is 12 and baseline is 9.
    /// </summary>
    static MathBox MeasureRoot(MathRoot root, double size)
    {
        var body = Measure(root.Body, size);
        double pad = size * RootPad;
        double stroke = size * 0.6;
        double indexWidth = root.Index is { } index
            ? Measure(index, size * ScriptScale).Width
            : 0;
        double bodyLeft = body.Width + pad;
        return new(Math.Max(indexWidth, stroke * 0.5) + stroke * 0.5 + bodyLeft,
            body.Height + pad * 2, pad + body.Baseline);
    }

    /// <summary>
    /// The caller measures the nucleus. The scripts are measured at ScriptScale, and their heights
    /// are scaled by ScriptScale once more when the shift is computed. Trace with a nucleus (h10,
    /// b8) and a superscript (w3.85, h7): shift = 8 − 4.9 = 3.1, so the box is just wider, with
    /// height 10 and baseline 8.
    /// </summary>
    static MathBox MeasureScripts(MathBox nucleus, MathNode? subNode, MathNode? supNode, double size)
    {
        if (subNode is null && supNode is null) return nucleus;
        if (subNode is null)
        {
            var sup = Measure(supNode!, size * ScriptScale);
            double shift = nucleus.Baseline - sup.Height * ScriptScale;
            double sample = shift >= 0 ? Math.Max(sup.Height - nucleus.Height, 0) : -shift;
            return new(nucleus.Width + sup.Width, Math.Max(sample + nucleus.Height, sup.Height), sample + nucleus.Baseline);
        }
        // A subscript alone hangs 0.4 of the nucleus baseline down. It can add depth but never
        // moves the baseline. With a nucleus (h10, b8) and a subscript of height 7, the height
        // becomes 10.2.
        if (supNode is null)
        {
            var sub = Measure(subNode, size * ScriptScale);
            double dropped = nucleus.Baseline * 0.4;
            return new(nucleus.Width + sub.Width, Math.Max(nucleus.Height, dropped + sub.Height), nucleus.Baseline);
        }
        // When both scripts are present, they stack, so the wider one sets the added width. With
        // the nucleus (h10, b8) and both scripts 7 tall: shift2 = 3.1, supAsc = 7, subDepth = 0
        // and h = max(10, 10.2, 17) = 17, and the baseline stays 8.
        var szSub = Measure(subNode, size * ScriptScale);
        var szSup = Measure(supNode!, size * ScriptScale);
        double shift2 = nucleus.Baseline - szSup.Height * ScriptScale;
        double dropped2 = nucleus.Baseline * 0.4;
        double supAsc = shift2 < 0 ? szSup.Height - Math.Abs(shift2) : Math.Max(szSup.Height, 0);
        double subDepth = Math.Abs(Math.Min(shift2, 0));
        double h = Math.Max(Math.Max(subDepth + nucleus.Height, subDepth + dropped2 + szSub.Height), supAsc + nucleus.Height);
        double baseline = Math.Max(subDepth, shift2 > 0 ? 0 : Math.Max(szSup.Height - Math.Abs(shift2) - nucleus.Baseline, 0));
        h = Math.Max(Math.Max(h, baseline + nucleus.Height), baseline + dropped2 + szSub.Height);
        return new(nucleus.Width + Math.Max(szSup.Width, szSub.Width), h, baseline + nucleus.Baseline);
    }

    /// <summary>
    /// The glyph is sized at 1.5 times the size, with limits stacked above and below at script size
    /// and 0.05 size gaps. For example, "∑" at size 10 with no limits is 12 + 4.5 = 16.5 wide and
    /// 15 tall, with a baseline of 9.
    /// </summary>
    static MathBox MeasureBigOperator(MathBigOperator big, double size)
    {
        double s = size * BigOperatorScale;
        double operatorWidth = TextWidth(big.Glyph, s, italic: false);
        var lower = big.Lower is { } l ? Measure(l, size * ScriptScale) : (MathBox?)null;
        var upper = big.Upper is { } u ? Measure(u, size * ScriptScale) : (MathBox?)null;
        double gap = upper is { } above ? above.Height + size * 0.05 : 0;
        double dip = lower is { } below ? below.Height + size * 0.05 : 0;
        double width = Math.Max(operatorWidth, Math.Max(lower?.Width ?? 0, upper?.Width ?? 0)) +
            size * BigOperatorTrail;
        return new(width, gap + s + dip, gap + s * 0.6);
    }

    static MathBox MeasureIntegral(MathBigOperator integral, double size)
    {
        // The limits hang off either end of the sign rather than over and under it.
        double sign = size * IntegralScale;
        // The core box already includes the trailing room, and its baseline sits at 0.7 of the
        // sign's height. With only one limit, the layout falls back to ordinary scripts on that
        // core.
        double signWidth = size * 0.52;
        var core = new MathBox(signWidth + size * BigOperatorTrail, sign, sign * ScriptScale);
        if (integral.Lower is null || integral.Upper is null)
            return MeasureScripts(core, integral.Lower, integral.Upper, size);
        var lower = Measure(integral.Lower, size * ScriptScale);
        var upper = Measure(integral.Upper, size * ScriptScale);
        double shift = size * 0.22;
        double gap = sign * 0.04;
        double ascent = sign * 0.96;
        // dip is headroom added when the upper limit rises above the top of the sign. Trace at
        // size 10 with limits 7 tall: sign 25, gap 1, 0.3 × 7 = 2.1, so dip is 1.1, height is
        // 27.06 and baseline is 18.6.
        double dip = Math.Max(-(gap - upper.Height * 0.3), 0);
        // The upper limit starts 0.72 size from the sign's left edge and the lower limit 0.26 size
        // from it, and the width is taken from whichever reaches farther.
        double supShift = size * 0.5 + shift;
        double subShift = size * 0.04 + shift;
        double topOfLimits = dip + gap - upper.Height * 0.3;
        double bottomOfLimits = dip + ascent - lower.Height * 0.72;
        double width = Math.Max(Math.Max(supShift + upper.Width, subShift + lower.Width), signWidth);
        double height = Math.Max(Math.Max(bottomOfLimits + lower.Height, dip + sign),
            topOfLimits + upper.Height);
        return new(width + size * BigOperatorTrail, height, dip + sign * ScriptScale);
    }

    static MathBox MeasureLimit(MathLimit limit, double size)
    {
        // "lim" measures 1.65 em. A lower part goes below it with a 0.05 size gap. The baseline
        // stays that of the word, at 0.8 size.
        double word = TextWidth("lim", size, italic: false);
        if (limit.Lower is null) return new(word, size, size * 0.8);
        var lower = Measure(limit.Lower, size * ScriptScale);
        return new(Math.Max(word, lower.Width), size + lower.Height + size * 0.05, size * 0.8);
    }

    /// <summary>A grid of cells, with room for the enclosing brackets unless it is a bare matrix.</summary>
    static MathBox MeasureMatrix(MathMatrix matrix, double size)
    {
        // An empty matrix is a zero-width box one line high. The column count comes from the
        // longest row, and a shorter row simply fills fewer columns.
        if (matrix.Rows.Count == 0) return new(0, size, size * 0.8);
        var cells = matrix.Rows
            .Select(r => r.Select(c => Measure(c, size)).ToList())
            .ToList();
        int columns = cells.Max(r => r.Count);
        var columnWidth = new double[columns];
        foreach (var row in cells)
            for (int c = 0; c < row.Count; c++)
                columnWidth[c] = Math.Max(columnWidth[c], row[c].Width);
        // Each row is at least one size tall, and rows are 0.3 size apart. Columns are 0.8 size
        // apart, with 0.2 size of padding on each side and 0.3 size of bracket room per side,
        // except for "matrix". For example, a 2×2 grid of digits at size 10 is 29 wide and 23
        // tall, with a baseline of 11.5.
        double rowHeight = cells.Sum(r => r.Select(c => c.Height).Append(size).Max()) + size * 0.3 * (cells.Count - 1);
        double body = columnWidth.Sum() + size * 0.8 * Math.Max(0, columns - 1);
        double brace = matrix.Command == "matrix" ? 0 : size * 0.3;
        return new(body + brace * 2 + size * 0.2 * 2, rowHeight, rowHeight / 2);
    }

    static MathBox MeasureCases(MathCases cases, double size)
    {
        // Each case is measured as one flat row, with a MathTab of one em between cells. The 0.9
        // size added to the width covers the brace and its gap. With no cases, the width is 0.9
        // size and the height is 0.
        var rows = cases.Rows
            .Select(r => MeasureRow(CaseRow(r), size))
            .ToList();
        double height = rows.Sum(r => r.Height) + size * 0.3 * Math.Max(0, rows.Count - 1);
        return new(rows.Select(r => r.Width).DefaultIfEmpty(0).Max() + size * 0.6 + size * 0.3,
            height, height / 2);
    }

    /// <summary>
    /// The expressions in one case's cells, with a tab where a new cell starts.
    /// </summary>
    static List<MathNode> CaseRow(IReadOnlyList<MathNode> cells)
    {
        // Cells that are rows have their items spliced in; other cells are added as they are, so
        // MeasureRow sees a single flat sequence.
        var row = new List<MathNode>();
        for (int c = 0; c < cells.Count; c++)
        {
            if (c > 0) row.Add(new MathTab());
            row.AddRange(cells[c] is MathRow expression ? expression.Items : [cells[c]]);
        }
        return row;
    }

    /// <summary>Stacked rows, as wide as the widest one.</summary>
    static MathBox MeasurePile(MathPile pile, double size)
    {
        // Rows are 0.3 size apart, and the baseline is centered. An empty pile measures as the
        // all-zero box.
        var rows = pile.Rows.Select(r => Measure(r, size)).ToList();
        double height = rows.Sum(r => r.Height) + size * 0.3 * Math.Max(0, rows.Count - 1);
        return new(rows.Select(r => r.Width).DefaultIfEmpty(0).Max(), height, height / 2);
    }

    static MathBox MeasureBrackets(MathBrackets brackets, double size)
    {
        var body = Measure(brackets.Body, size);
        // Round parentheses around a body taller than 1.2 size count as tall and get thinner
        // strokes and less side room. For example, square brackets around a body 10 wide at size
        // 10 give 3.33 + 0.8 + 10 + 0.8 + 3.33 = 18.26. The side room is added even when a fence
        // is empty.
        bool tall = body.Height > size * 1.2 && brackets.Left == "(" && brackets.Right == ")";
        // An empty fence takes no width.
        double strokeWidth = tall ? size * 0.27 : size * 0.333;
        double leftWidth = brackets.Left.Length == 0 ? 0 : strokeWidth;
        double rightWidth = brackets.Right.Length == 0 ? 0 : strokeWidth;
        double side = tall ? size * 0.03 : size * 0.08;
        return new(leftWidth + side + body.Width + side + rightWidth, body.Height, body.Baseline);
    }

    /// <summary>
    /// These are the same three ranges that CharacterWidth counts as one em wide. Any single such
    /// character turns off italic for the whole text.
    /// </summary>
    static bool IsCjk(string text) => text.Any(c =>
        (c >= 0xAC00 && c <= 0xD7AF) || (c >= 0x3000 && c <= 0x9FFF) || (c >= 0xF900 && c <= 0xFAFF));

    /// <summary>
    /// The width of a run of text at a size; italic text is a little wider.
    /// </summary>
    internal static double TextWidth(string text, double size, bool italic)
    {
        // The loop goes by Unicode code point, so a surrogate pair counts once. For example,
        // italic "x" at size 10 is 0.55 × 10 × 1.05 = 5.775 wide.
        double width = 0;
        foreach (var rune in text.EnumerateRunes())
            width += size * CharacterWidth(rune.Value);
        return italic ? width * 1.05 : width;
    }

    /// <summary>
    /// A character's estimated advance in em; anything not listed is 0.6.
    /// </summary>
    static double CharacterWidth(int c) => c switch
    {
        >= 65 and <= 90 => 0.65, // capitals
        (>= 97 and <= 122) or (>= 48 and <= 57) => 0.55, // lowercase, digits
        < 128 => 0.5,
        (>= 0xAC00 and <= 0xD7AF) or (>= 0x3000 and <= 0x9FFF) or (>= 0xF900 and <= 0xFAFF) => 1.0, // CJK
        (>= 0x3B1 and <= 0x3C9) or 0x3D1 or 0x3D6 => 0.55, // lowercase Greek
        (>= 0x391 and <= 0x3A9) or 0x3D2 => 0.65,           // capital Greek
        0xAC or 0x2200 or 0x2203 or 0x2208 or 0x2209 or 0x220B or 0x2227 or 0x2228 or
            0x2282 or 0x2283 or 0x2286 or 0x2287 or (>= 0x228F and <= 0x2292) or
            0x22A2 or 0x22A3 or 0x22A8 or 0x22BB => 0.65,  // logic and set symbols
        0x221D or 0x2229 or 0x222A or 0x223C or 0x2243 or 0x2245 or 0x2248 or 0x224D or
            0x2250 or 0x2260 or 0x2261 or 0x2264 or 0x2265 or 0x227A or 0x227B or 0x228E or
            0x2293 or 0x2294 or (>= 0x2295 and <= 0x2299) or 0x22C0 or 0x22C1 or 0x22C4 or
            0x25B3 or 0x25BD or 0x25C7 or 0x25CB => 0.7,   // relations, circled operators, shapes
        0x220F or 0x2210 or 0x2211 or 0x22EE or 0x22EF or 0x22F1 or 0x2026 or
            (>= 0x2190 and <= 0x2199) or 0x21A6 or 0x21A9 or 0x21AA or
            (>= 0x21D0 and <= 0x21D5) => 0.8,              // large operators, dots, arrows
        (>= 0x222B and <= 0x2230) or 0x22A4 or 0x22A5 or 0x266F or 0xB0 or
            0x2030 or 0x2031 => 0.5,                       // integrals, ⊤ ⊥ ♯ ° ‰ ‱
        >= 0x2032 and <= 0x2034 => 0.3,                     // primes
        0x2103 or 0x2109 => 0.9,                            // ℃ ℉
        _ => 0.6,
    };

    /// <summary>
    /// Only CaseRow creates this node. Write and Linear have no case for it, so it writes nothing,
    /// and Measure gives it one size of width.
    /// </summary>
    private sealed record MathTab : MathNode;
}
