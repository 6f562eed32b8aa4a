namespace Pelritor.Engines.Hwp.Hwpx;

// HWPX 수식 스크립트 → LaTeX 변환 AST.
internal sealed record MathSpace : MathNode;

internal sealed record MathAlign : MathNode;

// 수식 조각의 배치 상자(폭·높이·기준선).
internal readonly record struct MathBox(double Width, double Height, double Baseline);
