using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Pelritor.Engines.Data;

/// Reads and writes contacts exported from phones, computers and services: a .vcf file
/// holding any number of 2.1 / 3.0 / 4.0 cards, or a delimited table with one contact per
/// line. Converting between the two is exact for the fields both have – full name,
/// organization, title, e-mail, phone, address, birthday and notes — because contacts in a
/// spreadsheet are what a person reads, and contacts on a phone are what a phone reads; the
/// conversion is what lets one become the other without retyping anything.
internal static partial class VCard
{
    public static readonly string[] Columns =
        ["Full name", "Given name", "Family name", "Organization", "Title",
         "Email", "Phone", "Address", "Birthday", "Note"];

    const string Separator = "; ";

    /// Splits a vCard file into contacts. Input may be UTF-8 / UTF-16 with a byte-order mark
    /// (as 3.0 and 4.0 require) or the locale code page older phones wrote without a
    /// declaration; each property is decoded by its own CHARSET.
    public static List<Contact> Read(byte[] bytes)
    {
        // Code pages other than UTF-8/16 need registering before Encoding can hand them out
        // — few .NET installs know 949 (Korean) or 932 (Japanese) without this.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        if (bytes is [0xFF, 0xFE, ..] or [0xFE, 0xFF, ..])
        {
            bytes = Encoding.UTF8.GetBytes(
                new StreamReader(new MemoryStream(bytes), detectEncodingFromByteOrderMarks: true).ReadToEnd());
        }
        else if (bytes is [0xEF, 0xBB, 0xBF, ..])
        {
            bytes = bytes[3..];
        }

        var lines = Encoding.Latin1.GetString(bytes).Split(["\r\n", "\n", "\r"], StringSplitOptions.None);
        var contacts = new List<Contact>();
        Contact? current = null;
        int depth = 0;

        foreach (var line in Unfold(lines))
        {
            var property = Property.Parse(line);
            if (property is null) continue;
            switch (property.Name)
            {
                case "BEGIN" when property.Raw.Trim().Equals("VCARD", StringComparison.OrdinalIgnoreCase):
                    if (depth++ == 0) current = new Contact();
                    break;

                case "END" when property.Raw.Trim().Equals("VCARD", StringComparison.OrdinalIgnoreCase):
                    if (depth <= 0) break;
                    if (--depth == 0 && current is not null)
                    {
                        Finish(current);
                        contacts.Add(current);
                        current = null;
                    }
                    break;

                default:
                    // A photo's base64 and an agent's nested card are not contact fields.
                    if (current is not null && depth == 1) Apply(current, property);
                    break;
            }
        }

        return contacts;
    }

    /// vCard folds a long line across several — one beginning with a space or tab — but
    /// assumes the writer knew where the fold was. A phone folding in the middle of
    /// `="2A"` produces two lines, and reading them apart drops the `=` that made the second
    /// a continuation at all, so the tail decodes on its own as a new field. So within a
    /// quoted-printable line a folding soft break is taken for what it is, and the next line
    /// is joined on as it stands.
    static IEnumerable<string> Unfold(string[] lines)
    {
        var current = new StringBuilder();
        var any = false;
        foreach (var line in lines)
        {
            if (any && current.Length > 0 && current[^1] == '=' && IsQuotedPrintable(current))
            {
                // The `=` was a soft break that the next line was joined on, and belongs to
                // the encoding rather than the text.
                current.Length--;
                current.Append(line);
                continue;
            }
            if (any && line.Length > 0 && line[0] is '\t' or ' ')
            {
                current.Append(line, 1, line.Length - 1);
                continue;
            }
            if (any) yield return current.ToString();
            current.Clear().Append(line);
            any = true;
        }
        if (any) yield return current.ToString();
    }

