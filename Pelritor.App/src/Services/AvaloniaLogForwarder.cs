using Avalonia.Logging;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.Services;

/// <summary>
/// Portage des messages d'Avalonia vers la journalisation de l'application.
///
/// <para>
/// Les messages d'Avalonia sur l'initialisation du rendu et de la fenêtre sont recopiés
/// dans le journal de l'application ; le récepteur déjà en place continue de recevoir
/// tout ce qu'il acceptait.
/// </para>
/// </summary>
internal sealed class AvaloniaLogForwarder(ILogSink inner, ILogger log) : ILogSink
{
    private readonly ILogSink _inner = inner;
    private readonly ILogger _log = log;

    /// <summary>
    /// Le nombre maximal de messages recopiés dans le journal de l'application.
    /// </summary>
    internal const int MaxLines = 20;

    private int _lines;

    /// <summary>
    /// Installe le portage devant le récepteur actuel d'Avalonia.
    /// </summary>
    public static void Install(ILogger log) =>
        Logger.Sink = new AvaloniaLogForwarder(Logger.Sink, log);

    /// <summary>
    /// Les seuls messages d'Avalonia recopiés : ceux du rendu et de la fenêtre, à partir
    /// d'un certain niveau.
    /// </summary>
    public static bool Forwards(LogEventLevel level, string area) => area switch
    {
        "OpenGL" or "WinUIComposition" or "Vulkan" => level >= LogEventLevel.Warning,
        "Win32Platform" => level >= LogEventLevel.Error,
        _ => false,
    };

    /// <summary>
    /// Actif pour ce qui est recopié, et pour tout ce que le récepteur précédent accepte.
    /// </summary>
    public bool IsEnabled(LogEventLevel level, string area) =>
        Forwards(level, area) || (_inner?.IsEnabled(level, area) ?? false);

    public void Log(LogEventLevel level, string area, object source, string messageTemplate) =>
        Log(level, area, source, messageTemplate, []);

    public void Log(LogEventLevel level, string area, object source, string messageTemplate, params object[] propertyValues)
    {
        if (_inner?.IsEnabled(level, area) == true)
            _inner.Log(level, area, source, messageTemplate, propertyValues);

        if (!Forwards(level, area) || Interlocked.Increment(ref _lines) > MaxLines)
            return;

        // Le message passe en argument, jamais comme format : ses accolades ne sont pas
        // interprétées une seconde fois.
        _log.Log(level >= LogEventLevel.Error ? LogLevel.Error : LogLevel.Warning,
            "Avalonia [{Area}]: {Message}", area, Format(messageTemplate, propertyValues));
    }

    /// <summary>
    /// Remplit le modèle d'Avalonia : chaque <c>{nom}</c> prend la valeur positionnelle
    /// suivante, quel que soit son nom. Un jeton sans valeur restante et une accolade
    /// sans fermante restent tels quels.
    /// </summary>
    public static string Format(string template, IReadOnlyList<object> values)
    {
        var output = new System.Text.StringBuilder();
        int next = 0;

        for (int i = 0; i < template.Length; i++)
        {
            int end = template[i] == '{' ? template.IndexOf('}', i + 1) : -1;
            if (end < 0)
            {
                output.Append(template[i]);
                continue;
            }

            output.Append(next < values.Count ? values[next] : template[i..(end + 1)]);
            next++;
            i = end;
        }

        return output.ToString();
    }
}
