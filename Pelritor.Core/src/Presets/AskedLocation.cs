/*
 * Supports a preset that asks where to save. It tells whether a run yields one file, predicts the
 * name and extension that file would get, and turns the answer into a copy of the preset writing
 * to the chosen place. ForFile and ForFolder both go through InFolder, which switches off every
 * output option that would write elsewhere.
 */
using Pelritor.Core.Conversion;
using Pelritor.Core.Formats;

namespace Pelritor.Core.Presets;

/// <summary>What an "ask where to save" preset needs: whether it makes one result, the name it suggests,
/// and the copy of the preset writing where the user chose.</summary>
public static class AskedLocation
{
    /// <summary>Whether the preset, fed this many sources, makes a single result: one source, or a PDF merge,
    /// a multi-page TIFF, one archive, a media join or an image join.</summary>
    public static bool MakesOneResult(Preset preset, int sources)
    {
        // && binds tighter than ||, so each line is its own condition; a multi-page TIFF counts
        // only when the target is tiff.
        return sources == 1
            || preset.TargetFormat == "pdf" && preset.Pdf.MergeIntoSingle
            || preset.Image.MultiPageTiff && preset.TargetFormat == "tiff"
            || preset.PacksIntoOneArchive
            || preset.JoinsIntoOneMedia
            || preset.JoinsImages;
    }

    /// <summary>The name the preset's pattern would give a file of this source, tokens filled as a first run would,
    /// renaming applied, with the extension the preset gives.</summary>
    public static string SuggestedName(Preset preset, string presetName, string source, bool sourceIsFolder = false)
    {
        if (preset.IsCopyToFolder)
        {
            // Trimming the trailing separator makes a folder path that ends in a separator still
            // give the folder's name.
            return Path.GetFileName(Path.TrimEndingDirectorySeparator(source));
        }
        // The counter 1 and the current time fill the tokens as the first file of a run would. The
        // pattern is expanded, then renamed, then sanitized, with the source's bare name, or the
        // folder's name, handed to Sanitize.
        var tokens = new OutputPathResolver.Tokens(source, presetName, 1, DateTime.Now, sourceIsFolder);
        var pattern = OutputPathResolver.Sanitize(OutputPathResolver.Rename(OutputPathResolver.ExpandPattern(preset.Output.FileNamePattern, tokens), preset.Output.Renames),
            sourceIsFolder ? Path.GetFileName(Path.TrimEndingDirectorySeparator(source)) : FormatRegistry.NameWithoutExtension(source));
        var extension = Extension(preset, source);
        return extension.Length == 0 ? pattern : pattern + "." + extension;
    }

    /// <summary>The extension the preset's output is given — nothing when none is known.</summary>
    public static string Extension(Preset preset, string source)
    {
        if (preset.IsCopyToFolder)
        {
            return Path.GetExtension(source).TrimStart('.');
        }
        // The checks run in order: copy-to-folder keeps the source's own extension, a zipped
        // result is always zip, and only after that does the target format count.
        if (preset.Output.ZipResult)
        {
            return "zip";
        }
        // Keeping the source's format, a crop may still write another container than the source's
        if (preset.TargetFormat == "*" && preset.CropsVideo && FormatRegistry.Detect(source) is { } video && VideoCrop.TargetFor(video.Id) != video.Id)
        {
            return FormatRegistry.Get(VideoCrop.TargetFor(video.Id)).PrimaryExtension;
        }
        // A target id the registry does not know gives an empty extension, and SuggestedName then
        // leaves the name without a dot.
        return preset.TargetFormat == "*"
            ? FormatRegistry.ExtensionOf(source)
            : FormatRegistry.FindById(preset.TargetFormat)?.Extensions.FirstOrDefault() ?? "";
    }

    /// <summary>The preset writing into the folder of the chosen file, under the chosen file's name, asking no more.</summary>
    public static Preset ForFile(Preset preset, string chosenPath)
    {
        // GetFullPath resolves a relative choice against the current directory, both for the
        // folder and for ConfirmedPath.
        var copy = InFolder(preset, Path.GetDirectoryName(Path.GetFullPath(chosenPath)));
        // The chosen name replaces the pattern and its renaming.
        copy.Output.FileNamePattern = Path.GetFileNameWithoutExtension(chosenPath);
        copy.Output.Renames = [];
        copy.Output.ConfirmedPath = Path.GetFullPath(chosenPath);
        return copy;
    }

    /// <summary>The preset writing into the given folder, asking no more.</summary>
    public static Preset ForFolder(Preset preset, string folder) => InFolder(preset, folder);

    private static Preset InFolder(Preset preset, string folder)
    {
        var copy = preset.Clone();
        // Clearing KeepFoldersFrom and the subfolder rule, and turning off replacing or trashing
        // the original, keeps the result in the chosen folder and the source where it is.
        copy.Output.AskEveryTime = false;
        copy.Output.Location = OutputLocation.CustomFolder;
        copy.Output.CustomFolder = folder;
        copy.Output.KeepFoldersFrom = "";
        copy.Output.SubfolderOnlyForSeveralFiles = false;
        copy.Output.ReplaceOriginal = false;
        copy.Output.TrashOriginalAfterConvert = false;
        return copy;
    }
}
