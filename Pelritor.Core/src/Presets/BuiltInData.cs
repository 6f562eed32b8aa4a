namespace Pelritor.Core.Presets;

/// <summary>What Pelritor knows of presets beyond one preset's own settings.</summary>
public static class BuiltInData
{
    /// <summary>The presets Pelritor comes with. It comes with none: a first start begins with an empty list,
    /// and the presets page's "add ready" stays off.</summary>
    public static IReadOnlyList<Preset> CreatePresets() => [];

    /// <summary>Whether the preset takes a folder as it is: it packs what it is given into one archive, or makes a folder or a disc image of it.</summary>
    public static bool AcceptsFolders(Preset preset) => preset.PacksIntoOneArchive || preset.TargetFormat is "folder" or "iso";
}
