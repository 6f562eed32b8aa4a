/*
 * Turns a delimited text file into a list of records, and turns a data tree back into a table of
 * strings for writing. Reading decodes the bytes, detects the delimiter and drops wholly blank
 * rows. It then takes the first row as unique headers and types each later cell as a number, a
 * boolean or text. Writing unwraps the root and picks a table shape from the kinds of its items.
 * It flattens one level of nested objects into dotted columns before CsvFormat writes the rows
 * with a comma, and shapes with no table form raise InvalidDataException naming the problem.
 */
using System.Text.RegularExpressions;
using Pelritor.Engines.Subtitles;
using Pelritor.Engines.Office.Sheets;

namespace Pelritor.Engines.Data;

/// <summary>
/// CSV as plain data. Reading gives one record per row; writing accepts records,
/// an array of arrays, a list of plain values, an object of arrays or a single object.
/// </summary>
internal static partial class CsvData
{
    /// Every row, exactly as written - the same parser the table converters
    /// use, so quoting and delimiters agree everywhere this file is read.
    public static List<List<string>> ReadRows(string path)
    {
        var text = SubtitleEncoding.Decode(File.ReadAllBytes(path));
        var rows = CsvFormat.Parse(text, CsvFormat.DetectDelimiter(text));
        // A blank first line therefore never becomes the header, and blank lines between rows
        // yield no empty records.
        rows.RemoveAll(row => row.All(cell => cell.Length == 0));
        return rows;
    }

    public static List<object?> Read(string path)
    {
        var rows = ReadRows(path);
        if (rows.Count == 0) return [];
        var header = UniqueHeaders(rows[0]);
        var records = new List<object?>();
        foreach (var raw in rows.Skip(1))
        {
            while (header.Count < raw.Count) header.Add($"column{header.Count + 1}");
            var record = new DataMap();
            for (var i = 0; i < header.Count; i++)
                record[header[i]] = Typed(i < raw.Count ? raw[i] : "");
            records.Add(record);
        }
        return records;
    }

    static List<string> UniqueHeaders(List<string> row)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var headers = new List<string>();
        for (var index = 0; index < row.Count; index++)
        {
            var name = row[index].Trim();
            // Blank names take their 1-based position, so an empty third header becomes column3.
            if (name.Length == 0) name = $"column{index + 1}";
            var unique = name;
            // Suffixes are tried from _2 upward until the set accepts one, so a, a, a become a,
            // a_2, a_3; the comparison is ordinal, so "A" and "a" stay distinct.
            for (var duplicate = 2; !seen.Add(unique); duplicate++)
                unique = $"{name}_{duplicate}";
            headers.Add(unique);
        }
        return headers;
    }

    /// <summary>
    /// Only cells under 20 characters that match the number pattern become numbers, so "007", "1."
    /// and long digit strings stay text; "TRUE" becomes a boolean because case is ignored.
    /// </summary>
    static object? Typed(string cell) =>
        cell.Length < 20 && JsonNumber().IsMatch(cell) ? DataTree.Number(cell)
        : cell.Equals("true", StringComparison.OrdinalIgnoreCase) ? true
        : cell.Equals("false", StringComparison.OrdinalIgnoreCase) ? false
        : cell;

    public static void Write(object? root, string path) =>
        CsvFormat.WriteRows(Table(root), path, ',');

    internal static List<List<string>> Table(object? root)
    {
        switch (DataTree.UnwrapRecords(root))
        {
            // This case must come first, because All is true on an empty list and the records case
            // would otherwise emit an empty header row.
            case List<object?> list when list.Count == 0:
                return [];
            // An array of objects becomes records;
            case List<object?> list when list.All(item => item is DataMap or null):
                // Null items count as empty records, giving a row of empty cells.
                return Records(list.Select(item => item as DataMap ?? new()).ToList());
            // an array of arrays is already a table;
            case List<object?> list when list.All(item => item is List<object?> row && row.All(DataTree.IsScalar)):
                return list.Select(item => ((List<object?>)item!).Select(DataTree.Text).ToList()).ToList();
            // an array of plain values becomes a single column;
            case List<object?> list when list.All(DataTree.IsScalar):
                List<List<string>> column = [["value"]];
                column.AddRange(list.Select(item => new List<string> { DataTree.Text(item) }));
                return column;
            case List<object?>:
                throw NotATable("The array mixes objects, lists and single values");
            // one object of arrays reads as columns
            case DataMap map when map.Count > 0 && map.Values.All(value => value is List<object?> column && column.All(DataTree.IsScalar)):
                return Columns(map);
            // and a single object is one record
            case DataMap map:
                return Records([map]);
            default:
                throw NotATable("The data is a single value");
        }
    }

    /// Nested keys are named with a dot; deeper nesting has no column to live in.
    static List<List<string>> Records(List<DataMap> records)
    {
        var columns = new List<string>();
        var known = new HashSet<string>(StringComparer.Ordinal);
        void SetCell(string column, object? value, Dictionary<string, string> cells)
        {
            // Columns keep the order in which keys are first met across all records, so a key
            // first seen in row 3 follows the earlier ones.
            if (known.Add(column)) columns.Add(column);
            cells[column] = DataTree.Text(value);
        }
        var rows = new List<Dictionary<string, string>>();
        for (var index = 0; index < records.Count; index++)
        {
            var cells = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var (key, value) in records[index])
            {
                if (value is DataMap inner)
                {
                    foreach (var (innerKey, innerValue) in inner)
                    {
                        if (!DataTree.IsScalar(innerValue))
                            throw NotATable($"Row {index + 1}, “{key}.{innerKey}” is nested more than one level");
                        // Key "size" under "box" becomes column "box.size"; a top-level key
                        // spelled "box.size" would share that column, with the later write in the
                        // row winning.
                        SetCell(key + "." + innerKey, innerValue, cells);
                    }
                }
                else switch (value)
                {
                    case List<object?>:
                        throw NotATable($"Row {index + 1}, “{key}” holds a list");
                    default:
                        SetCell(key, value, cells);
                        break;
                }
            }
            rows.Add(cells);
        }
        var table = new List<List<string>> { columns };
        // A record lacking a column gets an empty cell there.
        table.AddRange(rows.Select(cells => columns.Select(c => cells.GetValueOrDefault(c, "")).ToList()));
        return table;
    }

    /// Each key is a column and its list runs down the rows.
    static List<List<string>> Columns(DataMap map)
    {
        var columns = map.Values.Cast<List<object?>>().ToList();
        // Table guarantees at least one column, so Max has values; with {a:[1,2,3], b:[4]}, the
        // depth is 3 and b is blank in rows 2 and 3.
        var depth = columns.Max(c => c.Count);
        var table = new List<List<string>> { map.Keys.ToList() };
        for (var row = 0; row < depth; row++)
            table.Add(columns.Select(c => row < c.Count ? DataTree.Text(c[row]) : "").ToList());
        return table;
    }

    static InvalidDataException NotATable(string what) => new(
        what + ": CSV holds a table. Convert an array of objects (one level of nesting at most), an object of arrays or an array of arrays.");

    /// <summary>
    /// The pattern allows an optional minus, no leading zeros, an optional fraction and an optional
    /// exponent, but no plus sign or bare leading dot.
    /// </summary>
    [GeneratedRegex(@"^-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][-+]?[0-9]+)?$")]
    private static partial Regex JsonNumber();
}
