/*
 * One row of the engines page: a converter, whether it can run now (with the reason when it
 * cannot) and which copy or version it runs.
 */
using Pelritor.Core.Conversion;
using Pelritor.Core.Localization;

namespace Pelritor.App.ViewModels.Pages;

public sealed class EngineItemViewModel(IConverter converter, EngineStatus status, ILocalizer loc)
{
    public IConverter Converter { get; } = converter;
    public string Name => Converter.DisplayName;
    public bool IsAvailable => status.IsAvailable;
    /// <summary>The translator runs Ollama's models, managed from this row.</summary>
    public bool RunsOllama => Converter is Pelritor.Engines.Translation.TranslatorConverter;

    public string Status => status.IsAvailable
        ? loc["engines.available"]
        : loc.Format("engines.unavailable", loc[status.ReasonKey ?? "engine.reason.not_installed"]);

    /// <summary>The version, then what it runs (a program's path), as far as they are known.</summary>
    public string Detail => string.Join(" · ", new[] { status.Version, status.Detail }.Where(t => !string.IsNullOrEmpty(t)));
}
