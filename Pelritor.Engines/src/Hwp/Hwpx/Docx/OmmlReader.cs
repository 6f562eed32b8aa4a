/*
 * Turns an Office Math `m:oMath` tree into a tree of MathNode records. Read is the entry point.
 * When Nesting.Deeper reports false it walks the XML through Element, which sends each OMML tag to
 * a builder (Fraction, Scripts, Nary, Delimiter, Matrix, Cases, Run). Those builders call back
 * into Element through Content and Argument. Otherwise all text is flattened and tokenised as one
 * italic run. Text is the shared tokenizer that every run, delimiter and fallback passes through,
 * and the static tables it and IsPlainWord consult are only read. SplitNumber is a separate step
 * applied to a finished result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace Pelritor.Engines.Hwp.Hwpx.Docx;

/// <summary>Converts DOCX <c>m:oMath</c> (Office Math Markup Language) into the semantic math model, keeping formulas structurally so they can be inserted as HWPML equation controls.</summary>
internal static class OmmlReader
{
    /// <summary>
    /// Element only handles children in this namespace or the WordprocessingML one below; elements
    /// in any other namespace are skipped together with their content.
    /// </summary>
    private static readonly XNamespace M = "http://schemas.openxmlformats.org/officeDocument/2006/math";
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    /// <summary>
    /// Limit handed to Nesting.Deeper in Read, which decides between the structural walk and the
    /// flat text fallback.
    /// </summary>
    private const int MaxDepth = 200;

    /// <summary>
    /// Italic is the default for math runs. Plain comes from sty="p" or a roman context, Bold from
    /// sty "b" or "bi", and Normal from m:nor and inline w:r runs. Only Normal keeps spaces, and
    /// Plain, Bold and Normal wrap letters in MathStyled.
    /// </summary>
    private enum Style { Italic, Plain, Bold, Normal }

    /// <summary>
    /// Single characters that Text turns into MathCommand. '~' and '→' also appear in Accents, but
    /// that table is only consulted for an m:acc character, so inside ordinary text these entries
    /// win.
    /// </summary>
    private static readonly Dictionary<char, string> Commands = new()
    {
        ['α'] = "alpha", ['β'] = "beta", ['γ'] = "gamma", ['δ'] = "delta", ['ε'] = "epsilon",
        ['ϵ'] = "epsilon", ['ζ'] = "zeta", ['η'] = "eta", ['θ'] = "theta", ['ϑ'] = "vartheta",
        ['ι'] = "iota", ['κ'] = "kappa", ['λ'] = "lambda", ['μ'] = "mu", ['ν'] = "nu", ['ξ'] = "xi",
        ['ο'] = "omicron", ['π'] = "pi", ['ϖ'] = "varpi", ['ρ'] = "rho", ['σ'] = "sigma",
        ['ς'] = "varsigma", ['τ'] = "tau", ['υ'] = "upsilon", ['φ'] = "phi", ['ϕ'] = "phi", ['χ'] = "chi",
        ['ψ'] = "psi", ['ω'] = "omega", ['Α'] = "Alpha", ['Β'] = "Beta", ['Γ'] = "Gamma",
        ['Δ'] = "Delta", ['Ε'] = "Epsilon", ['Ζ'] = "Zeta", ['Η'] = "Eta", ['Θ'] = "Theta",
        ['Ι'] = "Iota", ['Κ'] = "Kappa", ['Λ'] = "Lambda", ['Μ'] = "Mu", ['Ν'] = "Nu", ['Ξ'] = "Xi",
        ['Ο'] = "Omicron", ['Π'] = "Pi", ['Ρ'] = "Rho", ['Σ'] = "Sigma", ['Τ'] = "Tau", ['Υ'] = "Upsilon", ['Φ'] = "Phi", ['Χ'] = "Chi", ['Ψ'] = "Psi", ['Ω'] = "Omega",
        ['×'] = "TIMES", ['÷'] = "DIV", ['±'] = "PLUSMINUS", ['∓'] = "MINUSPLUS", ['·'] = "CDOT", ['⋅'] = "CDOT",
        ['∘'] = "CIRC", ['•'] = "BULLET", ['∙'] = "BULLET", ['≠'] = "NEQ", ['≤'] = "LEQ", ['≦'] = "LEQ",
        ['≥'] = "GEQ", ['≧'] = "GEQ", ['≈'] = "APPROX", ['≡'] = "EQUIV", ['≅'] = "CONG", ['∼'] = "SIM",
        ['≃'] = "SIMEQ", ['∝'] = "PROPTO", ['∞'] = "INF", ['∂'] = "PARTIAL", ['∈'] = "IN", ['∉'] = "NOTIN",
        ['∋'] = "OWNS", ['⊂'] = "SUBSET", ['⊃'] = "SUPERSET", ['⊆'] = "SUBSETEQ", ['⊇'] = "SUPSETEQ",
        ['∪'] = "CUP", ['∩'] = "CAP", ['∀'] = "FORALL", ['∃'] = "EXIST", ['¬'] = "LNOT", ['∧'] = "WEDGE",
        ['∨'] = "VEE", ['∅'] = "EMPTYSET", ['∴'] = "THEREFORE", ['∵'] = "BECAUSE", ['→'] = "rarrow",
        ['←'] = "larrow", ['↔'] = "lrarrow", ['↑'] = "uparrow", ['↓'] = "downarrow", ['⇒'] = "RARROW",
        ['⇐'] = "LARROW", ['⇔'] = "LRARROW", ['⋯'] = "CDOTS", ['…'] = "LDOTS", ['⋮'] = "VDOTS",
        ['⋱'] = "DDOTS", ['°'] = "DEG", ['′'] = "prime", ['ℓ'] = "ELL", ['ℏ'] = "HBAR", ['ℵ'] = "ALEPH",
        ['∠'] = "ANGLE", ['△'] = "TRIANGLE", ['⊥'] = "BOT", ['{'] = "LBRACE", ['}'] = "RBRACE",
        ['\\'] = "RSLANT", ['~'] = "SIM",
    };

    /// <summary>
    /// Keyed by string because Nary looks up the whole m:chr value, while Text looks up a single
    /// character through c.ToString().
    /// </summary>
    private static readonly Dictionary<string, string> BigOperators = new()
    {
        ["∑"] = "SUM", ["∏"] = "PROD", ["∐"] = "COPROD", ["⋃"] = "BIGCUP", ["⋂"] = "BIGCAP",
        ["⋁"] = "BIGVEE", ["⋀"] = "BIGWEDGE", ["∫"] = "INT", ["∬"] = "DINT", ["∭"] = "TINT",
        ["∮"] = "OINT", ["∯"] = "ODINT", ["∰"] = "OTINT",
    };

    /// <summary>
    /// A name becomes a MathFunction only when an entire upright text trims to one of these.
    /// Matching is ordinal, so "Sin" or "sin x" is not matched.
    /// </summary>
    private static readonly HashSet<string> Functions = new(StringComparer.Ordinal)
    {
        "sin", "cos", "tan", "cot", "sec", "csc", "arcsin", "arccos", "arctan", "sinh", "cosh", "tanh", "coth",
        "log", "ln", "lg", "exp", "det", "dim", "ker", "hom", "arg", "gcd", "lcm", "max", "min", "mod",
    };

    /// <summary>Identifiers that continue the surrounding formula — HWP keywords and operator commands — so they must not be quoted when printed as plain Latin text.</summary>
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "over", "atop", "sup", "sub", "sqrt", "root", "of", "left", "right", "bigg", "int", "integral",
        "oint", "smallint", "lim", "sum", "union", "inter", "prod", "rel", "buildrel", "pile", "lpile", "rpile",
        "cases", "choose", "binom", "matrix", "pmatrix", "bmatrix", "dmatrix", "vmatrix", "col", "lcol", "rcol", "lsub", "lsup",
        "ladder", "sladder", "longdiv", "color", "arch", "under", "not", "rm", "it", "bold", "from", "to", "inf", "infty", "in", "le", "ge",
        "ne", "ll", "gg", "text", "frac", "begin", "end", "quad", "qquad", "phantom", "eqalign", "benzene",
        "base", "top", "bot", "well", "att", "hund", "thou", "ohm", "mho", "wp", "ell", "liter", "image", "imag",
        "dots", "vert", "nabla", "deg", "prime", "star", "ast", "pm", "mp", "neg", "land", "lor", "xor", "gets", "implies", "iff",
        "mapsto", "pr", "limsup", "liminf", "ni", "exists", "angle", "triangle", "sim", "times", "div", "divide",
    };

    /// <summary>Keywords the equation script scanner recognises by prefix, such as <c>bold</c>, <c>rm</c>, <c>over</c> or <c>hat</c> — Latin text spelled beginning with one of these would otherwise be taken as the keyword instead of being printed letter by letter.</summary>
    private static readonly string[] ReservedPrefixes =
    {
        "over", "atop", "bold", "it", "rm", "times", "sim", "prime", "root", "sqrt", "sin", "cos", "tan",
        "sec", "csc", "cot", "bar", "vec", "hat", "tilde", "dot", "ddot", "acute", "grave", "check", "breve",
        "leq", "geq", "neq", "triangle", "angle", "cap", "cup", "cdot", "ldots", "vdots", "ddots", "widehat",
        "widetilde", "le", "ge", "in", "circ", "subset", "superset", "notin", "approx", "equiv", "div", "pm",
        "mp", "smallinter", "smallunion", "owns", "inter", "union", "cong", "plusminus", "minusplus", "bullet",
        "oplus", "forall", "exist", "therefore", "because", "deg", "inf", "partial", "rarrow", "larrow", "lrarrow",
        "emptyset", "propto", "underline",
    };

    /// <summary>
    /// Looked up by the first character of m:acc's chr value, so combining marks as well as their
    /// spacing forms resolve to the same command. A missing chr defaults to the combining
    /// circumflex, giving "hat".
    /// </summary>
    private static readonly Dictionary<char, string> Accents = new()
    {
        ['̂'] = "hat", ['^'] = "hat", ['̌'] = "check", ['̃'] = "tilde", ['~'] = "tilde", ['́'] = "acute",
        ['̀'] = "grave", ['̇'] = "dot", ['̈'] = "ddot", ['̄'] = "bar", ['̅'] = "bar", ['¯'] = "bar",
        ['⃗'] = "vec", ['⃖'] = "vec", ['→'] = "vec", ['⃡'] = "dyad",
    };

    /// <summary>
    /// Decides whether a run of ASCII letters stays one MathText or is split letter by letter. For
    /// example "speed" passes every check and stays whole, while "item" starts with the prefix "it"
    /// and "hatch" with "hat", so both are split.
    /// </summary>
    private static bool IsPlainWord(string word)
    {
        if (word.Length == 1)
        {
            return true; // a lone variable letter never needs quoting
        }

        // All comparisons ignore case, so "Alpha" and "alpha" both collide with Commands values.
        // The combined value list is rebuilt on every call.
        return !Reserved.Contains(word)
            && !Commands.Values.Concat(BigOperators.Values).Concat(Functions).Concat(Accents.Values).Contains(word, StringComparer.OrdinalIgnoreCase)
            && !ReservedPrefixes.Any(prefix => word.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    public static MathNode Read(XElement oMath)
    {
        // The structural walk, with roman off so runs without a sty default to italic.
        if (!Nesting.Deeper(oMath, MaxDepth))
        {
            return Content(oMath, roman: false);
        }
        var items = new List<MathNode>();
        // Flat fallback: only m:t and w:t text survives, in document order, and italic style means
        // the tokens are added unwrapped.
        Text(string.Concat(oMath.Descendants().Where(e => e.Name == M + "t" || e.Name == W + "t").Select(t => t.Value)), items, Style.Italic);
        return new MathRow(items);
    }

    /// <summary>Separates an equation-number annotation from the displayed right side of an aligned <c>#(</c>.</summary>
    public static (MathNode Formula, MathNode? Number) SplitNumber(MathNode equation)
    {
        // Peels single-item rows, so Row[Row[Pile]] reaches the pile.
        var node = equation;
        while (node is MathRow { Items: [var single] })
        {
            node = single;
        }
        // Only a pile with exactly one row that is itself a MathRow can carry a number; anything
        // else is returned unchanged.
        if (node is not MathPile { Rows: [MathRow row] })
        {
            return (equation, null);
        }

        var items = row.Items.ToList();
        // The marker is the quoted "#" that Text emits for a literal '#'. For items [x, =, 1, #,
        // (1)] the marker is at 3, giving formula [x, =, 1] and number [(1)]. A marker that is
        // first, last or absent (-1) leaves the equation whole.
        int marker = items.FindIndex(i => i is MathQuoted { Text: "#" });
        return marker > 0 && marker != items.Count - 1
            ? (new MathRow(items.Slice(0, marker)), new MathRow(items.Slice(marker + 1, items.Count - marker - 1)))
            : (equation, null);
    }

    /// <summary>
    /// A null container yields an empty row, which lets Argument ask for optional children such as
    /// m:deg or m:sub without checks.
    /// </summary>
    private static MathRow Content(XElement container, bool roman)
    {
        var items = new List<MathNode>();
        foreach (var child in container?.Elements() ?? [])
        {
            Element(child, items, roman);
        }
        return new MathRow(items);
    }

    private static MathRow Argument(XElement parent, string name, bool roman = false) =>
        Content(parent.Element(M + name), roman);

    /// <summary>
    /// Singleton rows are unwrapped and empty rows dropped, so the builders' output carries no
    /// empty groups.
    /// </summary>
    private static void Add(List<MathNode> output, MathRow row)
    {
        if (row.Items.Count == 1)
        {
            output.Add(row.Items[0]);
        }
        else if (row.Items.Count > 0)
        {
            output.Add(row);
        }
    }

    private static void Element(XElement element, List<MathNode> output, bool roman)
    {
        // WordprocessingML content inside the equation. w:r text is read as Normal style; the
        // listed wrapper elements are transparent and their children are walked in the same
        // context.
        if (element.Name.Namespace == W)
        {
            // Runs inlined in the equation (tracked changes, smart tags, content controls)
            switch (element.Name.LocalName)
            {
                // Only direct w:t children count here, and the roman flag and any run properties
                // are ignored.
                case "r": Text(string.Concat(element.Elements(W + "t").Select(t => t.Value)), output, Style.Normal); return;
                case "ins" or "smartTag" or "customXml" or "sdt" or "sdtContent":
                    foreach (var child in element.Elements()) Element(child, output, roman);
                    return;
            }
            // Any other WordprocessingML element is skipped along with its content.
            return;
        }
        if (element.Name.Namespace != M)
        {
            return;
        }

        // Unlisted math elements, including property elements such as m:ctrlPr, produce nothing.
        switch (element.Name.LocalName)
        {
            case "r":
                Run(element, output, roman);
                break;
            case "f":
                output.Add(Fraction(element));
                break;
            case "sSub":
                // Only the base inherits the roman context; subscripts and superscripts are always
                // read with the italic default.
                output.Add(Scripts(Argument(element, "e", roman), Argument(element, "sub"), null));
                break;
            case "sSup":
                output.Add(Scripts(Argument(element, "e", roman), null, Argument(element, "sup")));
                break;
            case "sSubSup":
                output.Add(Scripts(Argument(element, "e", roman), Argument(element, "sub"), Argument(element, "sup")));
                break;
            case "sPre":
                // The pre-scripts are emitted on an empty base and the base follows as a separate
                // item, so it is the following node that gets the left scripts.
                output.Add(new MathScripts(MathRow.Empty, Argument(element, "sub"), Argument(element, "sup")));
                Add(output, Argument(element, "e"));
                break;
            case "rad":
                var degree = Argument(element, "deg");
                // The degree is dropped when degHide is set or the degree holds nothing but empty
                // rows or alignments, giving a plain square root.
                bool degreeHidden = Flag(element.Element(M + "radPr")?.Element(M + "degHide"));
                output.Add(new MathRoot(degreeHidden || IsEmpty(degree) ? null : degree, Argument(element, "e")));
                break;
            case "nary":
                Nary(element, output);
                break;
            case "d":
                output.Add(Delimiter(element));
                break;
            case "m":
                output.Add(Matrix(element, "matrix"));
                break;
            case "eqArr":
                // Each m:e becomes one pile row with its '&' alignment markers removed.
                output.Add(new MathPile(element.Elements(M + "e").Select(e => (MathNode)WithoutAlign(Content(e, roman))).ToList()));
                break;
            case "func":
                // The function name is read as roman, so a run such as "sin" arrives upright and
                // Text turns it into a MathFunction.
                Add(output, Argument(element, "fName", roman: true));
                Add(output, Argument(element, "e"));
                break;
            case "limLow":
                var clause = Argument(element, "e", roman);
                var limit = Argument(element, "lim");
                // When the base is a lone "lim" (an upright run becomes MathLimit(null) in Text),
                // the lower limit is folded into that node; any other base gets an ordinary
                // subscript.
                output.Add(clause.Items is [MathLimit] ? new MathLimit(limit) : (MathNode)Scripts(clause, limit, null));
                break;
            case "limUpp":
                output.Add(Scripts(Argument(element, "e", roman), null, Argument(element, "lim")));
                break;
            case "acc":
                string accentText = Val(element.Element(M + "accPr")?.Element(M + "chr"));
                var accented = Argument(element, "e", roman);
                // An accent character not in the table leaves the content unaccented.
                output.Add(Accents.TryGetValue(string.IsNullOrEmpty(accentText) ? '̂' : accentText[0], out string command)
                    ? new MathAccent(command, accented) : accented);
                break;
            case "bar":
                // Only pos="top" gives an overline; a missing or any other value gives UNDERLINE.
                bool top = Val(element.Element(M + "barPr")?.Element(M + "pos")) == "top";
                output.Add(new MathAccent(top ? "OVERLINE" : "UNDERLINE", Argument(element, "e", roman)));
                break;
            // Borders, phantoms and group characters are dropped and only their content is kept.
            case "box" or "phant" or "borderBox" or "groupChr":
                Add(output, Argument(element, "e", roman));
                break;
            case "oMath":
                Add(output, Content(element, roman)); // a nested OMML fragment
                break;
        }
    }

    private static MathNode Fraction(XElement f)
    {
        var numerator = Argument(f, "num");
        var denominator = Argument(f, "den");
        // "noBar" gives a bar-less stack, "lin" and "skw" a flat a/b row, and any other or missing
        // type a barred fraction.
        return Val(f.Element(M + "fPr")?.Element(M + "type")) switch
        {
            "noBar" => new MathFraction(numerator, denominator, false),
            "lin" or "skw" => new MathRow([numerator, new MathSymbol("/"), denominator]),
            _ => new MathFraction(numerator, denominator, true),
        };
    }

    /// <summary>
    /// If the base is a bare MathBigOperator that has no limits yet, the scripts become its Lower
    /// and Upper. A second scripting of the same operator wraps it in MathScripts instead.
    /// </summary>
    private static MathNode Scripts(MathRow baseRow, MathRow sub, MathRow sup)
    {
        // Operator limits stay attached to the operator so the HWP renderer can typeset them above and beneath it.
        if (baseRow.Items is [MathBigOperator op] && op.Lower is null && op.Upper is null)
        {
            return op with { Lower = sub, Upper = sup };
        }
        // A multi-item base is kept as a row so the scripts apply to the whole group.
        return new MathScripts(baseRow.Items.Count == 1 ? baseRow.Items[0] : baseRow, sub, sup);
    }

    private static void Nary(XElement nary, List<MathNode> output)
    {
        var properties = nary.Element(M + "naryPr");
        // Val returns null both when chr is absent and when it has no val, so both cases default
        // to the integral sign.
        string operatorText = Val(properties?.Element(M + "chr")) ?? "∫";
        var sub = Flag(properties?.Element(M + "subHide")) ? null : Argument(nary, "sub");
        var sup = Flag(properties?.Element(M + "supHide")) ? null : Argument(nary, "sup");
        // Limits that are hidden, or that contain only empty rows or alignments, become null so no
        // empty from/to clause is produced.
        if (sub is not null && IsEmpty(sub)) sub = null;
        if (sup is not null && IsEmpty(sup)) sup = null;

        // A character missing from BigOperators is kept as literal text carrying the limits as
        // ordinary scripts; the operand always follows as separate items.
        output.Add(BigOperators.TryGetValue(operatorText, out string command)
            ? new MathBigOperator(command, operatorText, sub, sup)
            : new MathScripts(new MathText(operatorText), sub, sup));
        Add(output, Argument(nary, "e"));
    }

    private static MathNode Delimiter(XElement d)
    {
        var properties = d.Element(M + "dPr");
        // An element that is present but has no val yields "" (no delimiter), while an absent
        // element yields the fallback. So begChr without a val suppresses the opening bracket.
        string Character(string name, string fallback) => properties?.Element(M + name) is { } appearance ? Val(appearance) ?? "" : fallback;

        string open = Character("begChr", "(");
        string close = Character("endChr", ")");
        string separator = Character("sepChr", "|");
        var elements = d.Elements(M + "e").ToList();

        // Special forms apply only when there is one m:e whose only non-property child is a matrix
        // or an equation array.
        if (elements is [var only] && Arguments(only) is [var inner])
        {
            string? matrixCommand = (open, close) switch
            {
                ("(", ")") => "pmatrix",
                ("[", "]") => "bmatrix",
                ("|", "|") => "dmatrix",
                _ => null,
            };
            if (inner.Name == M + "m" && matrixCommand is not null)
            {
                return Matrix(inner, matrixCommand);
            }
            // A brace with an empty closing side around an equation array becomes a cases
            // construct.
            if (inner.Name == M + "eqArr" && open == "{" && close.Length == 0)
            {
                return Cases(inner);
            }
        }

        var items = new List<MathNode>();
        // The separator goes between elements, so three m:e children get two separators. Plain
        // style with '|' yields a MathSymbol and no styled wrapper, because no MathText is
        // produced.
        for (int index = 0; index < elements.Count; index++)
        {
            if (index > 0)
            {
                Text(separator, items, Style.Plain);
            }
            items.AddRange(Content(elements[index], false).Items);
        }
        var body = new MathRow(items);

        // When EquationScript.IsBracket accepts both sides, the body is wrapped in MathBrackets.
        if (EquationScript.IsBracket(open) && EquationScript.IsBracket(close))
        {
            return new MathBrackets(open, close, body);
        }

        // Other delimiters are written as plain symbols around the unbraced body.
        var delimited = new List<MathNode>();
        // Empty delimiters vanish here because Text returns at once on an empty string.
        Text(open, delimited, Style.Plain);
        delimited.Add(body);
        Text(close, delimited, Style.Plain);
        return new MathRow(delimited);
    }

    /// <summary>
    /// Each m:mr becomes one row and each m:e one cell, read as a complete row with the italic
    /// default.
    /// </summary>
    private static MathMatrix Matrix(XElement m, string command) =>
        new(command, m.Elements(M + "mr").Select(row => (IReadOnlyList<MathNode>)row.Elements(M + "e").Select(e => (MathNode)Content(e, false)).ToList()).ToList());

    /// <summary>
    /// Splits each equation-array row at its alignment markers. For example "x, &amp; x&gt;0" gives
    /// two pieces. A row without '&amp;' gives one piece, and a trailing '&amp;' leaves an empty
    /// last piece.
    /// </summary>
    private static MathCases Cases(XElement eqArr)
    {
        var rows = new List<IReadOnlyList<MathNode>>();
        foreach (var row in eqArr.Elements(M + "e"))
        {
            var pieces = new List<MathNode>();
            var piece = new List<MathNode>();
            foreach (MathNode item in Content(row, false).Items)
            {
                if (item is MathAlign)
                {
                    pieces.Add(new MathRow(piece));
                    piece = new List<MathNode>();
                }
                else
                {
                    piece.Add(item);
                }
            }
            pieces.Add(new MathRow(piece));
            rows.Add(pieces);
        }
        return new MathCases(rows);
    }

    private static MathRow WithoutAlign(MathRow row) =>
        new(row.Items.Where(i => i is not MathAlign).ToList());

    /// <summary>
    /// Non-property math children only. Delimiter uses this to see whether its single element wraps
    /// exactly one construct.
    /// </summary>
    private static List<XElement> Arguments(XElement container) =>
        container.Elements().Where(e => e.Name.Namespace == M && !e.Name.LocalName.EndsWith("Pr", StringComparison.Ordinal)).ToList();

    private static void Run(XElement r, List<MathNode> output, bool roman)
    {
        var properties = r.Element(M + "rPr");
        // Precedence is nor, then sty="p", then sty "b" or "bi", then the inherited roman flag,
        // then italic. A sty of "i" therefore falls through to roman or italic.
        var style = Flag(properties?.Element(M + "nor")) ? Style.Normal
            : Val(properties?.Element(M + "sty")) is "p" ? Style.Plain
            : Val(properties?.Element(M + "sty")) is "b" or "bi" ? Style.Bold
            : roman ? Style.Plain
            : Style.Italic;

        var text = new StringBuilder();
        foreach (XElement child in r.Elements())
        {
            if (child.Name == M + "t" || child.Name == W + "t")
            {
                text.Append(child.Value);
            }
            else if (child.Name == W + "sym" && int.TryParse((string)child.Attribute(W + "char"), NumberStyles.HexNumber, null, out int code))
            {
                text.Append(SymbolFonts.Map((string)child.Attribute(W + "font"), code) ?? ((char)code).ToString());
            }
        }
        Text(text.ToString(), output, style);
    }

    private static void Text(string text, List<MathNode> output, Style style)
    {
        if (text.Length == 0)
        {
            return;
        }
        bool upright = style is Style.Plain or Style.Normal;
        // The whole trimmed text must be a function name; "sin x" is tokenised letter by letter
        // instead.
        if (upright && Functions.Contains(text.Trim()))
        {
            output.Add(new MathFunction(text.Trim()));
            return;
        }
        if (upright && text.Trim() == "lim")
        {
            output.Add(new MathLimit(null));
            return;
        }

        var pending = new List<MathNode>();
        for (int index = 0; index < text.Length; index++)
        {
            char c = text[index];
            if (char.IsAsciiDigit(c))
            {
                int start = index;
                // A dot is absorbed only when a digit follows it. So "3.14." yields MathNumber
                // "3.14" and then the symbol ".", and "1.x" yields 1, ".", x.
                while (index + 1 < text.Length && (char.IsAsciiDigit(text[index + 1]) || (text[index + 1] == '.' && index + 2 < text.Length && char.IsAsciiDigit(text[index + 2]))))
                {
                    index++;
                }
                pending.Add(new MathNumber(text[start..(index + 1)]));
                continue;
            }
            if (char.IsAsciiLetter(c))
            {
                int start = index;
                while (index + 1 < text.Length && char.IsAsciiLetter(text[index + 1]))
                {
                    index++;
                }
                string word = text[start..(index + 1)];
                if (IsPlainWord(word))
                {
                    pending.Add(new MathText(word));
                }
                else
                {
                    // Letters of a reserved or prefix-colliding word are emitted one per MathText
                    // so the scanner cannot read them as a keyword.
                    pending.AddRange(word.Select(letter => new MathText(letter.ToString())));
                }
                continue;
            }
            switch (c)
            {
                // These spaces are dropped in every style except Normal, where each becomes its
                // own MathSpace.
                case ' ' or '\u00a0' or '\u2005' or '\u2006' or '\u2009' or '\u200a':
                    if (style == Style.Normal)
                    {
                        pending.Add(new MathSpace());
                    }
                    break;
                case '&':
                    // The alignment markers emitted here are removed by WithoutAlign, split on by
                    // Cases, and ignored by IsEmpty.
                    pending.Add(new MathAlign());
                    break;
                // En dash and Unicode minus both become an ASCII hyphen-minus symbol.
                case '\u2013' or '\u2212':
                    pending.Add(new MathSymbol("-"));
                    break;
                case '!' or '\'' or '(' or ')' or '*' or '+' or ',' or '-' or '.' or '/' or ':' or '<' or '=' or '>' or '[' or ']' or '|':
                    pending.Add(new MathSymbol(c.ToString()));
                    break;
                default:
                    if (Commands.TryGetValue(c, out string command))
                    {
                        pending.Add(new MathCommand(command, c.ToString()));
                    }
                    else if (BigOperators.TryGetValue(c.ToString(), out string bigOperator))
                    {
                        pending.Add(new MathBigOperator(bigOperator, c.ToString(), null, null));
                    }
                    else if (c is '#' or '^' or '_' or '`')
                    {
                        pending.Add(new MathQuoted(c.ToString()));
                    }
                    else if (c is not ('"' or '\u200b') && !char.IsControl(c))
                    {
                        // A surrogate pair is combined into one code point and both halves are
                        // consumed.
                        if (char.IsHighSurrogate(c) && index + 1 < text.Length)
                        {
                            // Mathematical alphanumeric symbols are folded back to plain letters and digits.
                            pending.Add(new MathText(MathAlphanumeric(char.ConvertToUtf32(c, text[index + 1]))));
                            index++;
                        }
                        else
                        {
                            pending.Add(new MathText(c.ToString()));
                        }
                    }
                    break;
            }
        }

        // Wrapping happens only if the run produced a MathText. A plain "x" becomes
        // MathStyled("rm", [x]), while a plain "2" stays a bare MathNumber.
        if (style is Style.Plain or Style.Bold or Style.Normal && pending.Any(i => i is MathText))
        {
            output.Add(new MathStyled(style == Style.Bold ? "bold" : "rm", new MathRow(pending)));
        }
        else
        {
            output.AddRange(pending);
        }
    }

    /// <summary>Maps a Mathematical Alphanumeric Symbols code point back to its ordinary Latin/digit equivalent; every other code point is left to its own rendering.</summary>
    private static string MathAlphanumeric(int codePoint)
    {
        // This range is a sequence of 52-letter alphabets, capitals then lowercase. For example
        // 0x1D41A gives index 26, which maps to 'a'.
        if (codePoint is >= 0x1D400 and <= 0x1D6A3)
        {
            int index = (codePoint - 0x1D400) % 52;
            return ((char)(index < 26 ? 'A' + index : 'a' + index - 26)).ToString();
        }
        if (codePoint is >= 0x1D7CE and <= 0x1D7FF)
        {
            // Five consecutive sets of ten digits. For example 0x1D7D8 is offset 10, and 10 mod 10
            // gives '0'.
            return ((char)('0' + (codePoint - 0x1D7CE) % 10)).ToString();
        }
        return char.ConvertFromUtf32(codePoint);
    }

    /// <summary>
    /// Returns the m:val attribute, or null when the element or the attribute is missing.
    /// </summary>
    private static string? Val(XElement? element) => (string)element?.Attribute(M + "val");
    /// <summary>
    /// An absent element is false; a present one is true when it has no val or its val is "1", "on"
    /// or "true".
    /// </summary>
    private static bool Flag(XElement? element) => element is not null && Val(element) is null or "1" or "on" or "true";
    /// <summary>
    /// Recursive: a row is empty when every item is an alignment marker or a nested empty row, so a
    /// row with no items counts as empty.
    /// </summary>
    private static bool IsEmpty(MathRow row) => row.Items.All(i => i is MathRow inner ? IsEmpty(inner) : i is MathAlign);
}
