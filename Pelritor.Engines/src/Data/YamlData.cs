using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.RepresentationModel;

namespace Pelritor.Engines.Data;

/// <summary>
/// Reads and writes YAML as data. Mappings keep their written order, untagged plain scalars
/// are resolved by the YAML 1.2 core schema, text that a YAML 1.1 reader would take for
/// something else is quoted when written, and nothing one document says reaches the
/// application: other tags stay text, <c>!!binary</c> stays base64 text, and nothing is
/// loaded from what the document points at.
/// </summary>
internal static partial class YamlData
{
    // A document that expands to more values than this is not real data.
    private const int MaxValues = 5_000_000;

    // --- Reading ---

    public static object Read(string text)
    {
        var stream = new YamlStream();

        try
        {
            stream.Load(new StringReader(text));
        }
        catch (YamlException exception)
        {
            throw new InvalidDataException("Not valid YAML: " + exception.Message, exception);
        }

        var reader = new Reader();

        return stream.Documents.Count switch
        {
            0 => null,

            // A single document is its own value; several are a list.
            1 => reader.Value(stream.Documents[0].RootNode, 0),

            _ => stream.Documents.Select(d => reader.Value(d.RootNode, 0)).ToList(),
        };
    }

    private static object Scalar(YamlScalarNode node)
    {
        var text = node.Value ?? "";
        var tag = node.Tag.IsEmpty ? "" : node.Tag.Value;

        switch (tag)
        {
            // An explicit str tag is the text as written.
            case "tag:yaml.org,2002:str":
                return text;

            // ... and !!null is nothing.
            case "tag:yaml.org,2002:null":
                return null;

            // ... an explicit bool, int or float tag must resolve to that kind of value.
            case "tag:yaml.org,2002:bool" when Resolve(text) is bool b:
                return b;

            case "tag:yaml.org,2002:bool":
                throw new InvalidDataException("“" + text + "” is not a YAML boolean.");

            case "tag:yaml.org,2002:int" or "tag:yaml.org,2002:float"
                when Resolve(text) is not (null or string or bool) and var number:
                return number;

            case "tag:yaml.org,2002:int" or "tag:yaml.org,2002:float":
                throw new InvalidDataException("“" + text + "” is not a YAML number.");
        }

        // A scalar that was quoted or written as a block of text is the text as written.
        if (node.Style is not (ScalarStyle.Plain or ScalarStyle.Any))
            return text;

        return tag is "" or "?"
            ? Resolve(text)

            // ... and whatever else a scalar is tagged as stays the text it is.
            : text;
    }

    /// <summary>The YAML 1.2 core schema's resolution of an untagged scalar.</summary>
    private static object Resolve(string text) => text switch
    {
        "~" or "null" or "Null" or "NULL" or "" => null,
        "true" or "True" or "TRUE" => true,
        "false" or "False" or "FALSE" => false,
        ".inf" or ".Inf" or ".INF" or "+.inf" or "+.Inf" or "+.INF" => double.PositiveInfinity,
        "-.inf" or "-.Inf" or "-.INF" => double.NegativeInfinity,
        ".nan" or ".NaN" or ".NAN" => double.NaN,

        _ when DecimalInteger().IsMatch(text) => DataTree.Number(text.TrimStart('+')),

        // ... 0x2A is 42.
        _ when text.StartsWith("0x", StringComparison.Ordinal) && HexInteger().IsMatch(text) =>
            Small(BigInteger.Parse("0" + text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)),

        // ... and 0o52 is 42.
        _ when text.StartsWith("0o", StringComparison.Ordinal) && OctalInteger().IsMatch(text) =>
            Small(text[2..].Aggregate(BigInteger.Zero, (n, digit) => n * 8 + (digit - '0'))),

        _ when Float().IsMatch(text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture),

        _ => text,
    };

    private static object Small(BigInteger value) =>
        value >= long.MinValue && value <= long.MaxValue ? (object)(long)value : value;

    private sealed class Reader
    {
        private int _values;

        public object Value(YamlNode node, int depth)
        {
            // YAML can refer back to a node it contains, which would never end.
            if (depth > 256)
                throw new InvalidDataException("The YAML is nested too deeply (or an alias refers to itself).");

            // ... and an alias can expand into far more than the file contains, the
            // aliases of aliases of aliases multiplying without end. A document that
            // big is refused.
            if (++_values > MaxValues)
                throw new InvalidDataException("The YAML expands to too many values (aliases repeated too often).");

            return node switch
            {
                YamlMappingNode mapping => Mapping(mapping, depth),

                YamlSequenceNode sequence =>
                    sequence.Children.Select(child => Value(child, depth + 1)).ToList(),

                YamlScalarNode scalar => YamlData.Scalar(scalar),

                // An empty node is nothing at all.
                _ => null,
            };
        }