    /// Whether a line declares a quoted-printable body — and so made its folds with `=` —
    /// in its parameters, ahead of the colon; checking the body would miss the writers this
    /// codec exists to read, and the `=` would go on being eaten as a fold.
    static bool IsQuotedPrintable(StringBuilder line)
    {
        var text = line.ToString();
        var colon = text.IndexOf(':');
        return colon > 0 && text[..colon].Contains("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase);
    }

    static void Apply(Contact contact, Property property)
    {
        if (property.IsBinary) return; // A photo or a logo is bytes, not a field.

        switch (property.Name)
        {
            case "FN":
                contact.FullName = Unescape(property.Value).Trim();
                break;
            case "N":
                var parts = Components(property.Value);
                contact.FamilyName = parts.ElementAtOrDefault(0)?.Trim() ?? "";
                contact.GivenName = string.Join(" ", parts.Skip(1).Take(2).Select(n => n.Trim()).Where(n => n.Length > 0));
                break;
            case "ORG":
                // Department and unit, in the order the writer chose.
                contact.Organization = string.Join(", ",
                    Components(property.Value).Select(o => o.Trim()).Where(o => o.Length > 0));
                break;
            case "TITLE":
                contact.Title = Unescape(property.Value).Trim();
                break;
            case "EMAIL":
                AddValue(contact.Emails, StripScheme(Unescape(property.Value), "mailto:"), property.Kind);
                break;
            case "TEL":
                AddValue(contact.Phones, StripScheme(Unescape(property.Value), "tel:"), property.Kind);
                break;
            case "ADR":
                // Nobody types the five ADR parts separately; a sheet wants one address.
                var address = Components(property.Value).Select(p => OneLine(p.Trim())).Where(p => p.Length > 0);
                AddValue(contact.Addresses, string.Join(", ", address), property.Kind);
                break;
            case "BDAY":
                contact.Birthday = Birthday(Unescape(property.Value).Trim());
                break;
            case "NOTE":
                var note = Unescape(property.Value).Trim();
                if (note.Length > 0) contact.Notes.Add(note);
                break;
        }
    }

    static void AddValue(List<(string Value, string? Kind)> list, string value, string? kind)
    {
        value = value.Trim();
        if (value.Length > 0) list.Add((value, kind));
    }

    static string StripScheme(string value, string scheme)
        => value.StartsWith(scheme, StringComparison.OrdinalIgnoreCase) ? value[scheme.Length..] : value;

    static string OneLine(string text) => NewLines().Replace(text, ", ");

    /// `20050801` becomes 2005-08-01; anything else (a year alone, a recurring rule) is kept
    /// as the writer wrote it rather than guessed at.
    static string Birthday(string value)
        => value.Length == 8 && value.All(char.IsAsciiDigit)
            ? $"{value[..4]}-{value[4..6]}-{value[6..]}"
            : value;

    /// A contact with no FN is named from its N parts: family then given, without a space,
    /// for a CJK name, and given then family otherwise.
    static void Finish(Contact contact)
    {
        if (contact.FullName.Length > 0) return;
        var (family, given) = (contact.FamilyName, contact.GivenName);
        contact.FullName = family.Length == 0 || given.Length == 0 ? family + given
            : IsCjk(family) && IsCjk(given) ? family + given : given + " " + family;
    }

    static bool IsCjk(string text) => text.All(ch =>
        ch is >= '\u4E00' and <= '\u9FFF'   // Han
            or >= '\u3040' and <= '\u30FF'  // Kana
            or >= '\uAC00' and <= '\uD7A3'  // Hangul syllables
            or >= '\u3130' and <= '\u318F'  // Hangul compatibility jamo
            or >= '\u1100' and <= '\u11FF'); // Hangul jamo

    /// The parts of an N / ORG / ADR value: separated by each `;` that is not escaped.
    static List<string> Components(string value)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] == '\\' && i + 1 < value.Length)
            {
                current.Append(value, i, 2);    // Escapes are resolved once, below.
                i++;
            }
            else if (value[i] == ';')
            {
                parts.Add(Unescape(current.ToString()));
                current.Clear();
            }
            else
            {
                current.Append(value[i]);
            }
        }
        parts.Add(Unescape(current.ToString()));
        return parts;
    }

    /// vCard escaping: `\n` is a line break, and any other escaped character, `\,` `\;` `\\`
    /// among them, stands for itself.
    static string Unescape(string value)
    {
        if (!value.Contains('\\')) return value;
        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            if (value[i] != '\\' || i + 1 >= value.Length) { sb.Append(value[i]); continue; }
            var ch = value[++i];
            sb.Append(ch is 'N' or 'n' ? '\n' : ch);
        }
        return sb.ToString();
    }

    /// One row per contact, e-mails, phones and addresses each joined by `; `.
    public static List<List<string>> ToRows(List<Contact> contacts) =>
        [[.. Columns],
        ..contacts.Select(c => new List<string>
        {
            c.FullName, c.GivenName, c.FamilyName, c.Organization, c.Title,
            Join(c.Emails), Join(c.Phones), Join(c.Addresses), c.Birthday, string.Join("\n", c.Notes),
        })];

    static string Join(List<(string Value, string? Kind)> values) =>
        string.Join(Separator, values.Select(v => v.Kind is null ? v.Value : v.Value + " (" + v.Kind + ")"));

    /// Rebuilds contacts from a delimited table, columns found by their header name. A
    /// column that is not a contact field is ignored; a file with none of them at all is
    /// rejected rather than becoming a vCard with no contents in it.
    public static List<Contact> FromRows(List<List<string>> rows)
    {
        if (rows.Count == 0) throw new InvalidDataException("The CSV file is empty.");
        var fields = rows[0].Select(h => Field(h)).ToList();
        if (fields.All(f => f is null))
            throw new InvalidDataException(
                "No contact columns found. Name the columns Full name, Email, Phone, Address and so on.");

        var contacts = new List<Contact>();
        foreach (var row in rows.Skip(1))
        {
            var contact = new Contact();
            for (var c = 0; c < row.Count && c < fields.Count; c++)
            {
                var cell = row[c].Trim();
                if (cell.Length == 0) continue;
                switch (fields[c])
                {
                    case "FN": contact.FullName = cell; break;
                    case "GIVEN": contact.GivenName = cell; break;
                    case "FAMILY": contact.FamilyName = cell; break;
                    case "ORG": contact.Organization = cell; break;
                    case "TITLE": contact.Title = cell; break;
                    case "EMAIL": contact.Emails.AddRange(Split(cell)); break;
                    case "TEL": contact.Phones.AddRange(Split(cell)); break;
                    case "ADR": contact.Addresses.AddRange(Split(cell)); break;
                    case "BDAY": contact.Birthday = cell; break;
                    case "NOTE": contact.Notes.Add(cell); break;
                }
            }
            if (contact.IsEmpty) continue;
            Finish(contact);
            // A card has to read somewhere; one without a name stays nameless on its phone.
            if (contact.FullName.Length == 0)
                contact.FullName = contact.Organization.Length > 0 ? contact.Organization
                    : contact.Emails.Count > 0 ? contact.Emails[0].Value
                    : contact.Phones[0].Value;
            contacts.Add(contact);
        }

        return contacts.Count == 0 ? throw new InvalidDataException("The CSV file has no contacts.") : contacts;
    }

    /// A cell holds several values in the form `value (kind)` separated by `;`. The kind is
    /// whatever stands in the closing parentheses — the code never needs to know it is
    /// `mobile` or `work`, and a value without one (`044-000-1234; 010-200-1234`) still
    /// splits into two values.
    static IEnumerable<(string Value, string? Kind)> Split(string cell) =>
        cell.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part =>
            {
                var kind = KindSuffix().Match(part);
                return kind.Success ? (kind.Groups[1].Value.Trim(), kind.Groups[2].Value.Trim()) : (part, null);
            });

    /// A column header to one of the contact fields. Matching ignores case, space and
    /// punctuation, so `Full name`, `full_name` and `FULLNAME` all name the same column.
    static string? Field(string header)
    {
        var key = new string(header.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        return key switch
        {
            "fullname" or "name" or "displayname" or "이름" or "성명" or "姓名" or "名称" => "FN",
            "givenname" or "firstname" or "given" or "first" or "名" => "GIVEN",
            "lastname" or "last" or "familyname" or "surname" or "family" or "姓" or "성" => "FAMILY",
            "company" or "organization" or "organisation" or "org" or "회사" or "소속" or "公司" or "单位" => "ORG",
            "title" or "jobtitle" or "职位" or "직함" or "직책" or "직위" or "职务" => "TITLE",
            "email" or "emails" or "emailaddress" or "mail" or "이메일" or "전자메일" or "邮箱" or "电子邮件" or "메일" => "EMAIL",
            "phone" or "phones" or "phonenumber" or "tel" or "telephone" or "mobile" or "cell" or "전화번호" or "전화" or "휴대전화" or "휴대폰" or "연락처" or "电话" or "手机" => "TEL",
            "address" or "addresses" or "주소" or "地址" => "ADR",
            "birthday" or "bday" or "dateofbirth" or "birthdate" or "생년월일" or "생일" or "生日" => "BDAY",
            "note" or "memo" or "notes" or "메모" or "비고" or "备注" => "NOTE",
            _ => null,
        };
    }

    /// vCard 3.0. Each value is escaped for the characters vCard assigns meaning to,
    /// and folded at 75 octets — a long address would otherwise run past every reader's limit.
    public static string Write(List<Contact> contacts)
    {
        var sb = new StringBuilder();
        foreach (var contact in contacts)
        {
            Line(sb, "BEGIN:VCARD");
            Line(sb, "VERSION:3.0");
            Line(sb, "FN:" + Escape(contact.FullName));
            Line(sb, $"N:{Escape(contact.FamilyName)};{Escape(contact.GivenName)};;;");
            if (contact.Organization.Length > 0) Line(sb, "ORG:" + Escape(contact.Organization));
            if (contact.Title.Length > 0) Line(sb, "TITLE:" + Escape(contact.Title));
            foreach (var (value, kind) in contact.Emails)
                Line(sb, "EMAIL;TYPE=" + string.Join(',', ["INTERNET", .. Types(kind, "EMAIL")]) + ":" + Escape(value));
            foreach (var (value, kind) in contact.Phones)
            {
                var types = Types(kind, "TEL");
                Line(sb, types.Count > 0 ? "TEL;TYPE=" + string.Join(',', types) + ":" + Escape(value) : "TEL:" + Escape(value));
            }
            foreach (var (value, kind) in contact.Addresses)
            {
                var types = Types(kind, "ADR");
                Line(sb, (types.Count > 0 ? "ADR;TYPE=" + string.Join(',', types) : "ADR") + ":;;" + Escape(value) + ";;;;");
            }
            if (contact.Birthday.Length > 0) Line(sb, "BDAY:" + Escape(contact.Birthday));
            if (contact.Notes.Count > 0) Line(sb, "NOTE:" + Escape(string.Join("\n", contact.Notes)));
            Line(sb, "END:VCARD");
        }
        return sb.ToString();
    }

    static List<string> Types(string? kind, string property)
    {
        var types = new List<string>();
        foreach (var kind_ in (kind ?? "").Split([',', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            // Edited in a language other than English, a cell's kind is that language's word
            // for it, and a vCard 3.0 reader reads only its own vocabulary (HOME/WORK/CELL
            // and the like) and drops the rest — so a Korean sheet's 휴대폰 would become a
            // number with no kind at all, on the device that was meant to know it was mobile.
            // Naming the type in the words vCard uses is what every phone understands.
            var type = kind_.ToLowerInvariant() switch
            {
                "mobile" or "cell" or "휴대폰" or "手机" when property == "TEL" => "CELL",
                "home" or "家" or "집" => "HOME",
                "office" or "work" or "직장" or "회사" or "工作" => "WORK",
                "fax" or "팩스" or "传真" when property == "TEL" => "FAX",
                "pager" when property == "TEL" => "PAGER",
                "main" when property == "TEL" => "MAIN",
                _ => null,
            };
            if (type is not null && !types.Contains(type)) types.Add(type);
        }
        return types;
    }

    static string Escape(string value) =>
        value.Replace("\\", "\\\\").Replace("\r\n", "\n").Replace("\r", "\n")
            .Replace("\n", "\\n").Replace(",", "\\,").Replace(";", "\\;");

    /// Folds at a UTF-8 boundary: the limit is on octets, and cutting one open hands the
    /// phone a replacement character in its place.
    static void Line(StringBuilder sb, string line)
    {
        var length = 0;
        foreach (var rune in line.EnumerateRunes())
        {
            var octets = rune.Utf8SequenceLength;
            if (length + octets > 75) { sb.Append("\r\n "); length = 1; }
            sb.Append(rune);
            length += octets;
        }
        sb.Append("\r\n");
    }

    /// An already-unfolded property line, unpacked into its name, its parameters and its
    /// value. Decoding follows the line's own declaration — quoted-printable is turned back
    /// into bytes first, and those bytes are turned into text with the CHARSET the line named
    /// or, failing that, UTF-8, and code page 949 where UTF-8 does not decode.
    sealed class Property
    {
        public string Name { get; private init; } = "";
        public string Value { get; private set; } = "";
        public bool IsBinary { get; private set; }

        /// The kinds the line's TYPE parameters named (`mobile`, `work`, `home` and the
        /// like), joined by commas, or null.
        public string? Kind { get; private set; }

        /// The raw text after the colon — a BEGIN's or an END's field name, which the caller
        /// checks rather than this reader guessing at it.
        public string Raw { get; private init; } = "";

        public static Property? Parse(string line)
        {
            // The value follows the first colon outside a quoted parameter value; quoted
            // parameter lists are rare, but one is allowed, and cutting it mid-quote would put
            // half a label's name into the value.
            var colon = -1;
            var quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                if (line[i] == '"') quoted = !quoted;
                else if (line[i] == ':' && !quoted) { colon = i; break; }
            }
            if (colon <= 0) return null;

            var parameters = SplitParameters(line[..colon]);
            var head = parameters[0];
            var dot = head.LastIndexOf('.');
            var property = new Property
            {
                Name = (dot < 0 ? head : head[(dot + 1)..]).Trim().ToUpperInvariant(),
                Raw = line[(colon + 1)..],
            };

            string? encoding = null, charset = null;
            var types = new List<string>();
            foreach (var parameter in parameters.Skip(1))
            {
                var equals = parameter.IndexOf('=');
                var name = (equals < 0 ? "TYPE" : parameter[..equals]).Trim().ToUpperInvariant();
                var value = (equals < 0 ? parameter : parameter[(equals + 1)..]).Trim().Trim('"');
                switch (name)
                {
                    case "ENCODING": encoding = value.ToUpperInvariant(); break;
                    case "CHARSET": charset = value; break;
                    case "TYPE": types.AddRange(value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)); break;
                    case "VALUE" when value.Equals("binary", StringComparison.OrdinalIgnoreCase): property.IsBinary = true; break;
                }
                if (equals < 0 && value.ToUpperInvariant() is "QUOTED-PRINTABLE" or "BASE64" or "B")
                    encoding = value.ToUpperInvariant(); // vCard 2.1 wrote the encoding with no parameter name
            }

            if (encoding is "BASE64" or "B") { property.IsBinary = true; return property; }

            var bytes = Encoding.Latin1.GetBytes(property.Raw);
            if (encoding == "QUOTED-PRINTABLE") bytes = DecodeQuotedPrintable(bytes);
            property.Value = Decode(bytes, charset);
            property.Kind = KindOf(types, property.Name);
            return property;
        }

        /// Splits a parameter list at each `;` a quoted parameter value does not hold.
        static List<string> SplitParameters(string head)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            var quoted = false;
            foreach (var ch in head)
            {
                if (ch == '"') quoted = !quoted;
                if (ch == ';' && !quoted) { parts.Add(current.ToString()); current.Clear(); }
                else current.Append(ch);
            }
            parts.Add(current.ToString());
            return parts;
        }

        /// A soft line break is `=` with nothing after it on the line; an `=` followed by two
        /// hex digits is an escape, and one that is neither is kept as it is.
        static byte[] DecodeQuotedPrintable(byte[] bytes)
        {
            var result = new List<byte>(bytes.Length);
            for (var i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] == (byte)'=' && i + 2 < bytes.Length
                    && IsHex(bytes[i + 1]) && IsHex(bytes[i + 2]))
                {
                    result.Add(Convert.ToByte(Encoding.ASCII.GetString(bytes, i + 1, 2), 16));
                    i += 2;
                }
                else if (bytes[i] != (byte)'=' || i != bytes.Length - 1)
                {
                    result.Add(bytes[i]);
                }
            }
            return [.. result];
        }

        static bool IsHex(byte b) => b is >= (byte)'0' and <= (byte)'9'
            or >= (byte)'a' and <= (byte)'f' or >= (byte)'A' and <= (byte)'F';

        /// The named charset where the line has one that is known; otherwise UTF-8 where it
        /// decodes as such, and code page 949 where it does not — a phone writing Korean with
        /// no charset declared is not Latin-1, and reading it as one leaves a wall of
        /// question marks.
        static string Decode(byte[] bytes, string? charset)
        {
            if (charset is { Length: > 0 })
            {
                try { return Encoding.GetEncoding(charset).GetString(bytes); }
                catch (ArgumentException) { }
            }
            try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(949).GetString(bytes); }
        }

        /// This line's labels the spreadsheet has a vocabulary for, joined by commas.
        static string? KindOf(List<string> types, string property)
        {
            var kinds = new List<string>();
            foreach (var type in types.Select(t => t.ToUpperInvariant()))
            {
                var kind = type switch
                {
                    "CELL" when property == "TEL" => "mobile",
                    "HOME" => "home",
                    "WORK" => "work",
                    "FAX" when property == "TEL" => "fax",
                    "PAGER" when property == "TEL" => "pager",
                    "MAIN" when property == "TEL" => "main",
                    _ => null,
                };
                if (kind is not null && !kinds.Contains(kind)) kinds.Add(kind);
            }
            return kinds.Count > 0 ? string.Join(", ", kinds) : null;
        }
    }

    [GeneratedRegex(@"^(.*?)\s*\(([^()]*)\)$")]   // "044-000-1234 (mobile)"
    private static partial Regex KindSuffix();

    [GeneratedRegex(@"\r\n|\n|\r")]
    private static partial Regex NewLines();
}
