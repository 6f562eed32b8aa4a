/*
 * Translates text by posting it, with a fixed system prompt, to a local Ollama server's
 * /api/generate endpoint, and refuses any model that looks cloud-backed. Static helpers normalize
 * language identifiers and probe /api/tags, both to check that the server is reachable and to pick
 * a preferred local model. On first use an instance resolves one model, from the options or from
 * that probe, and checks it through /api/show. It then caches the model in _resolvedModel for
 * later calls. Two static HttpClients are built once: a long-timeout client for generation and a
 * short-timeout client for probes; an injected HttpClient replaces only the first.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Microsoft.Extensions.Logging;

namespace Pelritor.Engines.Translation;

/// <summary>
/// Translates text between languages using a local Ollama model.
/// </summary>
public sealed class TranslationService : ITranslationService
{
    /// <summary>
    /// Whole-request timeout of SharedHttpClient, which carries the /api/show and /api/generate
    /// calls whenever no client was injected.
    /// </summary>
    private static readonly TimeSpan OllamaTimeout = TimeSpan.FromMinutes(2);
    private static readonly HttpClient SharedHttpClient;
    private static readonly HttpClient SharedPingClient;
    private readonly TranslateOptions _options;
    private readonly ILogger? _logger;
    private readonly HttpClient? _http;
    /// <summary>
    /// Set only by EnsureModelResolvedAsync, and only after the cloud checks pass. Nothing
    /// synchronizes it, so concurrent first calls may each resolve and assign it.
    /// </summary>
    private string? _resolvedModel;

    /// <summary>
    /// Every argument is optional: null options become defaults, and a null httpClient makes
    /// requests fall back to SharedHttpClient.
    /// </summary>
    public TranslationService(TranslateOptions? options = null, HttpClient? httpClient = null, ILogger? logger = null)
    {
        _options = options ?? new TranslateOptions();
        _http = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Keys compare case-insensitively, so "THAI" and "Thai" both give "th". Regional variants
    /// collapse, so "zh-tw" becomes "zh" and "bn-bd" becomes "bn".
    /// </summary>
    private static readonly Dictionary<string, string> LanguageMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["th"] = "th", ["thai"] = "th", ["ไทย"] = "th",
        ["id"] = "id", ["indonesian"] = "id", ["bahasa indonesia"] = "id",
        ["en"] = "en", ["english"] = "en",
        ["es"] = "es", ["spanish"] = "es", ["español"] = "es",
        ["fr"] = "fr", ["french"] = "fr", ["français"] = "fr",
        ["de"] = "de", ["german"] = "de", ["deutsch"] = "de",
        ["zh"] = "zh", ["chinese"] = "zh", ["zh-cn"] = "zh", ["zh-tw"] = "zh",
        ["hi"] = "hi", ["hindi"] = "hi", ["हिन्दी"] = "hi",
        ["ja"] = "ja", ["japanese"] = "ja", ["日本語"] = "ja",
        ["ko"] = "ko", ["korean"] = "ko", ["한국어"] = "ko",
        ["ru"] = "ru", ["russian"] = "ru", ["русский"] = "ru",
        ["pt"] = "pt", ["portuguese"] = "pt", ["português"] = "pt",
        ["ar"] = "ar", ["arabic"] = "ar", ["العربية"] = "ar",
        ["ne"] = "ne", ["nepali"] = "ne", ["नेपाली"] = "ne",
        ["it"] = "it", ["italian"] = "it", ["italiano"] = "it",
        ["nl"] = "nl", ["dutch"] = "nl", ["nederlands"] = "nl",
        ["pl"] = "pl", ["polish"] = "pl", ["polski"] = "pl",
        ["tr"] = "tr", ["turkish"] = "tr", ["türkçe"] = "tr",
        ["uk"] = "uk", ["ukrainian"] = "uk", ["українська"] = "uk",
        ["vi"] = "vi", ["vietnamese"] = "vi", ["tiếng việt"] = "vi",
        ["bn"] = "bn", ["bn-bd"] = "bn", ["bengali"] = "bn", ["bangla"] = "bn", ["বাংলা"] = "bn",
        ["fa"] = "fa", ["persian"] = "fa", ["farsi"] = "fa", ["فارسی"] = "fa",
    };

    /// <summary>
    /// Supplies the language name placed in the system prompt. A code with no entry makes
    /// LanguageDisplayName return its caller's input unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> CodeToNameMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = "English", ["es"] = "Spanish", ["fr"] = "French", ["de"] = "German",
        ["zh"] = "Chinese", ["hi"] = "Hindi", ["ja"] = "Japanese", ["ko"] = "Korean",
        ["ru"] = "Russian", ["pt"] = "Portuguese", ["ar"] = "Arabic", ["ne"] = "Nepali",
        ["it"] = "Italian", ["nl"] = "Dutch", ["pl"] = "Polish", ["tr"] = "Turkish",
        ["th"] = "Thai", ["id"] = "Indonesian", ["uk"] = "Ukrainian", ["vi"] = "Vietnamese",
        ["bn"] = "Bengali", ["fa"] = "Persian",
    };

    static TranslationService()
    {
        // Proxy and redirects are disabled, so requests go straight to the configured endpoint.
        // Connecting may take up to 5 seconds, and the whole request is limited by OllamaTimeout.
        var socketsHandler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(5),
        };
        var client = new HttpClient(socketsHandler)
        {
            Timeout = OllamaTimeout,
        };

        SharedHttpClient = client;

        // Probe settings: 1 second to connect and 2 seconds per request, so an absent server is
        // reported quickly.
        var pingSocketsHandler = new SocketsHttpHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(1),
        };
        var pingClient = new HttpClient(pingSocketsHandler)
        {
            Timeout = TimeSpan.FromSeconds(2),
        };

        SharedPingClient = pingClient;
    }

    /// <summary>
    /// Normalizes a language identifier (ISO code, name, or endonym) to an ISO 639-1 code.
    /// </summary>
    public static string NormalizeLanguage(string? lang)
    {
        // A null or blank identifier defaults to English.
        if (string.IsNullOrWhiteSpace(lang)) return "en";
        var trimmed = lang.Trim();
        // Unknown identifiers pass through trimmed and lowercased, so " SW " becomes "sw".
        return LanguageMap.TryGetValue(trimmed, out var code) ? code : trimmed.ToLowerInvariant();
    }

    public static string LanguageDisplayName(string code)
    {
        var normalized = NormalizeLanguage(code);
        // The fallback is the original argument, not the normalized code: "Swahili" normalizes to
        // "swahili", has no entry, and is returned as "Swahili".
        return CodeToNameMap.TryGetValue(normalized, out var name) ? name : code;
    }

    public static bool IsCloudModel(string? modelName)
    {
        if (string.IsNullOrWhiteSpace(modelName)) return false;

        var normalized = modelName.Trim();
        // The last test matches "cloud" anywhere in the name, so it also covers the three before
        // it. For example, "mycloudmodel:7b" is treated as a cloud model.
        return normalized.EndsWith("-cloud", StringComparison.OrdinalIgnoreCase)
            || normalized.EndsWith(":cloud", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("-cloud:", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/cloud", StringComparison.OrdinalIgnoreCase)
            || normalized.IndexOf("cloud", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Reads an entry from /api/tags or an /api/show response. It counts as cloud if its name looks
    /// cloud, if it has a non-blank remote_host or remote_model, or if details.parent_model looks
    /// cloud.
    /// </summary>
    public static bool IsCloudModelElement(JsonElement modelElement)
    {
        if (modelElement.TryGetProperty("name", out var nameElement)
            && IsCloudModel(nameElement.GetString()))
        {
            return true;
        }

        if (modelElement.TryGetProperty("remote_host", out var hostElement)
            && !string.IsNullOrWhiteSpace(hostElement.GetString()))
        {
            return true;
        }

        if (modelElement.TryGetProperty("remote_model", out var remoteModelElement)
            && !string.IsNullOrWhiteSpace(remoteModelElement.GetString()))
        {
            return true;
        }

        if (modelElement.TryGetProperty("details", out var detailsElement)
            && detailsElement.TryGetProperty("parent_model", out var parentModelElement)
            && IsCloudModel(parentModelElement.GetString()))
        {
            return true;
        }

        return false;
    }

    public static async System.Threading.Tasks.Task<bool> IsLocalOllamaAvailableAsync(CancellationToken cancellationToken = default)
    {
        // Every failure returns false rather than an exception, including a timeout and
        // cancellation by the caller.
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source fires after TranslatorConverter.CheckLimit or on the caller's
            // token, whichever comes first; the ping client's own 2-second timeout also applies.
            cts.CancelAfter(TranslatorConverter.CheckLimit);
            using var response = await SharedPingClient.GetAsync(new Uri(OllamaEndpoint.Base, "/api/tags"), cts.Token);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Local Ollama may not be running.
            return false;
        }
    }

    public static async System.Threading.Tasks.Task<string?> GetPreferredLocalOllamaModelAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(TimeSpan.FromSeconds(2));
            using var res = await SharedPingClient.GetAsync(new Uri(OllamaEndpoint.Base, "/api/tags"), cts.Token);
            if (!res.IsSuccessStatusCode) return null;
            using var stream = await res.Content.ReadAsStreamAsync(cts.Token);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cts.Token);
            if (doc.RootElement.TryGetProperty("models", out var modelsEl) && modelsEl.ValueKind == JsonValueKind.Array)
            {
                // Cloud entries and entries without a name are dropped before any preference is
                // applied.
                var localModels = modelsEl.EnumerateArray()
                    .Where(m => !IsCloudModelElement(m))
                    .Select(m => m.TryGetProperty("name", out var n) ? n.GetString() : null)
                    .Where(n => !string.IsNullOrEmpty(n))
                    .Select(n => n!)
                    .ToList();

                if (localModels.Count == 0) return null;

                // Prefer translation-optimized models if available
                string[] preferred = { "translategemma", "qwen2.5", "llama3.2", "llama3", "mistral", "gemma2", "phi3", "phi4" };
                // The order of the preferred array decides, not the order of the models. With
                // models ["llama3:8b", "qwen2.5:7b"], "qwen2.5" is tried before "llama3", so
                // "qwen2.5:7b" is returned.
                foreach (var pref in preferred)
                {
                    var match = localModels.FirstOrDefault(n => n.StartsWith(pref, StringComparison.OrdinalIgnoreCase));
                    if (match != null) return match;
                }
                // When no name starts with a preferred prefix, the first local model in server
                // order is used.
                return localModels[0];
            }
        }
        catch
        {
            // Ollama may be unavailable.
        }

        // Reached when "models" is missing or not an array, or when the request or parsing threw.
        return null;
    }

    /// <summary>
    /// Resolution order: the cached model, then an explicit model from the options, then the
    /// preferred local model. Each candidate is checked by name and through /api/show before it is
    /// cached. A refusal leaves the cache empty, so the next call tries again.
    /// </summary>
    private async Task<string> EnsureModelResolvedAsync(CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(_resolvedModel))
        {
            return _resolvedModel!;
        }

        if (!string.IsNullOrWhiteSpace(_options.Model))
        {
            // The cheap name test runs first. CheckModelRemoteCloudAsync runs only if the name
            // passes, and it throws model-not-found when /api/show returns 404.
            if (IsCloudModel(_options.Model) || await CheckModelRemoteCloudAsync(_options.Model!, cancellationToken))
            {
                throw new ConversionRefusedException("error.translation_cloud_model_forbidden");
            }
            _resolvedModel = _options.Model;
            return _resolvedModel!;
        }

        var preferred = await GetPreferredLocalOllamaModelAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(preferred))
        {
            // Passes the endpoint address as an argument for the refusal message.
            throw new ConversionRefusedException("engines.package.translator.no_model", OllamaEndpoint.Address);
        }

        // Although the probe already filtered cloud entries from /api/tags, the chosen name is
        // checked again through /api/show before it is cached.
        if (IsCloudModel(preferred) || await CheckModelRemoteCloudAsync(preferred, cancellationToken))
        {
            throw new ConversionRefusedException("error.translation_cloud_model_forbidden");
        }

        _resolvedModel = preferred;
        return _resolvedModel!;
    }

    /// <summary>
    /// True means "treat as cloud". Every non-success status other than 404, and every exception,
    /// also yields true, so resolution refuses the model.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> CheckModelRemoteCloudAsync(string modelName, CancellationToken cancellationToken)
    {
        try
        {
            var client = _http ?? SharedHttpClient;
            var payload = new { model = modelName };
            using var response = await client.PostAsJsonAsync(new Uri(OllamaEndpoint.Base, "/api/show"), payload, cancellationToken);
            if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            {
                throw new ConversionRefusedException("error.translation_model_not_found");
            }
            if (!response.IsSuccessStatusCode) return true;
            using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
            return IsCloudModelElement(doc.RootElement);
        }
        catch (ConversionRefusedException)
        {
            throw;
        }
        catch
        {
            return true; // fail secure if /api/show fails or model is unknown
        }
    }

    public async System.Threading.Tasks.Task<string> TranslateTextAsync(string text, string toLang, string fromLang = "auto", CancellationToken cancellationToken = default)
    {
        // Null, empty or whitespace input comes back unchanged without contacting the server.
        if (string.IsNullOrWhiteSpace(text)) return text;

        var targetLang = NormalizeLanguage(toLang);
        // A blank source or "auto" stays "auto"; any other source is normalized like the target.
        var sourceLang = string.IsNullOrWhiteSpace(fromLang) || fromLang.Equals("auto", StringComparison.OrdinalIgnoreCase)
            ? "auto" : NormalizeLanguage(fromLang);

        // For example, toLang "German" with fromLang "de" normalizes to "de" on both sides. The
        // text is then returned without resolving a model or sending a request.
        if (string.Equals(sourceLang, targetLang, StringComparison.OrdinalIgnoreCase))
        {
            return text;
        }

        var model = await EnsureModelResolvedAsync(cancellationToken);
        return await TranslateWithLocalOllamaAsync(text, targetLang, sourceLang, model, cancellationToken);
    }

    public async System.Threading.Tasks.Task<IReadOnlyList<string>> TranslateBatchAsync(IReadOnlyList<string> texts, string toLang, string fromLang = "auto", CancellationToken cancellationToken = default)
    {
        // An empty list returns at once, before any model resolution or network call.
        if (texts.Count == 0) return Array.Empty<string>();

        // Resolve model once for the whole batch if not resolved
        await EnsureModelResolvedAsync(cancellationToken);

        // One sequential request per text, with results kept in input order. Blank entries and
        // entries whose source equals the target are copied through unchanged.
        var results = new List<string>(texts.Count);
        foreach (var text in texts)
        {
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(await TranslateTextAsync(text, toLang, fromLang, cancellationToken));
        }
        return results;
    }

    private async Task<string> TranslateWithLocalOllamaAsync(string text, string targetLang, string sourceLang, string model, CancellationToken cancellationToken)
    {
        var targetName = LanguageDisplayName(targetLang);
        // The target is named by its display name, for example "de" becomes "German". Codes with
        // no entry are inserted as they came in.
        var systemPrompt = "You are a professional book and document translator. Translate the given text into " + targetName + ".\n"
            + "Rules:\n"
            + "- Preserve all formatting tags (such as <b>, <i>, <a>, <div>, etc.) and slot tags (<s0>, <s1>, etc.) exactly.\n"
            + "- Maintain the exact same paragraph and line structure.\n"
            + "- Output ONLY the translated text without commentary, intro, rules, or explanation.";

        // With stream false, Ollama answers with a single JSON object whose "response" field holds
        // the whole output. think false and a low temperature are also sent.
        var payload = new
        {
            model = model,
            system = systemPrompt,
            prompt = text,
            stream = false,
            think = false,
            options = new
            {
                temperature = 0.1
            }
        };

        using var response = await (_http ?? SharedHttpClient).PostAsJsonAsync(new Uri(OllamaEndpoint.Base, "/api/generate"), payload, cancellationToken);
        // A non-success status throws HttpRequestException, which is not turned into a
        // ConversionRefusedException here.
        response.EnsureSuccessStatusCode();

        using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        if (doc.RootElement.TryGetProperty("response", out var responseElement))
        {
            var result = responseElement.GetString();
            if (result != null && !string.IsNullOrWhiteSpace(result))
            {
                return StripThinkTags(result).Trim();
            }
        }

        // Reached when "response" is missing, null or blank.
        throw new ConversionRefusedException("error.translation_empty_response");
    }

    /// <summary>
    /// Singleline lets "." cross newlines, and the lazy ".*?" removes each block on its own. For
    /// example, "&lt;think&gt;a&lt;/think&gt;Hola&lt;think&gt;b&lt;/think&gt;" becomes "Hola".
    /// </summary>
    private static string StripThinkTags(string text)
    {
        // qwen3.5 and other reasoning models sometimes output <think> tags.
        return Regex.Replace(text, @"<think>.*?</think>", "", RegexOptions.Singleline).Trim();
    }
}