        /// <summary>
        /// Keys can be anything, not only text, and several keys can resolve to the same
        /// name; a mapping is kept in the order the document wrote it.
        /// </summary>
        private DataMap Mapping(YamlMappingNode mapping, int depth)
        {
            var map = new DataMap();

            foreach (var (key, value) in mapping.Children)
            {
                // ... and a key taken from another mapping yields to the entries of the
                // mapping itself.
                if (key is YamlScalarNode { Value: "<<" } merge && merge.Style is ScalarStyle.Plain or ScalarStyle.Any)
                {
                    var merged = value is YamlSequenceNode sequence ? sequence.Children.ToList() : [value];

                    foreach (var source in merged)
                    {
                        if (Value(source, depth + 1) is not DataMap included)
                            throw new InvalidDataException("A YAML merge key (<<) must refer to a mapping.");

                        foreach (var (merged_key, merged_value) in included)
                            if (!map.ContainsKey(merged_key) && !HasKey(mapping, merged_key))
                                map[merged_key] = merged_value;
                    }

                    continue;
                }

                map[Key(key, depth)] = Value(value, depth + 1);
            }

            return map;
        }

        private static bool HasKey(YamlMappingNode mapping, string key) =>
            mapping.Children.Keys.Any(k => k is YamlScalarNode { Value: var text } && text == key && k is not YamlScalarNode { Value: "<<" });

        private string Key(YamlNode node, int depth)
        {
            // A scalar key stays the text it is; any other key (a sequence, a mapping)
            // becomes its JSON text, which is the same name every time.
            if (node is not YamlScalarNode scalar)
                return JsonData.Write(Value(node, depth + 1)).Trim();

            return scalar.Value ?? "";
        }
    }

    // --- Writing ---

    public static string Write(object root)
    {
        var builder = new StringBuilder();
        var emitter = new Emitter(new StringWriter(builder) { NewLine = "\n" }, new EmitterSettings().WithBestIndent(2).WithIndentedSequences().WithBestWidth(int.MaxValue).WithNewLine("\n"));

        emitter.Emit(new StreamStart());
        emitter.Emit(new DocumentStart());

        Emit(emitter, root, 0);

        emitter.Emit(new DocumentEnd(true));
        emitter.Emit(new StreamEnd());

        return builder.ToString();
    }

    /// <summary>What a YAML 1.1 reader would take for a boolean, a number, a date or a time.</summary>
    [GeneratedRegex("^(y|Y|yes|Yes|YES|n|N|no|No|NO|on|On|ON|off|Off|OFF|[-+]?[0-9][0-9_]*(\\.[0-9_]*)?|[0-9]{4}-[0-9]{1,2}-[0-9]{1,2}([Tt ].*)?|[0-9]+(:[0-5]?[0-9])+(\\.[0-9_]*)?)$")]
    private static partial Regex YamlOneOne();

    [GeneratedRegex("^[-+]?[0-9]+$")]
    private static partial Regex DecimalInteger();

    [GeneratedRegex("^0x[0-9a-fA-F]+$")]
    private static partial Regex HexInteger();

    [GeneratedRegex("^0o[0-7]+$")]
    private static partial Regex OctalInteger();

    [GeneratedRegex("^[-+]?(\\.[0-9]+|[0-9]+(\\.[0-9]*)?)([eE][-+]?[0-9]+)?$")]
    private static partial Regex Float();

    private static void Emit(IEmitter emitter, object value, int depth)
    {
        // Data nested this deep is not written.
        if (depth > 256)
            throw new InvalidDataException("The data is nested too deeply.");

        switch (value)
        {
            case DataMap map:
                emitter.Emit(new MappingStart(AnchorName.Empty, TagName.Empty, true, map.Count == 0 ? MappingStyle.Flow : MappingStyle.Block));

                foreach (var (key, child) in map)
                {
                    emitter.Emit(Text(key, false));
                    Emit(emitter, child, depth + 1);
                }

                emitter.Emit(new MappingEnd());
                break;

            case List<object> list:
                emitter.Emit(new SequenceStart(AnchorName.Empty, TagName.Empty, true, list.Count == 0 ? SequenceStyle.Flow : SequenceStyle.Block));

                foreach (var child in list)
                    Emit(emitter, child, depth + 1);

                emitter.Emit(new SequenceEnd());
                break;

            // Text with line breaks is written as a block of text.
            case string text:
                emitter.Emit(Text(text, multiLine: true));
                break;

            default:
                var node = value switch
                {
                    null => "null",
                    double real when double.IsNaN(real) => ".nan",
                    double real when double.IsPositiveInfinity(real) => ".inf",
                    double real when double.IsNegativeInfinity(real) => "-.inf",
                    _ => DataTree.Text(value),
                };

                // A plain scalar is written exactly as it is.
                emitter.Emit(Plain(node));
                break;
        }
    }

    private static Scalar Plain(string text) =>
        new(AnchorName.Empty, TagName.Empty, text, ScalarStyle.Plain, true, false);

    /// <summary>A scalar that the parser would not read back as the same text is quoted.</summary>
    private static Scalar Text(string text, bool multiLine)
    {
        var style = multiLine && text.Contains('\n') ? ScalarStyle.Literal
            : NeedsQuotes(text) ? ScalarStyle.DoubleQuoted
            : ScalarStyle.Any;

        return new Scalar(AnchorName.Empty, TagName.Empty, text, style, style == ScalarStyle.Any, true);
    }

    private static bool NeedsQuotes(string text) =>
        Resolve(text) is not string || YamlOneOne().IsMatch(text) || text.Trim() != text || text == "<<";
}
