/*
 * Converts comma-separated rows to and from a dataset of features. Read normalises header names
 * and matches them against alias lists. It chooses a geometry-text column, or else a
 * longitude/latitude pair with an optional height, builds one feature per data row, and refuses
 * files in which no row is located. Write chooses either split coordinate columns or one
 * geometry-text column and puts them before the properties. It renames them around existing
 * property names so that Read's alias lookup finds them again. Key, Find and the alias arrays are
 * shared by both directions.
 */
using Pelritor.Core.Conversion;
using System.Globalization;

namespace Pelritor.Engines.Geo;

/// <summary>
/// CSV with no spatial storage of its own: the location is read from a WKT column,
/// else from a longitude/latitude column pair, and the remaining columns become the
/// feature's properties. It is the common denominator of geographic data, so reading
/// takes whichever shape the columns have.
/// </summary>
internal static class GeoCsvFormat
{
    /// <summary>Column names that mean a WKT column; compared with letters and digits only.</summary>
    private static readonly string[] WktNames = ["wktgeo", "wkt", "geom", "geometry", "thegeom", "wktgeom",
        "wktgeometry", "geometrywkt", "shape", "geometria"];

    /// <summary>Column names that mean the first coordinate.</summary>
    private static readonly string[] LonNames = ["longitude", "lon", "lng", "long", "lons", "longitud",
        "longitudine", "lond", "xcoord", "xcoordinate", "x", "easting", "lonx"];

    /// <summary>Column names that mean the second coordinate.</summary>
    private static readonly string[] LatNames = ["latitude", "lat", "lats", "latitud", "latitudine", "latd",
        "ycoord", "ycoordinate", "y", "northing", "laty"];

    /// <summary>Column names that mean the height of the first coordinate.</summary>
    private static readonly string[] HeightNames = ["elevation", "elev", "altitude", "alt", "z", "height", "ele"];

    /// <summary>Reads the file.</summary>
    /// <exception cref="ConversionRefusedException">No records, no location columns, or no located row.</exception>
    /// <exception cref="InvalidDataException">A row's WKT does not parse.</exception>
    public static GeoDataset Read(string path, CancellationToken cancellationToken)
    {
        // The columns are matched against known location names; rows without a usable
        // location are kept, but a file in which no row is located is refused.
        var records = Data.CsvData.ReadRows(path);
        // records[0] is the header row, so a file with no rows at all is refused here.
        if (records.Count == 0)
            throw new ConversionRefusedException("error.geo_empty");
        // Trimming spaces and a leading byte-order mark lets the first header name match an alias.
        var header = records[0].Select(h => h.Trim().TrimStart('\uFEFF')).ToList();
        var keys = header.Select(Key).ToList();
        // Find ranks by alias order, not column order. With columns "lat" and "latitude", the
        // "latitude" column is chosen because it comes first in LatNames.
        var wkt = Find(keys, WktNames);
        var lon = Find(keys, LonNames);
        var lat = Find(keys, LatNames);
        // A geometry-text column wins over a coordinate pair. Without one, both longitude and
        // latitude are needed. The refusal lists at most the first eight header names.
        if (wkt < 0 && (lon < 0 || lat < 0))
            throw new ConversionRefusedException("error.geo_csv_no_coordinates",
                string.Join(", ", header.Take(8)));
        // Height is looked up only for coordinate pairs. Because it is not in locationColumns, its
        // values are also kept as a property.
        var height = wkt < 0 ? Find(keys, HeightNames) : -1;
        var dataset = new GeoDataset { Name = Path.GetFileNameWithoutExtension(path) };
        var names = UniqueNames(header);
        var locationColumns = wkt >= 0 ? new HashSet<int> { wkt } : [lon, lat];
        var located = 0;
        for (var row = 1; row < records.Count; row++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var cells = records[row];
            // Short rows read missing cells as "", so an absent location cell leaves the row
            // unlocated instead of failing.
            string Cell(int column) => column < cells.Count ? cells[column].Trim() : "";
            GeoGeometry? geometry = null;
            if (wkt >= 0)
            {
                var text = Cell(wkt);
                if (text.Length > 0)
                    try { geometry = WktFormat.Parse(text); }
                    catch (FormatException error)
                    {
                        // row + 1 counts the header as record 1, so a fault in the first data row
                        // is reported as Row 2.
                        throw new InvalidDataException($"Row {row + 1}: the {header[wkt]} column is not valid WKT "
                            + $"({error.Message}).", error);
                    }
            }
            else if (Number(Cell(lon)) is { } x && Number(Cell(lat)) is { } y)
                geometry = new GeoPoint(new Coord(x, y, height >= 0 && Number(Cell(height)) is { } z ? z : double.NaN));
            if (geometry is not null)
                located++;
            // Every other column is a property, whether or not the row is located.
            var properties = new List<KeyValuePair<string, object?>>();
            // Cells beyond the header are dropped. Cells missing from short rows are left out of
            // the properties rather than added as empty values.
            for (var column = 0; column < Math.Min(header.Count, cells.Count); column++)
                if (!locationColumns.Contains(column))
                    properties.Add(new KeyValuePair<string, object?>(names[column], GeoText.Typed(Cell(column))));
            dataset.Features.Add(new GeoFeature(geometry, properties));
        }
        // This is reached when the file holds only a header row.
        if (dataset.Features.Count == 0)
            throw new ConversionRefusedException("error.geo_empty");
        // The refusal names the location column or columns that were found but never filled.
        if (located == 0)
            throw new ConversionRefusedException("error.geo_csv_no_locations",
                wkt >= 0 ? header[wkt] : $"{header[lon]}, {header[lat]}");
        // Set when at least one feature has no geometry.
        dataset.RowsWithoutLocation = located < dataset.Features.Count;
        return dataset;
    }

