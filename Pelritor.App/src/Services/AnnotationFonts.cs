using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Pelritor.Engines.Annotations;
using SkiaSharp;

namespace Pelritor.App.Services;

/// <summary>
/// Supplies AnnotationPainter with the typefaces for the chosen UI language, so
/// that text drawn on pictures is legible in the language of the interface.
/// </summary>
/// <remarks>
/// Fonts are specified by family name, resolved by SkiaSharp itself through
/// native family matching. Fonts ship with the application: the embedded bold
/// faces are loaded on first use.
/// </remarks>
internal static partial class AnnotationFonts
{
    /// <summary>Prefix marking a family name embedded in the application.</summary>
    private const string EmbeddedPrefix = "fonts:Pelritor#";

    /// <summary>Prefix marking a family name that SkiaSharp is to receive unquoted.</summary>
    private const string SystemPrefix = "fonts:System#";

    /// <summary>
    /// Language and font choice last applied -- calls with the same choice again
    /// do nothing.
    /// </summary>
    private static (string LanguageCode, bool SystemFont)? _chain;

    /// <summary>
    /// Points the painter at the fonts of another language.
    ///
    /// <paramref name="systemFont"/> asks for the user's own font family
    /// instead of the bundled one.
    /// </summary>
    public static void Use(string language, bool systemFont = false)
    {
        if (_chain is (var applied, var applied_system) && applied == language && applied_system == systemFont) return;

        _chain = (language, systemFont);

        AnnotationPainter.UseFonts(() => Chain(language, systemFont));

        var family = SoftPalette.FontFamilyFor(language, systemFont);

        AnnotationPainter.UseFallback(codePoint => FallbackFor(codePoint, family));
    }

    /// <summary>
    /// The faces named by the chosen family: embedded ones by their family name,
    /// the others through Skia's native matching.
    ///
    /// A single family name, a chain of them, or the default -- the format
    /// <see cref="SoftPalette.FontFamilies"/> documents.
    /// </summary>
    private static List<SKTypeface> Chain(string language, bool systemFont)
    {
        var chain = new List<SKTypeface>();

        foreach (var name in SoftPalette.FontFamilies(language, systemFont)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var resolved = name.StartsWith(SystemPrefix, StringComparison.Ordinal)
                ? name[SystemPrefix.Length..]
                : name;

            // A name that resolves to nothing leaves still the fonts resolved before.
            var typeface = resolved.StartsWith(EmbeddedPrefix, StringComparison.Ordinal)
                ? Embedded.Value.FirstOrDefault(f => f.FamilyName == resolved[EmbeddedPrefix.Length..])
                : resolved == "sans-serif"
                    // The generic name is not matched as a family.
                    ? null
                    // Kept only when Skia found the family asked for, not a substitute.
                    : SKFontManager.Default.MatchFamily(resolved, SKFontStyle.Bold) is { } matched
                      && string.Equals(matched.FamilyName, resolved, StringComparison.OrdinalIgnoreCase)
                        ? matched
                        : null;

            if (typeface is not null && !chain.Contains(typeface)) chain.Add(typeface);
        }

        return chain;
    }

    /// <summary>
    /// The bold faces embedded in the application.
    /// </summary>
    private static IReadOnlyList<SKTypeface> LoadEmbedded()
    {
        var faces = new List<SKTypeface>();

        try
        {
            foreach (var asset in AssetLoader.GetAssets(new Uri("avares://Pelritor/Assets/Fonts"), null))
            {
                if (!asset.AbsolutePath.Contains("-Bold.", StringComparison.Ordinal)) continue;

                using var stream = AssetLoader.Open(asset);
                using var data = SKData.Create(stream);
                var face = SKTypeface.FromData(data);
                if (face is not null) faces.Add(face);
            }
        }
        // The assets of the application: any failure reading them is the same as
        // their absence.
        catch (Exception exception) when (exception is System.IO.IOException or InvalidOperationException) { }

        return faces;
    }

    private static readonly Lazy<IReadOnlyList<SKTypeface>> Embedded = new(LoadEmbedded);
}
