using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Ocr;

/// <summary>Runs the OCR program: the program, its arguments, the time limit, cancellation and the folder it runs in.</summary>
internal delegate Task<ProcessResult> OcrProcessRunner(
    string executable, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken cancellationToken, string workDirectory);