    /// <summary>The first column whose name matches one of the candidates in the order they are given.</summary>
    private static int Find(List<string> keys, string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            // IndexOf returns the leftmost column with that key, so among columns sharing a key
            // the first one wins.
            var column = keys.IndexOf(candidate);
            if (column >= 0)
                return column;
        }
        return -1;
    }

    /// <summary>A header name with punctuation, space and case taken off.</summary>
    private static string Key(string header) => new(header.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>Header names with blanks named and duplicates numbered, so row dictionaries are addressable.</summary>
    private static List<string> UniqueNames(List<string> header)
    {
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var next = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        for (var column = 0; column < header.Count; column++)
        {
            // Blank headers are named by their 1-based position, so a blank third column becomes
            // column3.
            var name = header[column].Length == 0 ? $"column{column + 1}" : header[column];
            var candidate = name;
            if (!taken.Add(candidate))
            {
                // Duplicates are compared ignoring case and numbered from _2, and next remembers
                // each name's following suffix. For example, ["id","ID","id"] gives id, ID_2,
                // id_3.
                var n = next.GetValueOrDefault(name, 2);
                while (!taken.Add(candidate = $"{name}_{n}"))
                    n++;
                next[name] = n + 1;
            }
            names.Add(candidate);
        }
        return names;
    }

    /// <summary>A coordinate from a CSV cell: the invariant-culture form the files are written in, else the decimal comma of a locale that uses one.</summary>
    private static double? Number(string text)
    {
        if (text.Length == 0)
            return null;
        // The Float style accepts a sign, an exponent and surrounding spaces. IsFinite rejects
        // "NaN", "Infinity" and overflowing text such as 1e400.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value))
            return value;
        // A decimal comma is tried only with exactly one comma and no dot. So "12,5" gives 12.5,
        // while "1,234.5" gives null.
        if (text.Count(c => c == ',') == 1 && !text.Contains('.', StringComparison.Ordinal)
            && double.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            && double.IsFinite(value))
            return value;
        return null;
    }

    /// <summary>Writes the dataset as a CSV: WKT in a column before the properties, or a longitude/latitude pair when every row is a point.</summary>
    public static void Write(GeoDataset dataset, string path, CancellationToken cancellationToken)
    {
        var names = dataset.Columns();
        var geometries = dataset.Features.Select(f => f.Geometry).OfType<GeoGeometry>().ToList();
        // When a property is already named like a location column, the location is
        // written as WKT; otherwise lon/lat when every feature is a point, else WKT.
        var splitPoints = !names.Any(c => LonNames.Contains(Key(c)) || LatNames.Contains(Key(c)) || WktNames.Contains(Key(c)))
            && geometries.Count > 0 && geometries.All(g => g is GeoPoint);
        var hasHeight = splitPoints && geometries.Any(g => g.HasZ);
        // If some property already has the key "wktgeo", the top alias, the location column gets
        // that key too. Being written first, it wins IndexOf on read.
        var wktName = names.Any(c => Key(c) == WktNames[0]) ? "wkt_geo" : "wkt";
        var locationColumns = splitPoints ? hasHeight ? new[] { "longitude", "latitude", "elevation" }
            : new[] { "longitude", "latitude" } : [wktName];
        // The locations are taken first so the properties step around them.
        var taken = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        var columns = locationColumns.Select(name =>
        {
            var candidate = name;
            // Appending "_" to wkt_geo keeps its key "wktgeo". "_geo" turns "wkt" into "wkt_geo",
            // so a property named "wkt" pushes the location into the top alias.
            var suffix = Key(name) == WktNames[0] || Key(name) == HeightNames[0] ? "_" : "_geo";
            // An original name steps the same way a regenerated column does: no "wkt" to "wkt__geo".
            while (!taken.Add(candidate))
                candidate += suffix;
            return candidate;
        }).ToList();
        // The header row puts the location columns first, then the properties in dataset order.
        List<List<string>> rows = [[..columns, ..names]];
        foreach (var feature in dataset.Features)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var cells = new List<string>(columns.Count + names.Count);
            if (splitPoints)
            {
                // Here every geometry is a point, so the else branch only serves features without
                // geometry, which get one blank per location column.
                if (feature.Geometry is GeoPoint point)
                {
                    cells.Add(GeoText.Degrees(point.Position.X));
                    cells.Add(GeoText.Degrees(point.Position.Y));
                    if (hasHeight)
                        cells.Add(point.Position.HasZ ? GeoText.Height(point.Position.Z) : "");
                }
                else
                    cells.AddRange(Enumerable.Repeat("", columns.Count));
            }
            else
                cells.Add(feature.Geometry is { } geometry ? WktFormat.Write(geometry) : "");
            // For a repeated property key, the first value is kept. The comparison is ordinal, so
            // keys that differ only in case stay separate.
            var byName = new Dictionary<string, object?>(StringComparer.Ordinal);
            foreach (var pair in feature.Properties)
                byName.TryAdd(pair.Key, pair.Value);
            foreach (var name in names)
                cells.Add(byName.TryGetValue(name, out var value) ? GeoText.ToText(value) : "");
            rows.Add(cells);
        }
        Office.Sheets.CsvFormat.WriteRows(rows, path, ',');
    }
}
