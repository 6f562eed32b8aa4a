/*
 * Describes quick-menu styling: palette, motion and opacity values, plus per-layout texture
 * layers, which snapshots and named themes wrap. Each level has a DeepClone that copies nested
 * lists and objects. The snapshot, appearance, layout and layer classes each have a Validate that
 * throws ArgumentException on the first unknown or out-of-range value and then validates the level
 * below. The JSON converter reads an appearance, validates it, and returns null instead of
 * throwing when the input is not an object, fails to deserialize or fails validation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelritor.Core.Settings;

public sealed class QuickMenuAppearance
{
    public List<string> CustomColors { get; set; } = [];
    public double BaseOpacity { get; set; } = .32;
    public double TextureIntensity { get; set; } = .18;
    public double BackdropBlur { get; set; } = 16;
    public double TextSize { get; set; } = 18;
    [JsonConverter(typeof(Pelritor.Core.Presets.LenientEnumJsonConverter<QuickMenuMotion>))] public QuickMenuMotion Motion { get; set; } = QuickMenuMotion.SmoothBezier;
    public int MotionDurationMs { get; set; } = 210;
    public double MotionIntensity { get; set; } = .5;
    /// <summary>
    /// Keys are QuickMenuLayout names compared ordinally, so "ring" and "Ring" are different keys,
    /// and Validate rejects any key that is not an exact member name.
    /// </summary>
    public Dictionary<string, QuickMenuLayoutAppearance>
        PerLayout
    {
        get;
        set;
    } =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The custom color list and the dictionary are copied and each layout is cloned, so editing
    /// the clone leaves the original untouched.
    /// </summary>
    public QuickMenuAppearance DeepClone() => new()
    {
        Palette = Palette,
        CustomColors = [.. CustomColors],
        BaseOpacity = BaseOpacity,
        TextureIntensity = TextureIntensity,
        BackdropBlur = BackdropBlur,
        TextSize = TextSize,
        Motion = Motion,
        MotionDurationMs = MotionDurationMs,
        MotionIntensity = MotionIntensity,
        PerLayout = PerLayout.ToDictionary(pair => pair.Key, pair => pair.Value.DeepClone(), StringComparer.Ordinal)
    };

    [JsonConverter(typeof(Pelritor.Core.Presets.LenientEnumJsonConverter<QuickMenuPalette>))] public QuickMenuPalette Palette { get; set; }

    public IReadOnlyList<string> GetPaletteColors()
    {
        // Custom with an empty list, and any undefined palette value, fall back to the Logo
        // colors.
        string[] colors = Palette switch
        {
            QuickMenuPalette.Vivid => Vivid,
            QuickMenuPalette.Corporate => Corporate,
            QuickMenuPalette.Custom when CustomColors is { Count: > 0 } => CustomColors.ToArray(),
            _ => Logo
        };
        // A fresh array is returned, so callers never hold the shared static arrays.
        return colors.ToArray();
    }

    /// <summary>
    /// A missing layout yields a new object that is not stored, so changes to it are lost; use
    /// GetOrCreateLayout to keep them.
    /// </summary>
    public QuickMenuLayoutAppearance GetLayout(QuickMenuLayout layout) => PerLayout.TryGetValue(layout.ToString(), out var value) ? value : new();

    public QuickMenuLayoutAppearance GetOrCreateLayout(QuickMenuLayout layout)
    {
        // Undefined enum values are rejected so that no invalid key is ever stored.
        var key = Enum.IsDefined(layout) ? layout.ToString() : throw new ArgumentException("Unknown quick-menu layout.", nameof(layout));
        if (!PerLayout.TryGetValue(key, out var value)) PerLayout[key] = value = new();
        return value;
    }

    public void Validate()
    {
        if (!Enum.IsDefined(Palette) || !Enum.IsDefined(Motion)) throw new ArgumentException("Unknown appearance option.");
        // A null list, more than 12 entries, or any entry that is not #RRGGBB fails.
        if (CustomColors is null || CustomColors.Count > 12 || CustomColors.Any(color => !IsColor(color))) throw new ArgumentException("Custom palette must contain at most 12 #RRGGBB colours.");
        Range(BaseOpacity, 0, 1, nameof(BaseOpacity));
        Range(TextureIntensity, 0, 1, nameof(TextureIntensity));
        Range(BackdropBlur, 0, 30, nameof(BackdropBlur));
        Range(TextSize, 12, 28, nameof(TextSize));
        Range(MotionDurationMs, 40, 2000, nameof(MotionDurationMs));
        Range(MotionIntensity, 0, 1, nameof(MotionIntensity));
        // At most one entry per layout member (ten today); dictionary keys cannot repeat, so each
        // key names a different layout.
        if (PerLayout is null || PerLayout.Count > Enum.GetValues<QuickMenuLayout>().Length) throw new ArgumentException("Too many layout configurations.");
        foreach (var (key, layout) in PerLayout)
        {
            if (!Enum.GetNames<QuickMenuLayout>().Contains(key, StringComparer.Ordinal) || layout is null) throw new ArgumentException("Unknown layout configuration.");
            layout.Validate();
        }
    }

    /// <summary>
    /// A null value gives false, because null compared with 7 is false.
    /// </summary>
    public static bool IsColor(string? value) => value?.Length == 7 && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);
    internal static void Range(double value, double min, double max, string name)
    {
        if (!double.IsFinite(value) || value < min || value > max) throw new ArgumentOutOfRangeException(name, $"{name} must be between {min} and {max}.");
    }

    private static readonly string[] Logo = ["#FFE89C", "#FE8453", "#4DB878", "#A175CB", "#877BE7"];
    private static readonly string[] Vivid = ["#FFBD2E", "#FF647C", "#36C996", "#42A5F5", "#A875F4", "#F078C5"];
    private static readonly string[] Corporate = ["#326484", "#588C9A", "#50786D", "#7F7496", "#A68553", "#65788A"];
}

public sealed class QuickMenuLayoutAppearance
{
    public List<QuickMenuTextureLayer> Layers { get; set; } = [];
    public QuickMenuLayoutAppearance DeepClone() => new() { Layers = Layers.Select(layer => layer.DeepClone()).ToList() };
    public void Validate()
    {
        // Zero to four layers are allowed, and none may be null.
        if (Layers is null || Layers.Count > 4 || Layers.Any(layer => layer is null)) throw new ArgumentException("A layout supports zero to four texture layers.");
        foreach (var layer in Layers) layer.Validate();
    }
}

public sealed class QuickMenuTextureLayer
{
    public const string DefaultTextureId = "builtin:default";
    public string TextureId { get; set; } = DefaultTextureId;
    public bool Enabled { get; set; } = true;
    public double Opacity { get; set; } = 1;
    public double Scale { get; set; } = 1;
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }

    /// <summary>
    /// A memberwise copy is enough because every property is a value type or a string.
    /// </summary>
    public QuickMenuTextureLayer DeepClone() => (QuickMenuTextureLayer)MemberwiseClone();
    public void Validate()
    {
        if (!IsTextureId(TextureId)) throw new ArgumentException("Texture reference must be a managed ID.");
        QuickMenuAppearance.Range(Opacity, 0, 1, nameof(Opacity));
        QuickMenuAppearance.Range(Scale, .25, 4, nameof(Scale));
        QuickMenuAppearance.Range(OffsetX, -1, 1, nameof(OffsetX));
        QuickMenuAppearance.Range(OffsetY, -1, 1, nameof(OffsetY));
    }
    /// <summary>
    /// Accepts the built-in id, or "sha256:" plus 64 lowercase hex digits (7 + 64 = 71 characters);
    /// uppercase hex fails.
    /// </summary>
    public static bool IsTextureId(string? value) => value == DefaultTextureId || (value is not null && value.Length == 71 && value.StartsWith("sha256:", StringComparison.Ordinal) && value.AsSpan(7).IndexOfAnyExcept("0123456789abcdef") < 0);
}

public sealed class QuickMenuAppearanceSnapshot
{
    public QuickMenuLayout Layout { get; set; }
    public QuickMenuFinish Finish { get; set; }
    /// <summary>
    /// Null means no tint; any other value must be #RRGGBB.
    /// </summary>
    public string? ButtonColor { get; set; }
    public QuickMenuAppearance Appearance { get; set; } = new();
    public QuickMenuAppearanceSnapshot DeepClone() => new(){Layout=Layout,Finish=Finish,ButtonColor=ButtonColor,Appearance=Appearance.DeepClone()};
    public void Validate()
    {
        if (!Enum.IsDefined(Layout) || !Enum.IsDefined(Finish)) throw new ArgumentException("Unknown menu geometry or finish.");
        if (ButtonColor is not null && !QuickMenuAppearance.IsColor(ButtonColor)) throw new ArgumentException("Tint must be #RRGGBB.");
        if (Appearance is null) throw new ArgumentException("Missing appearance.");
        Appearance.Validate();
    }
}

public sealed class QuickMenuAppearanceTheme
{
    /// <summary>
    /// A new theme gets a 32-digit hex GUID with no hyphens, and DeepClone keeps the same Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public QuickMenuAppearanceSnapshot Snapshot { get; set; } = new();
    public QuickMenuAppearanceTheme DeepClone() => new() { Id = Id, Name = Name, Snapshot = Snapshot.DeepClone() };
}

public sealed class QuickMenuAppearanceJsonConverter : JsonConverter<QuickMenuAppearance>
{
    public override QuickMenuAppearance? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // The whole value is parsed first, so the reader moves past it even when the result is
        // discarded; a JSON null or array gives null.
        using var document = JsonDocument.ParseValue(ref reader);
        if (document.RootElement.ValueKind != JsonValueKind.Object) return null;
        try
        {
            // Deserializes with the context's type info rather than the options passed in, then
            // validates before returning.
            var value = JsonSerializer.Deserialize(document.RootElement, PelritorJsonContext.Default.QuickMenuAppearance);
            value?.Validate();
            return value;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
    public override void Write(Utf8JsonWriter writer, QuickMenuAppearance value, JsonSerializerOptions options) => JsonSerializer.Serialize(writer, value, PelritorJsonContext.Default.QuickMenuAppearance);
}
