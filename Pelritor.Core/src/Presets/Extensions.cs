/*
 * Turns three kinds of tool preset (metadata edit, image edit, hide) into plain Convert presets,
 * and writes the person's last choices back onto the tool preset so the editor shows them next
 * time. MetadataEdits filters its keys whenever they are assigned, so a preset read back from JSON
 * can carry only well-formed field keys. ImageEditTool and HideTool choose the target through
 * FormatRegistry and RoutePlanner, where "*" means the file keeps its own format. HideTool also
 * works in image-relative coordinates from 0 to 1, clamps dragged areas, and maps them onto pixels
 * and mosaic cells. The two JSON converters read enum names case-insensitively and yield null for
 * anything else instead of failing.
 */
namespace Pelritor.Core.Presets;

using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;

public sealed partial class MetadataEdits
{
    // Field names [A-Za-z0-9_-]+ joined by a colon; other keys stay outside
    // Set and Remove.
    public static bool IsFieldKey(string key) => FieldKey().IsMatch(key);

    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline fails too; "abc:def" matches, while
    /// "abc:def:ghi" and "a b:c" do not.
    /// </summary>
    [GeneratedRegex(@"\A[A-Za-z0-9_-]+:[A-Za-z0-9_-]+\z")]
    private static partial Regex FieldKey();

    public Dictionary<string, List<string>> Set
    {
        get => _set;
        // A null assignment becomes empty; entries with a bad key or a null list are dropped, null
        // items inside lists are removed, and each list is rebuilt, so the caller's lists are
        // never stored here.
        set => _set = (value ?? []).Where(e => IsFieldKey(e.Key)
            && e.Value is not null).ToDictionary(e => e.Key,
            e => e.Value.Where(item => item is not null).ToList());
    }

    public List<string> Remove
    {
        get => _remove;
        // The null test must come before IsFieldKey, because the regex cannot match a null string;
        // Distinct keeps the first occurrence of each key in order.
        set => _remove = (value ?? []).Where(key => key is not null
            && IsFieldKey(key)).Distinct().ToList();
    }

    public bool RemoveLocation { get; set; }
    public bool RemoveAll { get; set; }

    /// <summary>
    /// Derived from the other members, so it is left out of JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => Set.Count == 0 && Remove.Count == 0
        && !RemoveLocation && !RemoveAll;

    /// <summary>
    /// Assignments go through the filtering setters, and every list is copied, so edits to the
    /// clone never reach this instance.
    /// </summary>
    public MetadataEdits Clone() => new()
    {
        Set = Set.ToDictionary(e => e.Key, e => e.Value.ToList()),
        Remove = [.. Remove],
        RemoveLocation = RemoveLocation,
        RemoveAll = RemoveAll,
    };

    /// <summary>
    /// Both setters replace null with an empty collection, so Set and Remove never return null.
    /// </summary>
    private Dictionary<string, List<string>> _set = [];
    private List<string> _remove = [];
}

public static class MetadataTool
{
    // Metadata is not a Tool signal: a file that keeps its name and folder
    // converts in place.
    public static Preset ConversionOf(Preset tool, MetadataEdits edits,
        bool replaceOriginal)
    {
        Preset preset = tool.Clone();
        // Clearing Tool and the sub-presets makes the clone a single plain conversion;
        // OnlyIfSmaller is switched off whatever the tool had.
        preset.Kind = PresetKind.Convert;
        preset.Tool = null;
        preset.SubPresetIds = [];
        preset.TargetFormat = "*";
        preset.Metadata = edits.Clone();
        preset.Output.ReplaceOriginal = replaceOriginal;
        preset.Output.OnlyIfSmaller = false;
        return preset;
    }

    /// <summary>
    /// Reads the same flag that Remember writes, so the choice persists on the tool preset between
    /// runs.
    /// </summary>
    public static bool ReplacesOriginal(Preset tool)
        => tool.Output.ReplaceOriginal;

