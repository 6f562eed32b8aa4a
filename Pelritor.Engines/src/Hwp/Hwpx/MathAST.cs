using System.Collections.Generic;

namespace Pelritor.Engines.Hwp.Hwpx;

/// <summary>A root node — the radical and its index.</summary>
internal sealed record MathRoot(MathNode? Index, MathNode Body) : MathNode;

/// <summary>Script stacked around a base. Either script may be absent.</summary>
internal sealed record MathScripts(MathNode Base, MathNode? Sub, MathNode? Sup) : MathNode;

/// <summary>Big operator with optional limits.</summary>
internal sealed record MathBigOperator(string Command, string Glyph, MathNode? Lower, MathNode? Upper) : MathNode
{
    public bool Integral =>
        Glyph is "∫" or "∬" or "∭" or "∮" or "∯" or "∰";
}

/// <summary>A limit with its lower part.</summary>
internal sealed record MathLimit(MathNode? Lower) : MathNode;

/// <summary>A matrix with its command.</summary>
internal sealed record MathMatrix(string Command, IReadOnlyList<IReadOnlyList<MathNode>> Rows) : MathNode;

/// <summary>A cases construction.</summary>
internal sealed record MathCases(IReadOnlyList<IReadOnlyList<MathNode>> Rows) : MathNode;

/// <summary>A pile — rows stacked vertically.</summary>
internal sealed record MathPile(IReadOnlyList<MathNode> Rows) : MathNode;

/// <summary>A bracketed or fenced group.</summary>
internal sealed record MathBrackets(string Left, string Right, MathNode? Body) : MathNode;

/// <summary>An accent over the body.</summary>
internal sealed record MathAccent(string Command, MathNode Body) : MathNode;

/// <summary>Styled content named by its command.</summary>
internal sealed record MathStyled(string Command, MathNode? Body) : MathNode;
