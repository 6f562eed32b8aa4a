using System;
using System.Collections.Generic;

namespace Pelritor.App.Services;

/// <summary>Points a font family name at a page where it can be obtained: Microsoft's own font
/// pages where they exist, a few other official pages, and Google Fonts for everything else.
/// Fonts with no public page get no link at all.</summary>
public static class FontSources
{
    private const string AptosDownload = "https://www.microsoft.com/en-us/download/details.aspx?id=106087";

    /// <summary>Falls through to a Google Fonts search for the family.</summary>
    public static Uri? Url(string family)
    {
        if (NoPublicFontPage.Contains(family)) return null;
        if (IsAptos(family)) return new Uri(AptosDownload);
        if (Microsoft.TryGetValue(family, out var slug))
            return new Uri("https://learn.microsoft.com/en-us/typography/font-list/" + slug);
        if (OtherOfficial.TryGetValue(family, out var url)) return new Uri(url);
        return new Uri("https://fonts.google.com/?query=" + Uri.EscapeDataString(family));
    }

    /// <summary>Direct Microsoft font pages.</summary>
    private static readonly IReadOnlyDictionary<string, string> Microsoft =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Arial"] = "arial",
            ["Calibri"] = "calibri",
            ["Calibri Light"] = "calibri",
            ["Cambria"] = "cambria",
            ["Cambria Math"] = "cambria-math",
            ["Courier New"] = "courier-new",
            ["DengXian"] = "dengxian",
            ["DengXian Light"] = "dengxian",
            ["等线"] = "dengxian",
            ["等线 Light"] = "dengxian",
            ["Tahoma"] = "tahoma",
            ["Times New Roman"] = "times-new-roman",
        };

    /// <summary>No Microsoft page, but another official one.</summary>
    private static readonly IReadOnlyDictionary<string, string> OtherOfficial =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Helvetica Neue"] = "https://support.apple.com/en-us/108939",
            ["Lohit Devanagari"] = "https://github.com/example-maintainer/lohit",
        };

    /// <summary>Fonts with no public per-font page to send anyone to.</summary>
    private static readonly HashSet<string> NoPublicFontPage =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "맑은 고딕", "Malgun Gothic", "함초롬바탕", "HCR Batang",
            "함초롬돋움", "HCR Dotum", "MS Mincho", "MS Gothic", "MS PMincho", "MS PGothic",
            "Yu Mincho", "Yu Gothic", "Wingdings", "Wingdings 2", "Wingdings 3", "Webdings",
            "Symbol", "OpenSymbol",
        };

    /// <summary>Aptos and each of its named weights share one download.</summary>
    private static bool IsAptos(string family)
        => family.Equals("Aptos", StringComparison.OrdinalIgnoreCase)
        || family.StartsWith("Aptos ", StringComparison.OrdinalIgnoreCase);
}