    public static void Remember(Preset tool, bool replaceOriginal)
        => tool.Output.ReplaceOriginal = replaceOriginal;
}

public static class ImageEditTool
{
    public const string FallbackTarget = "png";
    // `*` keeps each file's own format.
    public static readonly IReadOnlyList<string> Targets =
        ["png", "jpg", "webp", "avif", "heic", "gif", "bmp", "tiff", "ico"];
    public static readonly IReadOnlySet<string> LossyTargets =
        new HashSet<string> { "jpg", "webp", "avif", "heic" };
    public static readonly IReadOnlyList<ResizeMode> ResizeModes =
        [ResizeMode.None, ResizeMode.Percent, ResizeMode.LongEdge,
        ResizeMode.Width, ResizeMode.Custom];

    /// <summary>
    /// An unknown id yields null, which never equals Image, so unknown formats cannot be edited.
    /// </summary>
    public static bool CanEdit(string sourceFormat)
        => FormatRegistry.FindById(sourceFormat)?.Category
        == FormatCategory.Image;

    // Only the targets that some source format reaches.
    public static IReadOnlyList<string> TargetsFrom(
        IEnumerable<string> sourceFormats, RoutePlanner planner)
    {
        // Duplicates are removed so the planner is asked only once for each source and target
        // pair.
        List<string> sources = [.. sourceFormats.Distinct()];
        // The order follows Targets, not the sources; a target stays if any one source has a route
        // to it. "*" is never in the result, and with no sources the list is empty.
        List<string> targets = [
            .. Targets.Where(target => sources.Any(source =>
                planner.Plan(source, target, false, false) is not null)),
        ];
        return [.. targets];
    }

    public static string TargetFor(string sourceFormat, string chosen,
        RoutePlanner planner)
    {
        // An explicit choice is returned without asking the planner.
        if (chosen != "*")
        {
            return chosen;
        }

        // "*" is used only when the format is known, writable and routable to itself; an unknown
        // id falls back to "png".
        FileFormat? format = FormatRegistry.FindById(sourceFormat);
        return format?.Writable == true
            && planner.Plan(sourceFormat, sourceFormat, false, false) is not null
            ? "*" : FallbackTarget;
    }

    // The Job that runs once: image options are the Job's own, ready for any
    // number of Files at run.
    public static Preset ConversionOf(Preset tool, string targetFormat,
        ImageOptions image)
    {
        Preset preset = tool.Clone();
        preset.Kind = PresetKind.Convert;
        preset.Tool = null;
        preset.SubPresetIds = [];
        preset.TargetFormat = targetFormat;
        // Cloned so later changes to the caller's options do not reach the preset; unlike
        // MetadataTool, Output is left as the tool had it.
        preset.Image = image.Clone();
        return preset;
    }

    // The editor keeps what the person touched, target included, between Tasks.
    public static void Remember(Preset tool, string targetFormat,
        ImageOptions image)
    {
        // Fields are copied onto the tool's existing ImageOptions rather than replacing it, so
        // fields not listed here, such as HiddenAreas and the hide settings, keep the tool's
        // values.
        tool.TargetFormat = targetFormat;
        ImageOptions options = tool.Image;
        options.Resize = image.Resize;
        options.ResizePercent = image.ResizePercent;
        options.LongEdge = image.LongEdge;
        options.Width = image.Width;
        // Read from a fresh clone, so whatever Clone copies is not shared with the caller's image.
        options.CustomSize = image.Clone().CustomSize;
        options.MinShortEdge = image.MinShortEdge;
        options.Rotation = image.Rotation;
        options.Flip = image.Flip;
        options.Grayscale = image.Grayscale;
        options.Quality = image.Quality;
    }
}

