namespace Pelritor.Core.Formats;

/// <summary>
/// Working out which of the files a user picked are pieces of one another: an
/// ESRI shapefile is one dataset spread across a <c>.shp</c>, a <c>.shx</c>, a
/// <c>.dbf</c> and maybe a <c>.prj</c>, and a file dialog's "choose several"
/// hands you either one of them or all of them, depending on the platform.
/// Handing one to a worker without the others converts the wrong data or
/// nothing at all.
/// <para>
/// Useful anywhere a set of picked or dropped paths is handed on, which must
/// not pass a shapefile's parts one conversion at a time.
/// </para>
/// </summary>
public static class CompanionFiles
{
    /// <summary>
    /// The extensions that follow a shapefile's <c>.shp</c> in one dataset,
    /// besides the <c>.shp</c> itself: Esri's required siblings of a version-1
    /// shapefile (<c>.shx</c>, <c>.dbf</c>), the ones every tool this supports
    /// writes besides them (<c>.prj</c>, <c>.cpg</c>), the spatial-index
    /// companions (<c>.sbn</c>, <c>.sbx</c>, <c>.fbn</c>, <c>.fbx</c>,
    /// <c>.ain</c>, <c>.aih</c>, the Arc-Info style <c>.atx</c> and
    /// <c>.ixs</c>/<c>.mxs</c>), the ArcGIS-written <c>.shp.xml</c>, and the
    /// <c>.qix</c>/<c>.qmd</c>/<c>.qpj</c> QGIS keeps next to a dataset.
    /// </summary>
    private static readonly string[] ShapefileParts =
        ["shx", "dbf", "prj", "cpg", "sbn", "sbx", "fbn", "fbx", "ain", "aih", "atx", "ixs", "mxs", "qix", "qmd", "qpj", "shp.xml"];

    /// <summary>
    /// The companions of the shapefile a path names, in their own order, taken
    /// from the folder beside the <c>.shp</c> rather than from a remembered
    /// list, because <c>.shp</c>, <c>.shx</c> and <c>.dbf</c> are required and
    /// the rest only probably exist. Nothing if the path is not a shapefile.
    /// </summary>
    public static IReadOnlyList<string> Of(string path)
    {
        if (!IsLocal(path) || !IsShapefile(path))
        {
            return [];
        }

        try
        {
            string shapefile = Path.GetFullPath(path);
            string? folder = Path.GetDirectoryName(shapefile);
            string name = Path.GetFileNameWithoutExtension(shapefile);
            if (folder is null || !Directory.Exists(folder))
            {
                return [];
            }

            // The dataset's own files are its name and a known rest, compared
            // without case because Windows, macOS and most exchanges are the
            // ones this normally meets. Ordering follows ShapefileParts so the
            // result reads the same on every host.
            return Directory.EnumerateFiles(folder, name + ".*")
                .Select(file => (Path: file, Part: PartOf(Path.GetFileName(file), name)))
                .Where(f => f.Part >= 0)
                .OrderBy(f => f.Part)
                .Select(f => f.Path)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // The folder may have vanished or may not be ours to read; one
            // conversion of the shapefile alone is what the user chose, and is
            // what actually failed or will fail, so say nothing here.
            return [];
        }
    }

    /// <summary>
    /// Removes the companions of the shapefiles among <paramref name="paths"/>
    /// from it, so that dragging a whole shapefile's folder in, or selecting
    /// one of its members together with the rest, converts the dataset once
    /// rather than handing its parts to the conversion tool one at a time.
    /// Companions whose parent is not in the list are kept: a lone <c>.dbf</c>
    /// is a DBase table in its own right, and a lone <c>.prj</c> is worth a
    /// conversion of its own.
    /// </summary>
    public static IReadOnlyList<string> WithoutCompanions(IReadOnlyList<string> paths)
    {
        var shapefiles = paths.Where(p => IsLocal(p) && IsShapefile(p))
            .Select(p => Key(Path.GetDirectoryName(Path.GetFullPath(p)) ?? "", Path.GetFileNameWithoutExtension(p)))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (shapefiles.Count == 0)
        {
            return paths;
        }

        return paths.Where(p => !IsCompanionOfOneOf(p, shapefiles)).ToList();
    }

    private static bool IsLocal(string path) => !path.Contains("://", StringComparison.Ordinal) && Path.IsPathFullyQualified(path);

    /// <summary>
    /// Whether a path names a companion of one of the shapefiles given, judged
    /// from its name rather than from what is on disk because the whole point
    /// is that <paramref name="path"/> need not still exist there.
    /// </summary>
    private static bool IsCompanionOfOneOf(string path, HashSet<string> shapefiles)
    {
        if (!IsLocal(path) || IsShapefile(path))
        {
            return false;
        }

        string full = Path.GetFullPath(path);
        string folder = Path.GetDirectoryName(full) ?? "";
        string fileName = Path.GetFileName(full);
        foreach (string part in ShapefileParts)
        {
            // The whole name either way round, so 'parcels.shp.xml' is a
            // companion too. At least a character of name must lie before the
            // part, so a dataset's own ".shp" is never also one of its own
            // companions.
            if (fileName.Length > part.Length + 1 && fileName.EndsWith("." + part, StringComparison.OrdinalIgnoreCase)
                && shapefiles.Contains(Key(folder, fileName[..^(part.Length + 1)])))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Which part of <paramref name="name"/> a file name is, or -1 if it is
    /// not a part at all.
    /// </summary>
    private static int PartOf(string fileName, string name)
    {
        return fileName.Length > name.Length + 1
            && fileName.StartsWith(name + ".", StringComparison.OrdinalIgnoreCase)
            ? Array.FindIndex(ShapefileParts, part => part.Equals(fileName[(name.Length + 1)..], StringComparison.OrdinalIgnoreCase))
            : -1;
    }

    private static bool IsShapefile(string path) => Path.GetExtension(path).Equals(".shp", StringComparison.OrdinalIgnoreCase);

    private static string Key(string directory, string name) => directory + Path.DirectorySeparatorChar + name;
}
