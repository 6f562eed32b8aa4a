/*
 * The words for formats and their kinds as the pages show them: a format by its display name, a
 * kind by its text key (format.category.<kind>).
 */
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;

namespace Pelritor.App.ViewModels;

public static class FormatLabels
{
    public static string Name(ILocalizer loc, FileFormat format) => format.DisplayName;

    public static string Category(ILocalizer loc, FormatCategory category) => loc["format.category." + category];

    public static string NameAndCategory(ILocalizer loc, FileFormat format) => $"{Name(loc, format)} · {Category(loc, format.Category)}";

    /// <summary>The name of the format with this id, or the id itself for one the registry does not know.</summary>
    public static string NameOf(ILocalizer loc, string id) =>
        FormatRegistry.FindById(id) is { } format ? Name(loc, format) : id.ToUpperInvariant();
}