public static class HideTool
{
    public const string FallbackTarget = "png";
    /// <summary>
    /// Every strength is clamped into 1..10 before use.
    /// </summary>
    public const int MinStrength = 1;
    public const int MaxStrength = 10;
    public const int DefaultStrength = 5;
    // The effect grows with strength as a share of the shorter image side,
    // never below MinEffectPixels.
    public const double MinEffectPixels = 8;
    public const double MinAreaSide = 0.004;

    public static bool CanHide(string sourceFormat)
        => FormatRegistry.FindById(sourceFormat)?.Category
        == FormatCategory.Image;

    // Hide keeps the file's own format when the planner writes it; image
    // files that cannot keep theirs get the PNG fallback rather than a
    // refusal.
    public static string TargetFor(string sourceFormat, RoutePlanner planner)
    {
        FileFormat? format = FormatRegistry.FindById(sourceFormat);
        return format?.Writable == true
            && planner.Plan(sourceFormat, sourceFormat, false, false) is not null
            ? "*" : FallbackTarget;
    }

    // Convert with an ImageOptions.HiddenAreas list, each area clamped and
    // the strength kept in range.
    public static Preset ConversionOf(Preset tool, string targetFormat,
        IEnumerable<HiddenArea> areas)
    {
        Preset preset = tool.Clone();
        preset.Kind = PresetKind.Convert;
        preset.Tool = null;
        preset.SubPresetIds = [];
        preset.TargetFormat = targetFormat;
        // Clamp returns null for an area with nothing left inside the image, and OfType drops
        // those nulls, so only usable areas are stored.
        preset.Image.HiddenAreas = [.. areas.Select(Clamp).OfType<HiddenArea>()];
        // The strength comes from the tool's own settings and is clamped here, since it may have
        // been saved out of range.
        preset.Image.HideStrength = ClampStrength(preset.Image.HideStrength);
        preset.Output.OnlyIfSmaller = false;
        return preset;
    }

    // The editor keeps what the person touched between Tasks.
    public static void Remember(Preset tool, HideStyle style, int strength)
    {
        tool.Image.HideStyle = style;
        tool.Image.HideStrength = ClampStrength(strength);
    }

    public static int ClampStrength(int strength)
        => Math.Clamp(strength, MinStrength, MaxStrength);

    /// <summary>
    /// For 1000x600 at strength 5: 600 × (0.015 + 0.025) = 24 pixels. For 100x100 at strength 1:
    /// 100 × 0.02 = 2, raised to 8. A side of zero counts as 1.
    /// </summary>
    public static double EffectSize(int strength, int width, int height)
        => Math.Max(MinEffectPixels, Math.Min(Math.Max(1, width),
            Math.Max(1, height)) * (0.015 + 0.005 * ClampStrength(strength)));

    // A dragged rectangle, whatever the order of its corners, is clamped
    // inside the image; null when nothing of it is left.
    public static HiddenArea? Clamp(HiddenArea area)
    {
        // NaN or infinite coordinates cannot be clamped to a meaningful place, so the area is
        // dropped.
        if (!double.IsFinite(area.X) || !double.IsFinite(area.Y)
            || !double.IsFinite(area.Width) || !double.IsFinite(area.Height))
        {
            return null;
        }

        // Min and Max accept negative sizes from right-to-left drags: X=0.8 with Width=-0.3 gives
        // left 0.5 and right 0.8.
        double left = Math.Clamp(Math.Min(area.X, area.X + area.Width), 0, 1);
        double right = Math.Clamp(Math.Max(area.X, area.X + area.Width), 0, 1);
        double top = Math.Clamp(Math.Min(area.Y, area.Y + area.Height), 0, 1);
        double bottom = Math.Clamp(Math.Max(area.Y, area.Y + area.Height), 0, 1);
        // An area that is empty after clamping yields null: X=1.2 with Width=0.3 clamps both edges
        // to 1.
        return right > left && bottom > top
            ? new HiddenArea
            {
                X = left, Y = top,
                Width = right - left, Height = bottom - top,
                Style = area.Style,
            }
            : null;
    }

