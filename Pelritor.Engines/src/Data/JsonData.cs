namespace Pelritor.Engines.Data;

using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

using System.Globalization;
using System.Numerics;

// Reads and writes JSON and JSON Lines text through System.Text.Json.
static class JsonData
{
    static readonly JsonDocumentOptions ReadOptions = new()
    {
        AllowTrailingCommas = true,
        CommentHandling = JsonCommentHandling.Skip,
        MaxDepth = 256,
    };

    /// <summary>
    /// Reads one JSON value from the given text.
    /// </summary>
    public static object? Read(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text, ReadOptions);
            return FromElement(document.RootElement);
        }
        catch (JsonException error)
        {
            throw new InvalidDataException("Not valid JSON: " + error.Message, error);
        }
    }

    /// <summary>
    /// Reads a file of one JSON value per line, the JSON Lines format.
    /// </summary>
    public static List<object?> ReadLines(string text)
    {
        var records = new List<object?>();
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            if (line.Length == 0) continue;

            try
            {
                using var document = JsonDocument.Parse(line, ReadOptions);
                records.Add(FromElement(document.RootElement));
            }
            catch (JsonException error)
            {
                throw new InvalidDataException($"Line {i + 1} is not valid JSON: {error.Message}", error);
            }
        }
        return records;
    }

    // Turns a parsed JSON value into the general tree the tables and blocks work with. A number
    // is handed on in the text it was written with. Text, truth values and null pass through.
    static object? FromElement(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                var map = new DataMap();
                foreach (var property in element.EnumerateObject())
                    map[property.Name] = FromElement(property.Value);
                return map;
            case JsonValueKind.Array:
                return element.EnumerateArray().Select(FromElement).ToList();
            case JsonValueKind.String:
                return element.GetString();
            case JsonValueKind.Number:
                return DataTree.Number(element.GetRawText());
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
        }
    }

    // ------------------------------------------------------------------
    // Writing
    // ------------------------------------------------------------------

    private static JsonWriterOptions Options(bool indented) => new()
    {
        Indented = indented,
        IndentSize = 2,
        NewLine = "\n",
        // Keep any non-ASCII as it came rather than escaping every letter of it.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        MaxDepth = 257,
    };

    public static string Write(object? root)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, Options(true)))
            WriteValue(writer, root, 0);

        return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
    }

    /// <summary>
    /// Writes one JSON value per line when the block holds a list of records.
    /// </summary>
    public static string WriteLines(object? root)
    {
        var pieces = DataTree.UnwrapRecords(root) as List<object?> ?? [root];
        var output = new StringBuilder();
        foreach (var piece in pieces)
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, Options(false)))
                WriteValue(writer, piece, 0);

            output.Append(Encoding.UTF8.GetString(stream.ToArray())).Append('\n');
        }
        return output.ToString();
    }

    // A number that a decimal can hold is written through it; an integer over 64 bits is
    // written in full, not rounded.
    private static void WriteNumber(Utf8JsonWriter writer, string text, bool isFloat)
    {
        if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            && (number != 0 || !text.Contains('e', StringComparison.OrdinalIgnoreCase))
            && number.Scale < 28)
        {
            // A whole number written as a number gains the decimal point it was read without.
            writer.WriteNumberValue(isFloat && number.Scale == 0 ? number * 1.0m : number);
            return;
        }
        // An exponent or a precision beyond a decimal's is written back as it was written.
        writer.WriteRawValue(text, skipInputValidation: false);
    }

    private static void WriteValue(Utf8JsonWriter writer, object? value, int depth)
    {
        if (depth > 256)
            throw new InvalidDataException("The data is nested too deeply.");

        switch (value)
        {
            case DataMap map:
                writer.WriteStartObject();
                foreach (var (key, entry) in map)
                {
                    writer.WritePropertyName(key);
                    WriteValue(writer, entry, depth + 1);
                }
                writer.WriteEndObject();
                break;

            case List<object?> items:
                writer.WriteStartArray();
                foreach (var item in items) WriteValue(writer, item, depth + 1);
                writer.WriteEndArray();
                break;

            case null:
                writer.WriteNullValue();
                break;
            case bool truth:
                writer.WriteBooleanValue(truth);
                break;
            case long number:
                writer.WriteNumberValue(number);
                break;
            case BigInteger number:
                WriteNumber(writer, number.ToString(CultureInfo.InvariantCulture), isFloat: false);
                break;
            case double number when double.IsFinite(number):
                WriteNumber(writer, DataTree.FormatDouble(number), isFloat: true);
                break;

            default:
                // Text and every other value, NaN and the infinities among them, are written
                // as a string.
                writer.WriteStringValue(DataTree.Text(value));
                break;
        }
    }
}
