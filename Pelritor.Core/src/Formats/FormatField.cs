namespace Pelritor.Core.Formats;

/// <summary>
/// 형식뿌리 칸 하나 — id, 끌 수 있나, 처음부터 켜 있나.
/// </summary>
/// <param name="Id"><see cref="FormatCategory"/>의 소문자 이름 (예: "image").</param>
/// <param name="CanTurnOff">true면 사용자가 메뉴의 불 행으로 숨길 수 있다 —
/// 잠금(false)은 끌 수 없다.</param>
/// <param name="OnByDefault">처음부터 켜 있나.</param>
public sealed record FormatField(string Id, bool CanTurnOff, bool OnByDefault);