    // The pixels an area covers, bounds clamped inside a width x height
    // image and floored at one pixel; null when the image holds no pixel.
    public static (int X, int Y, int Width, int Height)? PixelBounds(
        HiddenArea area, int width, int height)
    {
        // Clamp runs again here, so unclamped input is handled as well.
        if (width <= 0 || height <= 0 || Clamp(area) is not { } a)
        {
            return null;
        }

        // The 1e-9 nudge lets a product that should be a whole number but lands just below it
        // still floor to that number.
        int left = Math.Clamp((int)Math.Floor(a.X * width + 1e-9), 0, width - 1);
        int top = Math.Clamp((int)Math.Floor(a.Y * height + 1e-9), 0, height - 1);
        // Clamping to at least left+1 keeps every area one pixel wide or more. For X=0.25 and
        // Width=0.5 on a 10-pixel width: left is floor(2.5)=2, right is ceil(7.5)=8, width 6.
        int right = Math.Clamp((int)Math.Ceiling((a.X + a.Width) * width - 1e-9),
            left + 1, width);
        int bottom = Math.Clamp((int)Math.Ceiling((a.Y + a.Height) * height - 1e-9),
            top + 1, height);
        return (left, top, right - left, bottom - top);
    }

    // Mosaic's cells and the cell containing a pixel, cells offset half a
    // cell so each lands on the nearest downscale sample.
    public static int CellOf(int pixel, double cell) => (int)Math.Floor((pixel + 0.5) / cell);
    /// <summary>
    /// CellStart is the first pixel whose CellOf equals index. With cell 4:
    /// CellOf(3)=floor(3.5/4)=0, CellOf(4)=1, and CellStart(1)=ceil(3.5)=4.
    /// </summary>
    public static int CellStart(int index, double cell) => (int)Math.Ceiling(index * cell - 0.5);
}

public sealed class LabelShowJsonConverter : JsonConverter<LabelShow?>
{
    /// <summary>
    /// With HandleNull on, Read also receives JSON null; that token is not a string, so the result
    /// is null.
    /// </summary>
    public override bool HandleNull => true;

    public override LabelShow? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
        {
            // Skip moves the reader past the whole object or array, which the serializer requires
            // before Read returns.
            reader.Skip();
            return null;
        }

        if (reader.TokenType != JsonTokenType.String)
        {
            return null;
        }

        string text = reader.GetString()!;
        // Names match case-insensitively, so "Always" and "always" read the same value; an unknown
        // name, number or boolean becomes null instead of an exception.
        string? name = Enum.GetNames<LabelShow>()
            .FirstOrDefault(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
        return name is null ? null : Enum.Parse<LabelShow>(name);
    }

    public override void Write(Utf8JsonWriter writer, LabelShow? value, JsonSerializerOptions options)
    {
        if (value is { } show)
        {
            writer.WriteStringValue(show.ToString());
        }
        else
        {
            writer.WriteNullValue();
        }
    }
}

public sealed class LabelDirectionJsonConverter : JsonConverter<LabelDirection?>
{
    public override bool HandleNull => true;

    /// <summary>
    /// Same rules as LabelShowJsonConverter: objects and arrays are skipped, anything that is not a
    /// matching name becomes null, and values are written by name.
    /// </summary>
    public override LabelDirection? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
        {
            reader.Skip();
            return null;
        }

        if (reader.TokenType != JsonTokenType.String)
        {
            return null;
        }

        string text = reader.GetString()!;
        string? name = Enum.GetNames<LabelDirection>()
            .FirstOrDefault(n => string.Equals(n, text, StringComparison.OrdinalIgnoreCase));
        return name is null ? null : Enum.Parse<LabelDirection>(name);
    }

    public override void Write(Utf8JsonWriter writer, LabelDirection? value, JsonSerializerOptions options)
    {
        if (value is { } direction)
        {
            writer.WriteStringValue(direction.ToString());
        }
        else
        {
            writer.WriteNullValue();
        }
    }
}
