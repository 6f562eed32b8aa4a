namespace Pelritor.Engines.Ocr;

/// <summary>A recognized word: its text, and where it starts and how wide it is along its line.</summary>
internal sealed record OcrWord(string Text, double Left, double Width);
