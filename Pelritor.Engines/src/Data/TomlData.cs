using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Tomlyn;
using Tomlyn.Model;

namespace Pelritor.Engines.Data;

/// <summary>
/// Reads and writes surveyed <b>TOML</b> through Tomlyn, which maps the format
/// onto <see cref="DataTree"/>'s model.
/// </summary>
internal static partial class TomlData
{
    /// <summary>
    /// The key a TOML document whose root is not a table is wrapped under on
    /// the way out — <c>items = ...</c> — since TOML's root is always a table.
    /// </summary>
    public const string RootKey = "items";

    /// <summary>The root value of <paramref name="text"/>.</summary>
    /// <exception cref="InvalidDataException">Not valid TOML.</exception>
    public static object? Read(string text)
    {
        TomlTable table;
        try
        {
            table = TomlSerializer.Deserialize<TomlTable>(text, (TomlSerializerOptions?)null) ?? new TomlTable();
        }
        catch (TomlException e)
        {
            throw new InvalidDataException("Not valid TOML: " + e.Message, e);
        }

        return FromModel(table);
    }

    private static object? FromModel(object? value) => value switch
    {
        TomlTable table => Map(table),
        TomlTableArray tables => tables.Select(t => (object?)Map(t)).ToList(),
        TomlArray array => array.Select(FromModel).ToList(),
        TomlDateTime date => new DataDate(date.ToString()),
        int n => (long)n,
        float n => (double)n,
        _ => value
    };

    private static DataMap Map(TomlTable table)
    {
        var map = new DataMap();
        foreach (var (key, child) in table) map[key] = FromModel(child);
        return map;
    }

    /// <summary>
    /// <paramref name="root"/> as TOML. <paramref name="root"/> must be a
    /// <see cref="DataMap"/> or a list — callers check.
    /// </summary>
    /// <exception cref="InvalidDataException">
    /// The data is nested in itself (TOML has no way to say that), or nested
    /// deeper than any source could reach.
    /// </exception>
    public static string Write(object? root)
    {
        // Only a table can be at TOML's root; anything else goes in under a key.
        if (root is not DataMap map) map = new DataMap { [RootKey] = root };

        var sb = new StringBuilder();
        WriteTable(sb, [], map, 0);
        var text = sb.ToString().TrimStart('\n');
        return text is "" || text.EndsWith('\n') ? text : text + "\n";
    }

    /// Sub-tables and arrays of tables go out in [sections]; <paramref name="path"/>
    /// is the dotted name such sections are nested under.
    private static void WriteTable(StringBuilder sb, List<string> path, DataMap table, int depth)
    {
        // Data nested in itself would recurse forever, so refuse past a fixed depth.
        if (depth > 256)
            throw new InvalidDataException("The data is nested too deeply.");

        // The keys that need their own sections are saved up rather than
        // written in place: TOML's [a.b] picks up where [a] left off, so a
        // table's values would become part of its child's table.
        var sub = new List<(string Key, object Child)>();
        foreach (var (name, child) in table)
        {
            if (child is null) continue; // TOML has no null

            switch (child)
            {
                case DataMap:
                    sub.Add((name, child));
                    break;
                case List<object?> list when list.Count > 0 && list.All(item => item is DataMap):
                    sub.Add((name, child));
                    break;
                default:
                    sb.Append(Key(name)).Append(" = ");
                    Inline(sb, child, depth + 1);
                    sb.Append('\n');
                    break;
            }
        }

        foreach (var (name, child) in sub)
        {
            var dotted = string.Join('.', path.Append(name).Select(Key));
            // child is either a DataMap or a List<object?> known (above) to hold only DataMaps.
            if (child is DataMap one)
            {
                sb.Append('\n').Append('[').Append(dotted).Append("]\n");
                WriteTable(sb, [.. path, name], one, depth + 1);
            }
            else
            {
                foreach (var item in (List<object?>)child)
                {
                    sb.Append('\n').Append("[[").Append(dotted).Append("]]\n");
                    WriteTable(sb, [.. path, name], (DataMap)item!, depth + 1);
                }
            }
        }
    }

    /// Anything that is not a table, nested in one.
    private static void Inline(StringBuilder sb, object? value, int depth)
    {
        if (depth > 256)
            throw new InvalidDataException("The data is nested too deeply.");

        switch (value)
        {
            case DataMap map:
                var entries = map.Where(kv => kv.Value is not null).ToList();
                if (entries.Count == 0) { sb.Append("{}"); break; }
                sb.Append("{ ");
                for (var i = 0; i < entries.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(Key(entries[i].Key)).Append(" = ");
                    Inline(sb, entries[i].Value, depth + 1);
                }
                sb.Append(" }");
                break;
            case List<object?> list:
                sb.Append('[');
                var first = true;
                foreach (var item in list)
                {
                    if (item is null) continue;
                    if (!first) sb.Append(", ");
                    first = false;
                    Inline(sb, item, depth + 1);
                }
                sb.Append(']');
                break;
            case bool b:
                sb.Append(b ? "true" : "false");
                break;
            case long n:
                sb.Append(n.ToString(CultureInfo.InvariantCulture));
                break;
            case double n:
                sb.Append(
                    double.IsNaN(n) ? "nan" :
                    double.IsPositiveInfinity(n) ? "inf" :
                    double.IsNegativeInfinity(n) ? "-inf" :
                    DataTree.FormatDouble(n));
                break;
            case DataDate d:
                sb.Append(d.Text);
                break;
            case BigInteger n:
                Quote(sb, n.ToString(CultureInfo.InvariantCulture));
                break;
            default:
                Quote(sb, DataTree.Text(value));
                break;
        }
    }

    /// A key/table name in as few characters as is legal.
    private static string Key(string key)
    {
        if (BareKey().IsMatch(key)) return key;
        var sb = new StringBuilder();
        Quote(sb, key);
        return sb.ToString();
    }

    private static void Quote(StringBuilder sb, string text)
    {
        sb.Append('"');
        foreach (var c in text)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); continue;
                case '\\': sb.Append("\\\\"); continue;
                case '\b': sb.Append("\\b"); continue;
                case '\t': sb.Append("\\t"); continue;
                case '\n': sb.Append("\\n"); continue;
                case '\f': sb.Append("\\f"); continue;
                case '\r': sb.Append("\\r"); continue;
                case var control when char.IsControl(control):
                    sb.Append("\\u").Append(((int)control).ToString("X4", CultureInfo.InvariantCulture));
                    break;
                default: sb.Append(c); break;
            }
        }
        sb.Append('"');
    }

    /// TOML's bare keys are letters, digits, underscores and dashes only.
    [GeneratedRegex("^[A-Za-z0-9_-]+$")]
    private static partial Regex BareKey();
}
