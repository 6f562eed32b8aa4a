namespace Pelritor.Engines.Hwp.Hwpx;

// The equation tree shared by the OMML reader and the HWP equation script writer
// (MathAST.cs and HwpxMathNodes.cs hold the composite nodes).

/// <summary>A node of an equation.</summary>
internal abstract record MathNode;

/// <summary>Nodes side by side.</summary>
internal sealed record MathRow(IReadOnlyList<MathNode> Items) : MathNode
{
    public static readonly MathRow Empty = new([]);
}

/// <summary>A letter or word set as a variable (italic).</summary>
internal sealed record MathText(string Text) : MathNode;

internal sealed record MathNumber(string Digits) : MathNode;

/// <summary>An operator or punctuation sign.</summary>
internal sealed record MathSymbol(string Text) : MathNode;

/// <summary>A named symbol (Greek letter, arrow, relation) with the glyph it stands for.</summary>
internal sealed record MathCommand(string Command, string Glyph) : MathNode;

/// <summary>Text to be kept literally (upright).</summary>
internal sealed record MathQuoted(string Text) : MathNode;

/// <summary>A function name such as sin or log.</summary>
internal sealed record MathFunction(string Name) : MathNode;

/// <summary>A fraction; without a bar it is a binomial-style stack.</summary>
internal sealed record MathFraction(MathNode Numerator, MathNode Denominator, bool Bar) : MathNode;
