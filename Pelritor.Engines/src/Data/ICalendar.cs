/*
 * Converts iCalendar text to and from a table whose header is Columns. Read decodes the bytes,
 * joins folded lines, parses each content line into a Property, and nests Components on a stack.
 * It returns the VEVENT and VTODO components that sit directly under a top-level VCALENDAR, and it
 * records that calendar's VTIMEZONE definitions in one zone dictionary that all of its components
 * share. ToRows flattens those components into rows and resolves zoned times through that
 * dictionary or the system zones. FromRows maps any header onto Columns and keeps each row as
 * Cells, and Write turns those cells back into folded iCalendar text with generated VTIMEZONE
 * blocks.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Pelritor.Engines.Data;

internal static class ICalendar
{
    /// <summary>
    /// Write and FromRows reach cells by position (1 title, 2 start, 3 end, 5 time zone, 13 UID),
    /// so reordering this array changes what every index means.
    /// </summary>
    internal static readonly string[] Columns = ["Type","Title","Start","End","All day","Time zone","Location","Description","Organizer","Attendees","RRULE","EXDATE","Recurrence ID","UID"];
    /// <summary>
    /// Covers a date-only value, a floating local date-time and a UTC date-time; any other form
    /// fails to parse, and DateCell then passes the text through unchanged.
    /// </summary>
    private static readonly string[] DateFormats = ["yyyyMMdd", "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmmss'Z'"];

    /// <summary>
    /// Name is upper-cased, Value is everything after the first unquoted colon with escapes still
    /// in place, and Raw is the whole unfolded line, which ToRows keeps for EXDATE and
    /// RECURRENCE-ID. Parameter names are upper-cased and looked up without regard to case.
    /// </summary>
    internal sealed record Property(string Name, string Value, string Raw, Dictionary<string, string> Parameters)
    {
        /// <summary>
        /// Returns an empty string when the parameter is absent, so callers test the length rather
        /// than null.
        /// </summary>
        public string Parameter(string name) => Parameters.GetValueOrDefault(name, "");
    }

    /// <summary>
    /// Read passes the same zone dictionary to every component of one calendar, so a VTIMEZONE that
    /// closes after an event is still visible when ToRows later resolves that event's times. Cells
    /// is set only by FromRows.
    /// </summary>
    internal sealed class Component(string type, Dictionary<string, ZoneDefinition>? zones = null)
    {
        public string Type { get; } = type;
        public List<Property> Properties { get; } = [];
        /// <summary>
        /// Components created without a dictionary, such as those from FromRows or any opened
        /// outside a VCALENDAR, get a private empty one.
        /// </summary>
        public Dictionary<string, ZoneDefinition> Zones { get; } = zones ?? new(StringComparer.OrdinalIgnoreCase);
        public string[]? Cells { get; init; }
        /// <summary>
        /// The comparison is exact, and Parse upper-cases names, so callers must pass upper-case
        /// names.
        /// </summary>
        public Property? First(string name) => Properties.FirstOrDefault(p => p.Name == name);
        public IEnumerable<Property> All(string name) => Properties.Where(p => p.Name == name);
    }

    /// <summary>
    /// Each transition holds a local wall-clock start with the offsets before and after it. HasRule
    /// marks a zone where some observance had an RRULE, and Offset and OffsetAtInstant then ignore
    /// the list and use the system zone with the same id.
    /// </summary>
    internal sealed class ZoneDefinition
    {
        public List<(DateTime Local, TimeSpan From, TimeSpan To)> Transitions { get; } = [];
        public bool HasRule { get; set; }
    }

    private static Property? Parse(string line)
    {
        bool quoted = false;
        int delimiter = -1;
        // A quote toggles quoting, so a colon inside a quoted parameter such as CN="A:B" does not
        // end the name part.
        for (int i = 0; i < line.Length; i++)
            if (line[i] == '"') quoted = !quoted;
        else if (line[i] == ':' && !quoted)
        {
            delimiter = i;
            break;
        }
        // No colon, or a colon in the first position, means the line is not a property, and Read
        // skips it.
        if (delimiter <= 0) return null;
        var parts = new List<string>();
        int start = 0;
        quoted = false;
        // Splits the part before the colon at unquoted semicolons. For example,
        // DTSTART;TZID="Europe/Berlin":20240101T090000 gives the name DTSTART, the parameter
        // TZID=Europe/Berlin and the value 20240101T090000.
        for (int i = 0; i < delimiter; i++)
        {
            if (line[i] == '"') quoted = !quoted;
            if (line[i] == ';' && !quoted)
            {
                parts.Add(line[start..i]);
                start = i + 1;
            }
        }
        parts.Add(line[start..delimiter]);
        // A name that is empty or contains whitespace rejects the whole line.
        if (parts[0].Length == 0 || parts[0].Any(char.IsWhiteSpace)) return null;
        var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in parts.Skip(1))
        {
            int equal = parameter.IndexOf('=');
            // Pieces without '=', or with nothing before it, are dropped. A repeated parameter
            // keeps its last value, and surrounding quotes are trimmed.
            if (equal > 0) parameters[parameter[..equal].ToUpperInvariant()] = parameter[(equal + 1)..].Trim('"');
        }
        return new(parts[0].ToUpperInvariant(), line[(delimiter + 1)..], line, parameters);
    }

    private static IEnumerable<string> Unfold(string text)
    {
        var current = new StringBuilder();
        bool started = false;
        // Accepts CRLF, LF or lone CR endings. Empty lines are yielded as well, and Parse later
        // rejects them.
        foreach (var line in text.Split(["\r\n", "\n", "\r"], StringSplitOptions.None))
        {
            // A leading space or tab marks a continuation, and that one character is removed. The
            // very first line always starts a new logical line, even when it is indented.
            if (started && line.Length > 0 && (line[0] == '\t' || line[0] == ' '))
            {
                current.Append(line.AsSpan(1));
                continue;
            }
            if (started) yield return current.ToString();
            current.Clear().Append(line);
            started = true;
        }
        if (started) yield return current.ToString();
    }

    public static List<Component> Read(byte[] bytes)
    {
        var calendars = new List<Component>();
        var stack = new Stack<Component>();
        // Stays null until an outermost VCALENDAR begins, so components opened outside any
        // calendar each get their own empty dictionary.
        Dictionary<string, ZoneDefinition>? zones = null;
        foreach (var line in Unfold(Subtitles.SubtitleEncoding.Decode(bytes)))
        {
            var property = Parse(line);
            if (property == null) continue;
            if (property.Name == "BEGIN")
            {
                var type = property.Value.ToUpperInvariant();
                // Only the outermost VCALENDAR creates a dictionary. Everything nested inside it,
                // including VTIMEZONE and its observances, shares that dictionary through the
                // constructor.
                if (type == "VCALENDAR" && stack.Count == 0) zones = new(StringComparer.OrdinalIgnoreCase);
                stack.Push(new(type, zones));
            }
            else if (property.Name == "END")
            {
                // An END that does not match the innermost open component is ignored, so a stray
                // END never pops a different component.
                if (stack.Count == 0 || stack.Peek().Type != property.Value.ToUpperInvariant()) continue;
                var component = stack.Pop();
                // An observance closing directly inside a VTIMEZONE is summarised on its parent as
                // a synthetic property of the form "dates|from|to|rule". For example, DTSTART
                // 20231029T030000 with TZOFFSETFROM +0200 and TZOFFSETTO +0100 gives
                // "20231029T030000|02:00:00|01:00:00|0". If either offset fails to parse, the
                // observance is dropped.
                if ((component.Type == "STANDARD" || component.Type == "DAYLIGHT") && stack.Count > 0 && stack.Peek().Type == "VTIMEZONE")
                {
                    string? offsetFrom = component.First("TZOFFSETFROM")?.Value, offsetTo = component.First("TZOFFSETTO")?.Value;
                    // Collects the DTSTART value and every RDATE value, with comma-separated lists
                    // split into single dates.
                    var transitions = component.All("DTSTART").Concat(component.All("RDATE")).SelectMany(p => p.Value.Split(','));
                    if (TryOffset(offsetFrom, out var from) && TryOffset(offsetTo, out var to))
                        stack.Peek().Properties.Add(new("X-PELRITOR-OBSERVANCE", $"{string.Join(',', transitions)}|{from:c}|{to:c}|{(component.First("RRULE") == null ? "0" : "1")}", "", new()));
                }
                // Only components closed directly under the top calendar are kept, so a VEVENT
                // nested any deeper is discarded.
                if (stack.Count == 1 && stack.Peek().Type == "VCALENDAR")
                {
                    if (component.Type is "VEVENT" or "VTODO") calendars.Add(component);
                    else if (component.Type == "VTIMEZONE") AddZone(component);
                }
                // Clears the shared dictionary so that the next top-level calendar starts with its
                // own zones.
                if (component.Type == "VCALENDAR") zones = null;
            }
            else if (stack.Count > 0) stack.Peek().Properties.Add(property);
        }
        return calendars;
    }

    private static void AddZone(Component component)
    {
        var id = component.First("TZID")?.Value;
        // A VTIMEZONE without a TZID contributes nothing.
        if (string.IsNullOrEmpty(id)) return;
        var zone = new ZoneDefinition();
        foreach (var observance in component.Properties.Where(p => p.Name == "X-PELRITOR-OBSERVANCE"))
        {
            var parts = observance.Value.Split('|');
            // Reads the summaries written by Read and skips any whose offsets do not parse back
            // from the "c" format.
            if (parts.Length < 3 || !TimeSpan.TryParse(parts[1], CultureInfo.InvariantCulture, out var from) || !TimeSpan.TryParse(parts[2], CultureInfo.InvariantCulture, out var to)) continue;
            // The flag is cumulative: one observance with an RRULE marks the whole zone.
            zone.HasRule |= parts.Length > 3 && parts[3] == "1";
            foreach (var raw in parts[0].Split(','))
            {
                // Only floating local date-times become transitions; date-only values and values
                // ending in Z are dropped.
                if (DateTime.TryParseExact(raw, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local)) zone.Transitions.Add((local, from, to));
            }
        }
        // A later VTIMEZONE with the same TZID, compared without regard to case, replaces the
        // earlier one.
        component.Zones[id] = zone;
    }

    private static bool TryOffset(string? value, out TimeSpan offset)
    {
        offset = default;
        // Accepts ±HHMM or ±HHMMSS. A null value makes both length tests true, so the method
        // returns false before any indexing.
        if ((value?.Length != 5 && value?.Length != 7) || value[0] is not ('+' or '-') || !int.TryParse(value.AsSpan(1, 2), out int hours) || !int.TryParse(value.AsSpan(3, 2), out int minutes)) return false;
        int seconds = 0;
        if (value.Length == 7 && !int.TryParse(value.AsSpan(5, 2), out seconds)) return false;
        // The sign applies to the whole span, so "-0530" gives -05:30 rather than -04:30.
        offset = new TimeSpan(hours, minutes, seconds) * (value[0] == '-' ? -1 : 1);
        return true;
    }

    private static string Unescape(string value)
    {
        var builder = new StringBuilder(value.Length);
        for (int i = 0; i < value.Length; i++)
            if (value[i] == '\\' && i + 1 < value.Length) builder.Append(value[++i] is 'N' or 'n' ? '\n' : value[i]); else builder.Append(value[i]);
        return builder.ToString();
    }

    private static string Person(Property property)
    {
        // Strips a mailto: prefix in any case and puts the CN parameter in front as "Name
        // <address>", a form that PersonLine splits apart again.
        string address = property.Value.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) ? property.Value[7..] : property.Value;
        string name = property.Parameter("CN");
        return name.Length == 0 ? address : $"{name} <{address}>";
    }

    private static bool ParseIcsDate(Property property, out DateTime value, out bool date, out bool utc)
    {
        // The flags are set from the text even when the parse below fails. A value that is eight
        // characters long counts as a date even without VALUE=DATE.
        date = property.Parameter("VALUE").Equals("DATE", StringComparison.OrdinalIgnoreCase) || property.Value.Length == 8;
        utc = property.Value.EndsWith('Z');
        return DateTime.TryParseExact(property.Value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
    }

    /// <summary>
    /// Finds the offset in effect at a local wall-clock time. It takes the latest defined
    /// transition at or before that time and returns its To offset. For example, with transitions
    /// at 2024-03-31T02:00 (+1 to +2) and 2024-10-27T03:00 (+2 to +1), 2024-07-01T09:00 gives +2. A
    /// time before every transition makes LastOrDefault return the all-default tuple, and the
    /// earliest transition's From offset is used instead.
    /// </summary>
    private static TimeSpan? Offset(string id, DateTime local, Dictionary<string, ZoneDefinition> zones)
    {
        if (zones.TryGetValue(id, out var zone) && !zone.HasRule && zone.Transitions.Count > 0)
        {
            var transitions = zone.Transitions.OrderBy(t => t.Local).ToList();
            var previous = transitions.LastOrDefault(t => t.Local <= local);
            return previous.Local == default && previous.From == default && previous.To == default ? transitions[0].From : previous.To;
        }
        // With no usable definition, the id is looked up as a system zone. An unknown or invalid
        // id gives null, and the time then stays floating.
        try { return TimeZoneInfo.FindSystemTimeZoneById(id).GetUtcOffset(local); } catch (TimeZoneNotFoundException) { return null; } catch (InvalidTimeZoneException) { return null; }
    }

    /// <summary>
    /// Works like Offset but compares UTC instants. A transition's instant is its Local time minus
    /// From, so 2024-10-27T03:00 with From +2 becomes 01:00 UTC.
    /// </summary>
    private static TimeSpan? OffsetAtInstant(string id, DateTimeOffset instant, Dictionary<string, ZoneDefinition> zones)
    {
        if (zones.TryGetValue(id, out var zone) && !zone.HasRule && zone.Transitions.Count > 0)
        {
            var transitions = zone.Transitions.OrderBy(t => t.Local - t.From).ToList();
            var previous = transitions.LastOrDefault(t => t.Local - t.From <= instant.UtcDateTime);
            return previous.Local == default && previous.From == default && previous.To == default ? transitions[0].From : previous.To;
        }
        try { return TimeZoneInfo.FindSystemTimeZoneById(id).GetUtcOffset(instant); } catch (TimeZoneNotFoundException) { return null; } catch (InvalidTimeZoneException) { return null; }
    }

    /// <summary>
    /// Returns yyyy-MM-dd for dates, a Z-suffixed time for UTC, a time with an offset when the TZID
    /// resolves, and otherwise the floating local time. These are the forms TryCsvDate reads back.
    /// </summary>
    private static string DateCell(Property? property, Dictionary<string, ZoneDefinition> zones)
    {
        if (property == null) return "";
        if (!ParseIcsDate(property, out var value, out bool date, out bool utc)) return property.Value;
        if (date) return value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string local = value.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        if (utc) return local + "Z";
        string zone = property.Parameter("TZID");
        if (zone.Length != 0 && Offset(zone, value, zones) is { } offset) return DateCellAtOffset(value, offset);
        return local;
    }

    private static string DateCellAtOffset(DateTime local, TimeSpan offset)
    {
        // DateTimeOffset accepts only whole-minute offsets within ±14 hours. Any other offset is
        // applied by subtraction and written as UTC, so 09:00 at +00:00:30 becomes 08:59:30Z.
        if (offset.Ticks % TimeSpan.TicksPerMinute != 0 || offset.Duration() > TimeSpan.FromHours(14))
            return (local - offset).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        return new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), offset).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Days and weeks are kept apart from hours, minutes and seconds. The day part then moves the
    /// local wall-clock date, while ToRows can add the clock part as elapsed time.
    /// </summary>
    private readonly record struct CalendarDuration(TimeSpan Days, TimeSpan Clock);
    /// <summary>
    /// Parses durations such as "-P1DT2H30M", which gives Days of -1 day and Clock of -2:30. The
    /// duration is assigned even when the method returns false.
    /// </summary>
    private static bool Duration(string text, out CalendarDuration duration)
    {
        duration = default;
        int sign = 1;
        if (text.StartsWith('-') || text.StartsWith('+')) { sign = text[0] == '-' ? -1 : 1; text = text[1..]; }
        if (!text.StartsWith('P')) return false;
        text = text[1..];
        bool time = false;
        string number = "";
        bool found = false;
        TimeSpan days = TimeSpan.Zero, clock = TimeSpan.Zero;
        foreach (char unit in text)
        {
            // Only the first T switches to the time section; a second T reaches the switch and is
            // rejected.
            if (unit == 'T' && !time) { time = true; continue; }
            if (char.IsAsciiDigit(unit)) { number += unit; continue; }
            if (number.Length == 0 || !int.TryParse(number, out int count)) return false;
            // A unit that does not belong to the current section maps to the MinValue sentinel.
            // Parsed counts are never negative, so the check below rejects only that sentinel.
            TimeSpan amount = unit switch { 'W' when !time => TimeSpan.FromDays(count * 7d), 'D' when !time => TimeSpan.FromDays(count), 'H' when time => TimeSpan.FromHours(count), 'M' when time => TimeSpan.FromMinutes(count), 'S' when time => TimeSpan.FromSeconds(count), _ => TimeSpan.MinValue };
            if (amount < TimeSpan.Zero) return false;
            if (unit is 'D' or 'W') days += amount; else clock += amount;
            number = ""; found = true;
        }
        duration = new(days * sign, clock * sign);
        // Fails when no unit was read, as in "P", or when digits trail without a unit, as in
        // "PT5".
        return found && number.Length == 0;
    }

    public static List<List<string>> ToRows(List<Component> components)
    {
        var rows = new List<List<string>> { Columns.ToList() };
        foreach (var component in components)
        {
            var start = component.First("DTSTART");
            // To-dos take their end from DUE, events from DTEND.
            var end = component.First(component.Type == "VTODO" ? "DUE" : "DTEND");
            string endCell = DateCell(end, component.Zones);
            // Without an explicit end, an end is derived from DTSTART plus DURATION, provided both
            // parse.
            if (end == null && start != null && ParseIcsDate(start, out var first, out bool date, out bool dateUtc) && component.First("DURATION") is { } amount && Duration(amount.Value, out var duration))
            {
                // The day part is added to the local start first, and the clock part after it. For
                // DTSTART 20240330T220000 with P1DT5H, finish is 2024-03-31T22:00 and final is
                // 2024-04-01T03:00.
                var finish = first + duration.Days; var final = finish + duration.Clock;
                // The derived end is formatted like a DTSTART value and reuses the start's
                // parameters, so TZID and VALUE=DATE still apply. The Z suffix is kept only for
                // UTC date-times.
                endCell = DateCell(new(start.Name, final.ToString(date ? "yyyyMMdd" : "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture) + (dateUtc && !date ? "Z" : ""), "", start.Parameters), component.Zones);
                string zone = start.Parameter("TZID");
                // For a zoned floating start, the clock part is recomputed as elapsed time. In a
                // zone that moves from +01:00 to +02:00 at 02:00, a finish of 00:00 is 23:00Z,
                // plus PT5H gives 04:00Z, which is written as 06:00+02:00 instead of the
                // wall-clock 05:00.
                if (!date && !dateUtc && duration.Clock != TimeSpan.Zero && zone.Length > 0 && Offset(zone, finish, component.Zones) is { } firstOffset)
                {
                    var finishAt = new DateTimeOffset(finish - firstOffset, TimeSpan.Zero).Add(duration.Clock);
                    if (OffsetAtInstant(zone, finishAt, component.Zones) is { } finishOffset) endCell = DateCellAtOffset(finishAt.UtcDateTime + finishOffset, finishOffset);
                }
            }
            // Cells follow Columns order. Attendees and EXDATE lines are joined with newlines, and
            // EXDATE and RECURRENCE-ID keep their raw lines so that their parameters survive
            // Write.
            rows.Add([
                component.Type == "VTODO" ? "todo" : "event",
                Unescape(component.First("SUMMARY")?.Value ?? ""),
                DateCell(start, component.Zones), endCell,
                start != null && (start.Parameter("VALUE").Equals("DATE", StringComparison.OrdinalIgnoreCase) || start.Value.Length == 8) ? "true" : "false",
                start != null && start.Parameter("VALUE") != "DATE" && start.Value.Length != 8 ? start.Parameter("TZID") : "",
                Unescape(component.First("LOCATION")?.Value ?? ""),
                Unescape(component.First("DESCRIPTION")?.Value ?? ""),
                component.First("ORGANIZER") is { } organizer ? Person(organizer) : "",
                string.Join("\n", component.All("ATTENDEE").Select(Person)),
                component.First("RRULE")?.Value ?? "",
                string.Join("\n", component.All("EXDATE").Select(p => p.Raw)),
                component.First("RECURRENCE-ID")?.Raw ?? "",
                component.First("UID")?.Value ?? ""
            ]);
        }
        return rows;
    }

    private static int Field(string name)
    {
        for (int i = 0; i < Columns.Length; i++)
            if (name.Equals(Columns[i], StringComparison.OrdinalIgnoreCase)) return i;
        // Besides the exact column names in any case, several localized and English aliases map to
        // title, start, end, location and description. Any other header gives -1.
        return name.ToLowerInvariant() switch { "summary" or "subject" or "제목" or "标题" => 1, "시작" or "开始" or "begin" => 2, "종료" or "结束" or "finish" => 3, "장소" or "地点" => 6, "설명" or "描述" or "notes" => 7, _ => -1 };
    }

    public static List<Component> FromRows(List<List<string>> rows)
    {
        if (rows.Count == 0) throw new InvalidDataException("The table has no iCalendar events or to-dos.");
        var fields = rows[0].Select(Field).ToArray();
        // A header must map to a title or a start column, or the whole table is rejected.
        if (!fields.Contains(1) && !fields.Contains(2)) throw new InvalidDataException("The table has no iCalendar events or to-dos.");
        var values = new List<Component>();
        foreach (var row in rows.Skip(1))
        {
            var cells = new string[Columns.Length]; Array.Fill(cells, "");
            for (int i = 0; i < Math.Min(fields.Length, row.Count); i++)
                if (fields[i] >= 0 && cells[fields[i]].Length == 0 && !rows[0].Take(i).Any(h=>Field(h)==fields[i])) cells[fields[i]] = row[i];
            bool todo = cells[0].Equals("todo", StringComparison.OrdinalIgnoreCase);
            // Events whose start does not parse are skipped, while to-dos are kept even without a
            // start.
            if (!todo && !TryCsvDate(cells[2], out _, out _)) continue;
            // Only Cells is filled; Write reads every value from it.
            values.Add(new(todo ? "VTODO" : "VEVENT", null) { Cells = cells });
        }
        return values;
    }

    private static bool TryCsvDate(string text, out DateTimeOffset instant, out bool date)
    {
        // A plain yyyy-MM-dd sets date and becomes midnight UTC. Otherwise the text must be a
        // date-time with Z, with a numeric offset, or with no suffix, which AssumeUniversal treats
        // as UTC.
        date = text.Length == 10 && DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        if (date) { instant = new DateTimeOffset(DateTime.ParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture), TimeSpan.Zero); return true; }
        return DateTimeOffset.TryParseExact(text, ["yyyy-MM-dd'T'HH:mm:ss'Z'", "yyyy-MM-dd'T'HH:mm:sszzz", "yyyy-MM-dd'T'HH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out instant);
    }

    /// <summary>
    /// Backslashes are doubled first, so the escapes added afterwards are not doubled again. Line
    /// endings are normalised before becoming a literal \n. Colons are left as they are.
    /// </summary>
    private static string Escape(string text) => text.Replace("\\", "\\\\").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\\n").Replace(";", "\\;").Replace(",", "\\,");
    /// <summary>
    /// Folds at 75 UTF-8 bytes, counting whole runes so that a multi-byte character is never split.
    /// The leading space of a continuation counts as one byte, so an 80-character ASCII line
    /// becomes 75 bytes, then a fold, then a space and 5 characters.
    /// </summary>
    private static void Line(StringBuilder output, string text)
    {
        int width = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            int size = rune.Utf8SequenceLength;
            if (width + size > 75) { output.Append("\r\n "); width = 1; }
            output.Append(rune.ToString());
            width += size;
        }
        output.Append("\r\n");
    }

    private static string DateLine(string name, string text, string zone, TimeZoneInfo? systemZone)
    {
        // An unparsable cell gives an empty string, and the caller omits the property.
        if (!TryCsvDate(text, out var instant, out bool date)) return "";
        if (date) return $"{name};VALUE=DATE:{instant:yyyyMMdd}";
        // The first 19 characters are the wall-clock time exactly as written, without any suffix.
        var local = DateTime.ParseExact(text[..19], "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        if (systemZone != null && zone.Length > 0)
        {
            // The wall time is kept when the cell has no suffix, or when its offset equals the
            // zone's offset at that time. Otherwise the instant is converted into the zone, so
            // "2024-07-01T07:00:00Z" in a +02:00 zone is written as 090000.
            var time = text.Length == 19 || !text.EndsWith('Z') && instant.Offset == systemZone.GetUtcOffset(local) ? local : TimeZoneInfo.ConvertTime(instant, systemZone).DateTime;
            return $"{name};TZID={zone}:{time:yyyyMMdd'T'HHmmss}";
        }
        // Without a resolved zone, a suffix-less cell stays floating, and any other cell is
        // written as UTC.
        return text.Length == 19 ? $"{name}:{local:yyyyMMdd'T'HHmmss}" : $"{name}:{instant.ToUniversalTime():yyyyMMdd'T'HHmmss'Z'}";
    }

    private static string PersonLine(string name, string cell)
    {
        // Line breaks are removed so that the cell cannot start another content line.
        cell = cell.Replace("\r", "").Replace("\n", "");
        int angle = cell.LastIndexOf(" <", StringComparison.Ordinal);
        // Splits on the last " <" only when the cell ends with '>'; otherwise the whole cell is
        // the address.
        string display = angle >= 0 && cell.EndsWith('>') ? cell[..angle] : "";
        string address = display.Length > 0 ? cell[(angle + 2)..^1] : cell;
        // An address without a scheme gets mailto:, which mirrors what Person strips.
        if (!address.Contains(':')) address = "mailto:" + address;
        if (display.Length == 0) return name + ":" + address;
        display = display.Replace("\"", "");
        // Quotes are removed from the display name first, and the name is quoted when it contains
        // ';', ':' or ','.
        if (display.IndexOfAny([';', ':', ',']) >= 0) display = "\"" + display + "\"";
        return $"{name};CN={display}:{address}";
    }

    public static string Write(List<Component> components)
    {
        var output = new StringBuilder();
        Line(output, "BEGIN:VCALENDAR"); Line(output, "VERSION:2.0"); Line(output, "PRODID:-//Pelritor//Pelritor//EN");
        // Holds one entry per zone id: the system zone, a reference instant that picks the year
        // for BuildVTimeZone, and whether that instant came from the start cell.
        var zones = new Dictionary<string, (TimeZoneInfo Timezone, DateTimeOffset First, bool Date)>(StringComparer.OrdinalIgnoreCase);
        foreach (var component in components)
        {
            // Zone names containing line breaks, colons, semicolons or quotes are discarded, and
            // their rows contribute no VTIMEZONE.
            var row = component.Cells!; string zoneName = row[5].IndexOfAny(['\r','\n',':',';','"']) < 0 ? row[5] : "";
            if (zoneName.Length == 0) continue;
            try
            {
                var timezone = TimeZoneInfo.FindSystemTimeZoneById(zoneName);
                bool dated = TryCsvDate(row[2], out var firstDate, out bool isDate);
                // dateOnly is true when Start parsed as a date-time rather than a plain date.
                // Otherwise the End cell is used, but only when it is a date-time.
                bool dateOnly = row[2].Length>0 && dated && !isDate; var firstInstant = dateOnly ? firstDate : TryCsvDate(row[3], out var endDate, out bool endIsDate) && !endIsDate ? endDate : (DateTimeOffset?)null;
                // An instant from a start replaces one from an end, and among instants of the same
                // kind the earliest wins.
                if (firstInstant is { } first && (!zones.TryGetValue(zoneName, out var current) || dateOnly && !current.Date || dateOnly == current.Date && first < current.First)) zones[zoneName] = (timezone, first, dateOnly);
            }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }
        foreach (var (name, zone) in zones)
            foreach (var line in BuildVTimeZone(zone.Timezone, zone.First, name).Split("\r\n", StringSplitOptions.RemoveEmptyEntries)) Line(output, line);
        foreach (var component in components)
        {
            var row = component.Cells!;
            string zoneName = row[5].IndexOfAny(['\r', '\n', ':', ';', '"']) < 0 ? row[5] : "";
            // Rows whose zone was not found get null here, so DateLine writes their times without
            // TZID.
            TimeZoneInfo? zone = zones.TryGetValue(zoneName, out var current) ? current.Timezone : null;
            Line(output, "BEGIN:" + component.Type);
            // An empty or multi-line UID is replaced by the first 16 hex characters of a SHA-256
            // hash of all the cells joined by NUL, so identical rows get the same UID on every
            // write.
            string uid = row[13].IndexOfAny(['\r','\n'])>=0||row[13].Length==0?Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\0',row))))[..16]+"@pelritor":row[13];
            Line(output, "UID:" + uid);
            // DTSTAMP is the current UTC time, so two writes of the same rows differ in this line.
            Line(output, "DTSTAMP:" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
            if (row[1].Length > 0) Line(output, "SUMMARY:" + Escape(row[1]));
            string start = DateLine("DTSTART", row[2], zoneName, zone); if (start.Length > 0) Line(output, start);
            string end = DateLine(component.Type == "VTODO" ? "DUE" : "DTEND", row[3], zoneName, zone); if (end.Length > 0) Line(output, end);
            if (row[6].Length > 0) Line(output, "LOCATION:" + Escape(row[6]));
            if (row[7].Length > 0) Line(output, "DESCRIPTION:" + Escape(row[7]));
            if (row[8].Length > 0) Line(output, PersonLine("ORGANIZER", row[8]));
            foreach (var attendee in row[9].Split('\n', StringSplitOptions.RemoveEmptyEntries)) Line(output, PersonLine("ATTENDEE", attendee));
            // A multi-line RRULE cell is dropped, not split.
            if (row[10].Length > 0 && row[10].IndexOfAny(['\r', '\n']) < 0) Line(output, "RRULE:" + row[10]);
            // These cells hold whole content lines, as ToRows stores them, and only lines that
            // begin with the matching property name are emitted.
            foreach (var (column, name) in new[] { (11, "EXDATE"), (12, "RECURRENCE-ID") })
                foreach (var line in row[column].Split(["\r\n", "\n", "\r"], StringSplitOptions.RemoveEmptyEntries))
                    if (line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase) || line.StartsWith(name + ";", StringComparison.OrdinalIgnoreCase)) Line(output, line);
            Line(output, "END:" + component.Type);
        }
        Line(output, "END:VCALENDAR"); return output.ToString();
    }

    private static List<Transition> Transitions(TimeZoneInfo zone, int year)
    {
        var transitions = new List<Transition>();
        var end = new DateTimeOffset(year + 1, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var previous = new DateTimeOffset(year, 1, 1, 0, 0, 0, TimeSpan.Zero);
        var offset = zone.GetUtcOffset(previous);
        // Samples the offset every hour in UTC across the year. When it changes, a binary search
        // narrows the change to within one minute.
        for (var instant = previous.AddHours(1); instant <= end; instant = instant.AddHours(1))
        {
            var next = zone.GetUtcOffset(instant);
            if (next != offset)
            {
                var low = previous; var high = instant;
                while ((high - low).TotalMinutes > 1)
                {
                    // Flooring keeps each midpoint on a whole minute, so high ends up as the first
                    // sampled minute with the new offset.
                    var middle = low.AddMinutes(Math.Floor((high - low).TotalMinutes / 2));
                    if (zone.GetUtcOffset(middle) == offset) low = middle; else high = middle;
                }
                // Local is the UTC moment plus the old offset. A change at 01:00 UTC from +1 to +2
                // therefore gives a local time of 02:00.
                transitions.Add(new(high, high.UtcDateTime + offset, offset, next));
            }
            previous = instant; offset = next;
        }
        return transitions;
    }

    private static string Rule(Transition transition, TimeZoneInfo zone, int year)
    {
        var day = transition.Local;
        // The first two letters of the English weekday name, upper-cased, give the iCalendar code,
        // such as SU. The ordinal is the week of the month, so the 31st gives 5.
        string weekday = day.DayOfWeek.ToString()[..2].ToUpperInvariant(); int ordinal = (day.Day - 1) / 7 + 1;
        string[] patterns = [$"BYDAY=-1{weekday}", $"BYDAY={ordinal}{weekday}", $"BYMONTHDAY={day.Day}"];
        // Gathers transitions in the same direction and the same month over this year and the next
        // two.
        var periods = Enumerable.Range(year, 3).SelectMany(y => Transitions(zone, y)).Where(t => t.Daylight == transition.Daylight && t.Local.Month == day.Month).ToList();
        foreach (var candidate in patterns)
        {
            if (periods.Count != 3) break;
            // Each transition is labelled either by month day or by weekday position, with -1 when
            // it falls in the month's last seven days. For Sundays on 2024-03-31, 2025-03-30 and
            // 2026-03-29, the candidate BYDAY=-1SU matches all three.
            if (periods.All(t => candidate == $"BYMONTHDAY={t.Local.Day}" || candidate == $"BYDAY={(t.Local.AddDays(7).Month != t.Local.Month ? "-1" : (object)((t.Local.Day - 1) / 7 + 1))}{t.Local.DayOfWeek.ToString()[..2].ToUpperInvariant()}")) return $"FREQ=YEARLY;BYMONTH={day.Month};{candidate}";
        }
        // When the three years do not give exactly three matching transitions, or no candidate
        // fits all of them, the rule falls back to the nth weekday.
        return $"FREQ=YEARLY;BYMONTH={day.Month};BYDAY={ordinal}{weekday}";
    }

    /// <summary>
    /// The sign comes from the whole offset, so -5:30 is written as -0530. Seconds are dropped.
    /// </summary>
    private static string OffsetText(TimeSpan offset) => $"{(offset < TimeSpan.Zero ? "-" : "+")}{Math.Abs((int)offset.TotalHours):00}{Math.Abs(offset.Minutes):00}";

    internal static string BuildVTimeZone(TimeZoneInfo zone, DateTimeOffset instant, string? tzid = null)
    {
        int year = instant.Year; var transitions = Transitions(zone, year); var output = new StringBuilder();
        Line(output, "BEGIN:VTIMEZONE"); Line(output, "TZID:" + (tzid ?? zone.Id));
        // A year with fewer than two changes gets a single STANDARD observance from 1970, using
        // the offset at the reference instant.
        if (transitions.Count < 2)
        {
            string offset = OffsetText(zone.GetUtcOffset(instant));
            Line(output, "BEGIN:STANDARD"); Line(output, "DTSTART:19700101T000000"); Line(output, "TZOFFSETFROM:" + offset); Line(output, "TZOFFSETTO:" + offset); Line(output, "END:STANDARD");
        }
        else foreach (var transition in transitions)
        {
            // Every observance carries an RRULE, so reading this block back sets HasRule, and
            // times in the zone then resolve through the system zone with the same TZID.
            string name = transition.Daylight ? "DAYLIGHT" : "STANDARD";
            Line(output, "BEGIN:" + name); Line(output, "DTSTART:" + transition.Local.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture));
            Line(output, "TZOFFSETFROM:" + OffsetText(transition.From)); Line(output, "TZOFFSETTO:" + OffsetText(transition.To)); Line(output, "RRULE:" + Rule(transition, zone, year)); Line(output, "END:" + name);
        }
        Line(output, "END:VTIMEZONE"); return output.ToString();
    }

    private sealed record Transition(DateTimeOffset Instant, DateTime Local, TimeSpan From, TimeSpan To)
    {
        /// <summary>
        /// A change counts as daylight time when the offset increases.
        /// </summary>
        public bool Daylight => To > From;
    }
}
