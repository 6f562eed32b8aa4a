using System.Text;

namespace Pelritor.Engines.Office.Sheets;

/// <summary>
/// Delimited text as RFC 4180 has it: fields in double quotes may hold the delimiter, line
/// breaks and doubled quotes. The one parser and writer every table converter shares.
/// </summary>
internal static class CsvFormat
{
    private static readonly char[] Candidates = [',', ';', '\t', '|'];

    /// <summary>Every row of <paramref name="text"/>, each a list of its fields.</summary>
    public static List<List<string>> Parse(string text, char delimiter)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false, rowStarted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c != '"')
                    field.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"')
                    field.Append(text[++i]);
                else
                    quoted = false;
                continue;
            }
            rowStarted = true;
            if (c == '"')
                quoted = true;
            else if (c == delimiter)
            {
                row.Add(field.ToString());
                field.Clear();
            }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    i++;
                row.Add(field.ToString());
                field.Clear();
                rows.Add(row);
                row = [];
                rowStarted = false;
            }
            else
                field.Append(c);
        }
        // A last line without a line break still ends a row; a final line break makes no empty one.
        if (rowStarted || quoted)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// The delimiter of <paramref name="text"/>: of comma, semicolon, tab and bar, the one that
    /// splits the first lines into the same number of fields most often and into the most fields;
    /// a comma when none splits anything.
    /// </summary>
    public static char DetectDelimiter(string text)
    {
        var lines = Lines(text).Where(line => line.Length > 0).Take(10).ToList();
        char best = ',';
        (int Consistent, int Fields) bestScore = (0, 0);
        foreach (char candidate in Candidates)
        {
            var counts = lines.Select(line => Count(line, candidate)).ToList();
            if (counts.Count == 0 || counts[0] == 0)
                continue;
            var score = (counts.Count(n => n == counts[0]), counts[0]);
            if (score.CompareTo(bestScore) > 0)
            {
                best = candidate;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>Lines of the text, line breaks inside quotes kept within their line.</summary>
    private static IEnumerable<string> Lines(string text)
    {
        var line = new StringBuilder();
        bool quoted = false;
        foreach (char c in text.TrimStart('\uFEFF'))
        {
            if (c == '"')
                quoted = !quoted;
            if (!quoted && c is '\r' or '\n')
            {
                yield return line.ToString();
                line.Clear();
                continue;
            }
            line.Append(c);
        }
        if (line.Length > 0)
            yield return line.ToString();
    }

    /// <summary>How many times the delimiter stands outside quotes.</summary>
    private static int Count(string line, char delimiter)
    {
        int count = 0;
        bool quoted = false;
        foreach (char c in line)
        {
            if (c == '"')
                quoted = !quoted;
            else if (!quoted && c == delimiter)
                count++;
        }
        return count;
    }

    /// <summary>Writes the rows as UTF-8 with a byte-order mark (so spreadsheets read it as
    /// such) and CRLF line ends, quoting the fields that need it.</summary>
    public static void WriteRows(IEnumerable<IReadOnlyList<string>> rows, string path, char delimiter)
    {
        using var writer = new StreamWriter(path, false, new UTF8Encoding(true));
        foreach (var row in rows)
        {
            for (int i = 0; i < row.Count; i++)
            {
                if (i > 0)
                    writer.Write(delimiter);
                writer.Write(Quote(row[i], delimiter));
            }
            writer.Write("\r\n");
        }
    }

    private static string Quote(string field, char delimiter)
        => field.IndexOfAny([delimiter, '"', '\r', '\n']) >= 0 || field.Length > 0 && (field[0] == ' ' || field[^1] == ' ')
            ? "\"" + field.Replace("\"", "\"\"") + "\""
            : field;
}
