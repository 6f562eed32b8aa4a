/*
 * The catalogue of icons a donut slice can show, by key and by section. The art is missing: each
 * icon is a plain placeholder shape (24×24, like the app's own icons). DefaultFor picks the icon a
 * preset shows when it names none: its tool's, or its target format's kind's.
 */
using Avalonia.Media;
using Pelritor.Core.Formats;
using Pelritor.Core.Presets;

namespace Pelritor.App.Controls;

/// <summary>The sections the icon picker groups the icons in.</summary>
public enum SliceIconCategory { General, FilesAndFolders, Pictures, CropAndTransform, PdfAndPages, VideoAndAudio, TextAndData, ShareAndMove }

public static class SliceIcons
{
    private const string Square = "M5 5h14v14H5Zm2 2v10h10V7Z";
    private const string Circle = "M12 3a9 9 0 1 1 0 18 9 9 0 0 1 0-18m0 2a7 7 0 1 0 0 14 7 7 0 0 0 0-14";
    private const string Triangle = "M12 3 22 20H2Zm0 4.2L5.5 18h13Z";
    private const string Diamond = "M12 2 22 12 12 22 2 12Zm0 2.8L4.8 12 12 19.2 19.2 12Z";

    private static readonly (SliceIconCategory Category, string Key, string Data)[] All =
    [
        (SliceIconCategory.General, "star", Diamond),
        (SliceIconCategory.General, "circle", Circle),
        (SliceIconCategory.General, "bolt", Triangle),
        (SliceIconCategory.FilesAndFolders, "file", Square),
        (SliceIconCategory.FilesAndFolders, "folder", Square),
        (SliceIconCategory.FilesAndFolders, "archive", Diamond),
        (SliceIconCategory.Pictures, "image", Square),
        (SliceIconCategory.Pictures, "palette", Circle),
        (SliceIconCategory.CropAndTransform, "crop", Square),
        (SliceIconCategory.CropAndTransform, "resize", Triangle),
        (SliceIconCategory.CropAndTransform, "rotate", Circle),
        (SliceIconCategory.PdfAndPages, "pdf", Square),
        (SliceIconCategory.PdfAndPages, "pages", Diamond),
        (SliceIconCategory.VideoAndAudio, "video", Triangle),
        (SliceIconCategory.VideoAndAudio, "music", Circle),
        (SliceIconCategory.TextAndData, "text", Square),
        (SliceIconCategory.TextAndData, "table", Diamond),
        (SliceIconCategory.ShareAndMove, "copy", Square),
        (SliceIconCategory.ShareAndMove, "share", Triangle),
    ];

    private static readonly Dictionary<string, Geometry> Shapes = new(StringComparer.Ordinal);

    /// <summary>The sections in picker order, each with its icon keys.</summary>
    public static IEnumerable<(SliceIconCategory Category, IReadOnlyList<string> Keys)> Categories =>
        All.GroupBy(i => i.Category).OrderBy(g => g.Key).Select(g => (g.Key, (IReadOnlyList<string>)g.Select(i => i.Key).ToList()));

    public static bool Exists(string? key) => key is not null && All.Any(i => i.Key == key);

    /// <summary>The icon's shape, or null for no icon or an unknown key.</summary>
    public static Geometry? Geometry(string? key)
    {
        if (key is null || All.FirstOrDefault(i => i.Key == key) is not { Data: { } data })
            return null;
        lock (Shapes)
        {
            if (!Shapes.TryGetValue(key, out var shape))
                Shapes[key] = shape = StreamGeometry.Parse(data);
            return shape;
        }
    }

    /// <summary>The keys whose name holds the search text (all of them for an empty search).</summary>
    public static IEnumerable<string> Search(string? text) =>
        All.Where(i => string.IsNullOrWhiteSpace(text) || i.Key.Replace('-', ' ').Contains(text.Trim(), StringComparison.OrdinalIgnoreCase))
           .Select(i => i.Key);

    /// <summary>The icon a preset shows when it names none.</summary>
    public static string DefaultFor(Preset preset)
    {
        if (preset.IsGroup) return "folder";
        if (preset.IsCopyToFolder) return "copy";
        if (preset.IsCropTool) return "crop";
        if (preset.IsTool) return "star";
        return FormatRegistry.FindById(preset.TargetFormat)?.Category switch
        {
            FormatCategory.Image or FormatCategory.Vector or FormatCategory.Animation => "image",
            FormatCategory.Pdf => "pdf",
            FormatCategory.Video => "video",
            FormatCategory.Audio => "music",
            FormatCategory.Archive => "archive",
            FormatCategory.Spreadsheet or FormatCategory.Data => "table",
            FormatCategory.Document or FormatCategory.Ebook or FormatCategory.Subtitle or FormatCategory.Presentation => "text",
            null => "circle",
            _ => "file",
        };
    }
}
