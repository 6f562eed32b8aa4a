/*
 * Holds one preset's translation settings: an on/off switch, source and target language codes that
 * default to "auto" and "en", and an optional model name. Clone copies them for each preset.
 */
namespace Pelritor.Core.Presets;

/// <summary>
/// Options applied when <see cref="OperationKind.Translate"/> is the
/// active operation and the user picks a target language
/// (Translate as… dropdown). Config-only — Translate always produces
/// .txt regardless of the selected target language, so the preview
/// can mirror the actual output filename without a UI hook back here.
/// </summary>
public sealed class TranslateOptions
{
    /// <summary>Whether the translate operation runs.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Source language passed to the plugin's <c>"lang"</c> request — use
    /// "auto" for per-image detection. Non-auto values drive the .txt
    /// filename base (e.g., <c>hello.jp.txt</c> at "jp").
    /// </summary>
    public string SourceLanguage { get; set; } = "auto";

    /// <summary>Target language code; non-empty triggers T-<c>{CODE}</c> badge.</summary>
    public string? TargetLanguage { get; set; } = "en";

    /// <summary>
    /// Optional plugin-specific model/backend name forwarded as
    /// ImageOptimPluginHost.RequestedModelName. Lives here (per-preset
    /// config) rather than per-job — picking the preset locks in the
    /// model; switching models means selecting a different preset.
    /// Null/empty defers to the plugin's own default.
    /// </summary>
    public string? Model { get; set; }

    /// <summary>
    /// Strings are immutable, so the shallow copy can share the SourceLanguage, TargetLanguage and
    /// Model references. Setting one of them on the clone replaces only the clone's reference and
    /// leaves the source unchanged.
    /// </summary>
    public TranslateOptions Clone() => (TranslateOptions)MemberwiseClone();
}
