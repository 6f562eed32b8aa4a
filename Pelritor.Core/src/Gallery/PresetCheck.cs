namespace Pelritor.Core.Gallery;

using Pelritor.Core.Settings;

/// <summary>One check error: <c>{ code, file, path, message }</c> rendered as <c>file: path: message (code)</c>.</summary>
public sealed record PresetCheckError(string Code, string File, string Path, string Message)
{
    public override string ToString() =>
        Path.Length == 0 ? $"{File}: {Message} ({Code})" : $"{File}: {Path}: {Message} ({Code})";
}

/// <summary>
/// What the checker derives from the bundle — the same record bundle.json carries as <c>derived</c>; a
/// linter asserts its stored <c>derived</c> (or its own recomputation) matches this exactly.
/// </summary>
public sealed record PresetCheckDerived(
    IReadOnlyList<string> Kinds,          // distinct effect kinds across presets and profiles, sorted
    IReadOnlyList<string> From,           // the bundle's input MIME globs
    IReadOnlyList<string> To,             // the bundle's output media types
    string MinVersion,                    // highest pelritor.minVersion across its presets
    int Presets, int Profiles,            // Presets = presets + sequences (everything applyable by id)
    string Sha256)                        // over canonical inputs
{
    public IReadOnlyList<PresetCheckWarning> Warnings { get; init; } = Array.Empty<PresetCheckWarning>();
    /// <summary>Language codes offered on the derived ops (from the first string param on a derivation step).</summary>
    public IReadOnlyList<string> Languages { get; init; } = Array.Empty<string>();
}

/// <summary>A non-blocking lint note (language gaps, unreachable steps).</summary>
public sealed record PresetCheckWarning(string Code, string Severity, string Message, IReadOnlyList<string> Presets);

/// <summary>
/// The outcome of a preset-bundle check — <see cref="Ok"/> is "<c>ProfileRunner.Load</c> + <c>useBundle</c>
/// would succeed" — plus the set of problems found. <see cref="Bundle"/> is the parsed bundle when loading
/// succeeded (even with errors, if the front-end survived), so a caller can render everything it knows.
/// </summary>
public sealed class PresetCheckResult
{
    public const int MaxErrors = 200;
    private readonly List<PresetCheckError> _errors = new();

    public IReadOnlyList<PresetCheckError> Errors => _errors;
    public bool Ok => _errors.Count == 0;
    public PresetCheckDerived? Derived { get; internal set; }
    public PresetBundle? Bundle { get; internal set; }

    internal bool Full => _errors.Count > MaxErrors;

    internal void Add(string code, string file, string path, string message)
    {
        if (_errors.Count < MaxErrors)
        {
            _errors.Add(new PresetCheckError(code, file, path, message));
        }
        else if (_errors.Count == MaxErrors)
        {
            _errors.Add(new PresetCheckError("check.too_many_errors", file, "",
                $"more than {MaxErrors} problems; the rest aren't listed"));
        }
    }

    internal void AddRange(PresetCheckResult other)
    {
        foreach (PresetCheckError e in other._errors)
        {
            Add(e.Code, e.File, e.Path, e.Message);
        }
    }
}
