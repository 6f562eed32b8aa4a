/*
 * Collects the structure of each source PDF that is not tied to one page: its outline, named
 * destinations, link targets, form fields and their default resources. It then writes all of them
 * into the catalog of one merged output document. Carry runs once per source, after that source's
 * pages are in the output, and takes a map from source page object IDs to output pages. Within
 * Carry, named destinations are read first, because outline entries and links resolve names
 * through the map that step returns. The outline list, destination table, field array, default
 * resources, used field names and suffix counters persist across sources, and Write turns them
 * into catalog entries once every source has been carried. RewriteAppearance tokenizes default
 * appearance strings so resource renames, and optionally a font scale, can be applied to them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace Pelritor.Engines.Pdf;

internal sealed class PdfMergeStructure
{
    /// <summary>
    /// Caps on work and output size. OutlineItems, the name tree limits and FieldItems count within
    /// one source, and StringBytes and AppearanceBytes are budgets that restart for each source.
    /// AppearanceLength applies to each single appearance string, and the three Resource limits
    /// count across one source's default resources.
    /// </summary>
    internal sealed record Limits
    {
        public int OutlineItems { get; init; } = 100000;
        public int OutlineDepth { get; init; } = 64;
        public int StringBytes { get; init; } = 4 * 1024 * 1024;
        public int NameTreeNodes { get; init; } = 100000;
        public int NameTreeDepth { get; init; } = 64;
        public int NamedDestinations { get; init; } = 100000;
        public int FieldDepth { get; init; } = 64;
        public int FieldItems { get; init; } = 100000;
        public int ResourceObjects { get; init; } = 10000;
        public int ResourceBytes { get; init; } = 4 * 1024 * 1024;
        public int ResourceItems { get; init; } = 1000000;
        public int AppearanceLength { get; init; } = 4096;
        public int AppearanceBytes { get; init; } = 1024 * 1024;
        /// <summary>
        /// Invoked once, just before the first source is carried, and never for later sources.
        /// </summary>
        public Action? BeforeCarry { get; init; }
        public PdfMergePaperFitter.Limits Paper { get; init; } = new();
    }

    /// <summary>
    /// A pending outline entry: the output dictionary plus its children. Write later links the
    /// entries and derives their /Count values from this tree.
    /// </summary>
    private sealed class Outline(PdfDictionary dictionary, bool opened)
    {
        public PdfDictionary Dictionary { get; } = dictionary;
        /// <summary>
        /// True when the source entry had a positive /Count, meaning it was shown expanded. A
        /// per-source file entry is always created open.
        /// </summary>
        public bool Opened { get; } = opened;
        public List<Outline> Children { get; } = [];
        /// <summary>
        /// Filled in by Write: how many descendants show while this entry is open, counting only
        /// through open children.
        /// </summary>
        public int VisibleChildren { get; set; }
    }

    /// <summary>
    /// A token of an appearance string, given by its offset and length in the text. Name holds a
    /// decoded name with its leading slash. Word holds a bare token that is not a number, true,
    /// false or null, and such a token is treated as an operator.
    /// </summary>
    private readonly record struct Token(int Start, int Length, string? Name, string? Word);
    private PdfDocument output;
    private PdfMergeStructure.Limits limits;
    private readonly List<Outline> _outlines = [];
    /// <summary>
    /// Named destinations of every source, keyed by their output key. The ordinal sort lets Write
    /// emit them as one already ordered name tree leaf. Destination holds the key as a raw string
    /// or a reference to one, and Target holds the explicit destination array.
    /// </summary>
    private readonly SortedDictionary<string, (PdfItem Destination, PdfArray Target)> _destinations = new(StringComparer.Ordinal);
    /// <summary>
    /// The output /Fields array. Carried root fields, and any renaming parents, are appended here
    /// across all sources.
    /// </summary>
    private readonly PdfArray _fields;
    /// <summary>
    /// The output default resources, grouped by resource family. Every source's carried resources
    /// are merged into it.
    /// </summary>
    private readonly PdfDictionary _resources;
    /// <summary>
    /// Root field names already placed in the output by earlier sources. A later root with one of
    /// these names is moved under a fresh parent.
    /// </summary>
    private readonly HashSet<string> _fieldNames = new(StringComparer.Ordinal);
    /// <summary>
    /// How many sources Carry has seen, starting at 1. It names the renaming parent of a source's
    /// fields.
    /// </summary>
    private int _filePosition;
    /// <summary>
    /// Bytes of carried strings spent for the current source, checked against limits.StringBytes.
    /// </summary>
    private int _stringBytes;
    /// <summary>
    /// Set once any source's form asks for appearances to be regenerated, and never cleared.
    /// </summary>
    private bool _needAppearances;
    /// <summary>
    /// Page transforms of the source being carried. MapDestination uses them to adjust each
    /// destination's view to the fitted page.
    /// </summary>
    private IReadOnlyDictionary<PdfObjectID, PdfMergePaperFitter.Transform>? _transforms;
    /// <summary>
    /// The /DR families that are read, copied, renamed and rewritten. Any other family in a source
    /// /DR is left behind.
    /// </summary>
    private static readonly string[] ResourceKinds = ["/Font", "/ColorSpace", "/Pattern", "/ExtGState"];

    /// <summary>
    /// The resource names by which a device space is replaced with a default space. CopyResources
    /// always renames a carried resource of one of these names, so it never becomes the output's
    /// default space by accident.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultSpaces = new(StringComparer.Ordinal)
    {
        ["/DeviceGray"] = "/DefaultGray",
        ["/DeviceRGB"] = "/DefaultRGB",
        ["/DeviceCMYK"] = "/DefaultCMYK",
    };

    // A constant-colour operator maps to the named device space carrying its components.
    private static readonly Dictionary<string, (string Space, int Count, string Set)> DeviceColours = new(StringComparer.Ordinal)
    {
        ["g"] = ("/DeviceGray", 1, "sc"),
        ["G"] = ("/DeviceGray", 1, "SC"),
        ["rg"] = ("/DeviceRGB", 3, "sc"),
        ["RG"] = ("/DeviceRGB", 3, "SC"),
        ["k"] = ("/DeviceCMYK", 4, "sc"),
        ["K"] = ("/DeviceCMYK", 4, "SC"),
    };

    public PdfMergeStructure(PdfDocument output, PdfMergeStructure.Limits limits)
    {
        // The output document owns every object created here. Objects become indirect only where
        // AddObject is called on them.
        this.output = output;
        this.limits = limits;
        // Created as direct objects. Write places them straight into the new AcroForm dictionary.
        _fields = new(output);
        _resources = new(output);
    }

    // Store the page independent structure of one source.
    internal void Carry(PdfDocument source, IReadOnlyDictionary<PdfObjectID, PdfPage> pages,
        CancellationToken ct, string? sourceName = null, PdfPage? firstPage = null,
        IReadOnlyDictionary<PdfObjectID, PdfMergePaperFitter.Transform>? transforms = null)
    {
        // Replaced on every call, so destinations are fitted with the transforms of the current
        // source only.
        _transforms = transforms;
        if (++_filePosition == 1)
            limits.BeforeCarry?.Invoke();
        ct.ThrowIfCancellationRequested();
        // The string budget restarts here, so limits.StringBytes caps what each source
        // contributes, not the whole output.
        _stringBytes = 0;
        Outline? file = null;
        // A named source gets an outline entry linking its first page; a source whose
        // title cannot be carried keeps none of its outline.
        if (sourceName != null && firstPage != null
            && limits.OutlineItems >= 1 && limits.OutlineDepth >= 1)
        {
            // Unicode encoding costs 2 bytes for the byte order mark plus 2 per UTF-16 unit. A
            // 10-character title therefore spends 22 bytes.
            PdfString title = new(SourceTitle(sourceName),
                PdfStringEncoding.Unicode);
            if (SpendStrings(ByteCount(title)))
            {
                PdfDictionary entry = new(output) { Elements = { ["/Title"] = title } };
                PdfArray target = new(output);
                // The entry's destination is the output copy of the source's first page, shown
                // with /Fit.
                target.Elements.Add(firstPage.Reference!);
                target.Elements.Add(new PdfName("/Fit"));
                entry.Elements["/Dest"] = target;
                file = new(entry, true);
                _outlines.Add(file);
            }
        }
        // Lookups cached for long destination names belong to the previous source's name map, so
        // they are cleared before this source's names are read.
        _lookups.Clear();
        PdfCatalog catalog = source.Internals.Catalog;
        // Read before outlines and links, because both resolve named destinations through the map
        // returned here.
        var names = ReadDestinations(catalog, pages, ct);
        // Without a source name the outline joins the top level at depth 1. With one, it sits
        // under the file entry at depth 2, and the starting count of 1 covers that entry.
        if (sourceName == null)
            CarryOutlines(catalog, pages, names, _outlines, 1, 0, ct);
        else if (file != null)
            CarryOutlines(catalog, pages, names, file.Children, 2, 1, ct);
        // Links are rewritten after the outline, and both use the same name map and lookup cache.
        CarryLinks(source, pages, names, ct);
        CarryFields(catalog, ct);
    }

    // The outline title of a source, capped at 1023 characters plus an ellipsis. Control
    // and bidirectional formatting characters show as a space, and a lone surrogate as a
    // replacement character. Cutting never splits a UTF-16 surrogate pair.
    private static string SourceTitle(string sourceName)
    {
        // Only names longer than 1024 characters are cut. A name of exactly 1024 characters is
        // kept whole without an ellipsis.
        bool truncated = sourceName.Length > 1024;
        int take = truncated ? 1023 : sourceName.Length;
        // When the cut falls between a high and a low surrogate, one fewer character is taken. For
        // a 1025-character name whose characters 1022 and 1023 form a pair, 1022 are kept and then
        // the ellipsis.
        if (truncated && char.IsHighSurrogate(sourceName[take - 1])
            && char.IsLowSurrogate(sourceName[take]))
            take--;
        StringBuilder title = new(take);
        for (int i = 0; i < take; i++)
        {
            char c = sourceName[i];
            // A valid pair is copied as two characters, and the index moves past its low half.
            if (char.IsHighSurrogate(c) && i + 1 < take && char.IsLowSurrogate(sourceName[i + 1]))
            {
                title.Append(c).Append(sourceName[++i]);
                continue;
            }
            // Any surrogate that reaches here has no partner and becomes U+FFFD. Control
            // characters and the listed directional marks and embeddings become spaces so they
            // cannot hide or reorder the visible title.
            title.Append(char.IsSurrogate(c) ? '\uFFFD'
                : char.GetUnicodeCategory(c) == UnicodeCategory.Control || (c is >= '\u2066' and <= '\u2069'
                    or '\u200E' or '\u200F' or '\u061C' or >= '\u202A' and <= '\u202E') ? ' ' : c);
        }
        if (truncated)
            title.Append('…');
        return title.ToString();
    }

    /// <summary>
    /// Resolves one level of indirection. An indirect scalar object is turned into a fresh direct
    /// item, so callers can match PdfInteger, PdfName and the like whether the source stored the
    /// value directly or indirectly.
    /// </summary>
    private static PdfItem? Value(PdfItem? item) => item is PdfReference reference ? ValueObject(reference.Value) : ValueObject(item);

    /// <summary>
    /// Dictionaries, arrays and direct items pass through unchanged. Only the scalar object kinds
    /// listed are converted.
    /// </summary>
    private static PdfItem? ValueObject(PdfItem? item) => item switch
    {
        PdfStringObject { } text => new PdfString(text.Value, text.Encoding),
        PdfIntegerObject { } number => new PdfInteger(number.Value),
        PdfRealObject { } scalar => new PdfReal(scalar.Value),
        PdfNameObject { } name => new PdfName(name.Value),
        PdfBooleanObject { } flag => new PdfBoolean(flag.Value),
        PdfNullObject => PdfNull.Value,
        _ => item,
    };

    /// <summary>
    /// These helpers return null when the item, after Value, is not of the wanted type. A missing
    /// entry and an entry of the wrong type are therefore treated the same way.
    /// </summary>
    private static PdfDictionary? Dictionary(PdfItem? item) => Value(item) as PdfDictionary;
    private static PdfArray? Array(PdfItem? item) => Value(item) as PdfArray;
    private static string? Name(PdfItem? item) => (Value(item) as PdfName)?.Value;
    private static PdfString? Text(PdfItem? item) => Value(item) as PdfString;

    /// <summary>
    /// A key for cycle and duplicate checks. An indirect object is identified by its object ID
    /// alone and a direct one by the object itself, so two references to one object count as one
    /// visit.
    /// </summary>
    private static (PdfObjectID Id, PdfObject Object) Identity(PdfObject item) =>
        item.Reference is { } reference ? (reference.ObjectID, null!) : (default, item);

    private PdfObject? Imported(PdfObject external)
    {
        // Only indirect source objects can have an output copy through PdfSharp's import map. A
        // direct object gives null here.
        if (external.Reference == null)
            return null;
        try
        {
            // Looks up the copy PdfSharp made when the source pages were imported. An object that
            // was never imported raises KeyNotFoundException and gives null.
            return output.Internals.MapExternalObject(external);
        }
        catch (KeyNotFoundException)
        {
            return null;
        }
    }

    private bool SpendStrings(int count)
    {
        // The check is written as a subtraction, so a huge count cannot overflow the sum. With 10
        // bytes left, a count of 11 fails and spends nothing.
        if (count > limits.StringBytes - _stringBytes)
            return false;
        _stringBytes += count;
        return true;
    }

    // The name tree key: a string's bytes, with UTF-16 keeping its byte order mark.
    private static string Bytes(PdfString text) =>
        text.Encoding != PdfStringEncoding.Unicode && !text.Value.Any(c => c > 255)
        ? text.Value
        : "þÿ" + Encoding.Latin1.GetString(Encoding.BigEndianUnicode.GetBytes(text.Value));

    // Long strings are counted and looked up once per instance, keyed by reference.
    private readonly Dictionary<string, int> _byteCounts = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Results of Destination for long names in the current source; a null value records a failed
    /// lookup. Carry clears it for each source because the name map changes.
    /// </summary>
    private readonly Dictionary<string, (PdfItem Destination, PdfArray Target)?> _lookups = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// For each destination stem, the next numeric suffix to try. This spares later sources the
    /// rescan from -2 upward.
    /// </summary>
    private readonly Dictionary<string, int> _destinationSuffixes = new(StringComparer.Ordinal);
    /// <summary>
    /// For each resource family and name, the first suffix that was free in the output at the last
    /// rename.
    /// </summary>
    private readonly Dictionary<(string Type, string Name), int> _resourceSuffixes = new();
    /// <summary>
    /// Output /GoTo actions already handled, mapped to their rewritten clone, or to null when the
    /// action was dropped. A shared action is therefore processed only once.
    /// </summary>
    private readonly Dictionary<PdfDictionary, PdfDictionary?> _actions = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Output link annotations already rewritten. An annotation reached twice is skipped the second
    /// time.
    /// </summary>
    private readonly HashSet<PdfDictionary> _links = new(ReferenceEqualityComparer.Instance);
    private const int CacheLength = 256;
    /// <summary>
    /// Destination keys this long or longer are stored once as an indirect string object, so every
    /// link that names them refers to that object.
    /// </summary>
    private const int SharedNameBytes = 32;
    private int ByteCount(PdfString text)
    {
        // Short strings are counted directly. Only strings of 256 characters or more are cached,
        // by instance, since those cost the most to count again.
        if (text.Value.Length < CacheLength)
            return Count(text);
        if (!_byteCounts.TryGetValue(text.Value, out int count))
        {
            count = Count(text);
            _byteCounts.Add(text.Value, count);
        }
        return count;
    }

    /// <summary>
    /// Matches the bytes Bytes produces. "Ab" as a byte string counts 2, while the same text
    /// Unicode encoded counts 2 + 4 = 6.
    /// </summary>
    private static int Count(PdfString text) =>
        text.Encoding != PdfStringEncoding.Unicode && !text.Value.Any(c => c > 255)
        ? text.Value.Length
        : 2 + Encoding.BigEndianUnicode.GetByteCount(text.Value);

    private static string DecodeName(string name)
    {
        StringBuilder output = new(name.Length);
        // Skips a leading slash and decodes each #xx hex escape into one character. "/A#20B" gives
        // "A B". A '#' without two hex digits after it is kept as it is.
        for (int i = name.StartsWith('/') ? 1 : 0; i < name.Length; i++)
            if (name[i] == '#' && i + 2 < name.Length
                && byte.TryParse(name.AsSpan(i + 1, 2),
                    NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte code))
            {
                output.Append((char)code);
                // Skips the two hex digits the escape used; the loop's own increment passes the
                // '#'.
                i += 2;
            }
            else
                output.Append(name[i]);
        return output.ToString();
    }

    // A string written as its raw bytes.
    private static PdfString Raw(string bytes) => new(bytes, PdfStringEncoding.RawEncoding);

    // An explicit destination references a page of the source file. Build a fresh array
    // on the output page, or none where the page or the view cannot be carried.
    private PdfArray? MapDestination(PdfItem? item, IReadOnlyDictionary<PdfObjectID, PdfPage> pages)
    {
        PdfArray? destination = Array(item);
        // The first element must reference a source page that has an output copy; destinations
        // into pages that were not carried give null.
        if (destination == null || destination.Elements.Count < 2
            || destination.Elements[0] is not PdfReference { } reference
            || !pages.TryGetValue(reference.ObjectID, out PdfPage? page))
            return null;
        string? view = Name(destination.Elements[1]);
        // The full array length for each view type, counting the page and the view name. An
        // unknown view gives -1, and the destination is rejected.
        int count = view switch
        {
            "/XYZ" => 5,
            "/Fit" or "/FitB" => 2,
            "/FitH" or "/FitV" or "/FitBH" or "/FitBV" => 3,
            "/FitR" => 6,
            _ => -1,
        };
        // Longer arrays are rejected. Shorter ones are allowed except for /FitR, which needs all
        // four coordinates.
        if (count < 0 || destination.Elements.Count > count || view == "/FitR" && destination.Elements.Count != count)
            return null;
        List<PdfItem> elements = new(count) { page.Reference!, new PdfName(view!) };
        for (int i = 2; i < count; i++)
        {
            // Missing trailing operands are padded with null. [p /XYZ 72 720] becomes [p' /XYZ 72
            // 720 null], where p' is the output page.
            PdfItem? value = i < destination.Elements.Count ? Value(destination.Elements[i]) : PdfNull.Value;
            // Each operand must be a number or null, and /FitR does not allow null.
            if (value is not PdfInteger and not PdfReal && (value is not PdfNull || view == "/FitR"))
                return null;
            elements.Add(value switch
            {
                PdfInteger number => new PdfInteger(number.Value),
                PdfReal scalar => new PdfReal(scalar.Value),
                _ => PdfNull.Value,
            });
        }
        // Built only after every operand has been checked, so a rejected destination adds no array
        // to the output.
        PdfArray result = new(output);
        foreach (var element in elements)
            result.Elements.Add(element);
        // When the page was fitted to new paper, the destination is rewritten for that transform.
        // If it cannot be rewritten it is dropped.
        if (_transforms != null && _transforms.TryGetValue(reference.ObjectID, out var transform)
            && !PdfMergePaperFitter.Destination(result, transform))
            return null;
        return result;
    }

    // Return the source's named destinations, from its name tree and its PDF 1.1 /Dests
    // dictionary, mapped to their keys in the output.
    private Dictionary<(bool Legacy, string Name), string> ReadDestinations(PdfDictionary catalog,
        IReadOnlyDictionary<PdfObjectID, PdfPage> pages, CancellationToken ct)
    {
        var names = new Dictionary<(bool Legacy, string Name), string>();
        int count = 0;
        // Registers one destination. It returns false when the count limit is reached or the
        // destination cannot be mapped. It returns true otherwise, even when the name was already
        // known or its key did not fit the string budget, and the name tree walk uses this to stop
        // retrying a long key.
        bool add(bool legacy, Func<string> keyOf, PdfItem? item)
        {
            if (count >= limits.NamedDestinations)
                return false;
            // The value may be a dictionary holding the destination under /D, or the destination
            // itself.
            if (Dictionary(item) is { } entry)
                item = entry.Elements["/D"];
            if (MapDestination(item, pages) is not { } destination)
                return false;
            string stem = keyOf();
            // The first entry read for a name wins. Later duplicates in the same source change
            // nothing.
            if (names.ContainsKey((legacy, stem)))
                return true;
            string key = stem;
            // A stem already used in the output gets a suffix. If "intro" exists, it becomes
            // "intro-2", and the suffix after the one used is remembered for the next source.
            int suffix = _destinationSuffixes.GetValueOrDefault(stem, 2);
            for (; _destinations.ContainsKey(key); suffix++)
                key = stem + "-" + suffix.ToString(CultureInfo.InvariantCulture);
            // The key is charged to the string budget at one byte per character.
            if (!SpendStrings(key.Length))
                return true;
            PdfItem urlKey = Raw(key);
            // Keys of 32 or more characters are stored as an indirect raw string object. The entry
            // keeps a reference to it.
            if (key.Length >= SharedNameBytes)
            {
                PdfStringObject stream = new(output, key) { Encoding = PdfStringEncoding.RawEncoding };
                output.Internals.AddObject(stream);
                urlKey = stream.Reference!;
            }
            names.Add((legacy, stem), key);
            _destinations.Add(key, (urlKey, destination));
            if (key != stem)
                _destinationSuffixes[stem] = suffix;
            count++;
            return true;
        }
        // Walks the /Dests name tree depth first with an explicit stack, so a deep or cyclic tree
        // cannot exhaust the call stack.
        if (Dictionary(catalog.Elements["/Names"]) is { } namesDictionary
            && Dictionary(namesDictionary.Elements["/Dests"]) is { } root)
        {
            var work = new Stack<(PdfDictionary Node, int Depth)>();
            // Each visited node, by identity, so a node reached twice is read only once and the
            // node limit counts distinct nodes.
            var nodes = new HashSet<(PdfObjectID Id, PdfObject Object)>();
            // Each /Names array already read. Two nodes that share one array contribute its pairs
            // only once.
            var values = new HashSet<(PdfObjectID Id, PdfObject Object)>();
            // The smallest depth at which each /Kids array was expanded. The same array reached
            // again no shallower is skipped.
            var depths = new Dictionary<(PdfObjectID Id, PdfObject Object), int>();
            // Long key strings already handled, by instance, so a repeated long key is not
            // converted and looked up again.
            var cached = new HashSet<string>(ReferenceEqualityComparer.Instance);
            work.Push((root, 1));
            while (work.TryPop(out var item))
            {
                ct.ThrowIfCancellationRequested();
                // Nodes past the depth limit, beyond the node limit, or already seen are skipped.
                // Their entries and kids are not read.
                if (item.Depth > limits.NameTreeDepth || nodes.Count >= limits.NameTreeNodes || !nodes.Add(Identity(item.Node)))
                    continue;
                if (Array(item.Node.Elements["/Names"]) is { } leaf && values.Add(Identity(leaf)))
                    for (int i = 0; i + 1 < leaf.Elements.Count; i += 2)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Keys that are not strings, or that could not fit in the remaining string
                        // budget, are skipped before any conversion.
                        if (Text(leaf.Elements[i]) is not { } key || ByteCount(key) > limits.StringBytes - _stringBytes)
                            continue;
                        if (key.Value.Length >= CacheLength && cached.Contains(key.Value))
                            continue;
                        // Tree keys are stored as their bytes, marked non-legacy, so a string key
                        // and a /Dests name with the same text stay apart.
                        if (add(false, () => Bytes(key), leaf.Elements[i + 1]) && key.Value.Length >= CacheLength)
                            cached.Add(key.Value);
                    }
                if (Array(item.Node.Elements["/Kids"]) is { } kids)
                {
                    if (depths.TryGetValue(Identity(kids), out int existing) && item.Depth >= existing)
                        continue;
                    depths[Identity(kids)] = item.Depth;
                    // Kids are pushed last to first so the first kid is popped first, which keeps
                    // the tree's key order for the first-wins rule.
                    for (int i = kids.Elements.Count - 1; i >= 0; i--)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (Dictionary(kids.Elements[i]) is { } child && !nodes.Contains(Identity(child)))
                            work.Push((child, item.Depth + 1));
                    }
                }
            }
        }
        // The older /Dests dictionary is read after the name tree. Its keys are names, stored
        // without the leading slash.
        if (Dictionary(catalog.Elements["/Dests"]) is { } legacyDestinations)
            foreach (string key in legacyDestinations.Elements.Keys)
            {
                ct.ThrowIfCancellationRequested();
                // The name's length without the slash is its cost. A name too long for the
                // remaining budget is skipped.
                if (key.Length - 1 > limits.StringBytes - _stringBytes)
                    continue;
                add(true, () => key[1..], legacyDestinations.Elements[key]);
            }
        return names;
    }

    // Map a destination to the output: an explicit one to a fresh array, a named one to
    // its output key for a link or to its target array otherwise.
    private PdfItem? Destination(PdfItem? item, IReadOnlyDictionary<PdfObjectID, PdfPage> pages,
        Dictionary<(bool Legacy, string Name), string> names, bool link)
    {
        // An explicit array is mapped on its own. Strings and names are looked up in this source's
        // name map.
        item = Value(item);
        if (item is PdfArray)
            return MapDestination(item, pages);
        // Names longer than the whole string budget are rejected before they are converted or
        // looked up.
        if (item is PdfString text && ByteCount(text) > limits.StringBytes
            || item is PdfName nameToken && nameToken.Value.Length - 1 > limits.StringBytes)
            return null;
        string? key = item is PdfName name ? name.Value : (item as PdfString)?.Value;
        if (key == null)
            return null;
        // Short names are always looked up again. Long ones use the per-source cache, which also
        // remembers a miss.
        if (key.Length < CacheLength || !_lookups.TryGetValue(key, out var cached))
        {
            // A string destination is a name tree key, compared by its bytes. A name destination
            // refers to the /Dests dictionary, keyed without its slash.
            var lookup = item is PdfString textName ? (false, Bytes(textName)) : (true, key[1..]);
            cached = names.TryGetValue(lookup, out string? finalName) ? _destinations[finalName] : null;
            if (key.Length >= CacheLength)
                _lookups.Add(key, cached);
        }
        // Links get the output key, so they stay named destinations. Outlines get the explicit
        // target array.
        return cached == null ? null : link ? cached.Value.Destination : cached.Value.Target;
    }

    // Copy the source outline, depth-first, into the given list. Each entry keeps its
    // title, a carried destination, its colour, flags and open state, within the limits.
    private void CarryOutlines(PdfDictionary catalog, IReadOnlyDictionary<PdfObjectID, PdfPage> pages,
        Dictionary<(bool Legacy, string Name), string> names, List<Outline> into, int depth,
        int count, CancellationToken ct)
    {
        // A source with no outline root adds nothing. The list passed in stays as it is.
        if (Dictionary(catalog.Elements["/Outlines"]) is not { } root)
            return;
        var work = new Stack<(PdfDictionary Group, List<Outline> Into, int Depth)>();
        if (Dictionary(root.Elements["/First"]) is { } first)
            work.Push((first, into, depth));
        var seen = new HashSet<(PdfObjectID Id, PdfObject Object)>();
        while (work.TryPop(out var item))
        {
            ct.ThrowIfCancellationRequested();
            // Stops the whole walk once the item count reaches the limit. The count begins with
            // any entry the caller already placed.
            if (count >= limits.OutlineItems)
                break;
            // Cyclic /First or /Next chains end here, because an entry already seen is never
            // processed again.
            if (!seen.Add(Identity(item.Group)))
                continue;
            // The next sibling is pushed before the entry is checked, so siblings are still
            // visited when this entry is skipped for depth, title or budget.
            if (Dictionary(item.Group.Elements["/Next"]) is { } next)
                work.Push((next, item.Into, item.Depth));
            // An entry deeper than the limit is dropped, and its children with it, since they are
            // pushed only further below.
            if (item.Depth > limits.OutlineDepth)
                continue;
            // An entry without a text title, or whose title does not fit the string budget, is
            // dropped together with its whole subtree.
            if (Text(item.Group.Elements["/Title"]) is not { } title)
                continue;
            if (!SpendStrings(ByteCount(title)))
                continue;
            PdfDictionary entry = new(output);
            entry.Elements["/Title"] = new PdfString(title.Value, title.Encoding);
            // A /Dest item destination, else the /D of a document-local /GoTo action.
            PdfItem? destination = Destination(item.Group.Elements["/Dest"], pages, names, false);
            // An entry left without a destination is still kept, as a title only.
            if (destination == null && Dictionary(item.Group.Elements["/A"]) is { } action
                && Name(action.Elements["/S"]) == "/GoTo")
                destination = Destination(action.Elements["/D"], pages, names, false);
            if (destination != null)
                entry.Elements["/Dest"] = destination;
            // The colour is kept only as exactly three numbers, and is copied as fresh direct
            // values.
            if (Array(item.Group.Elements["/C"]) is PdfArray { Elements.Count: 3 } colour
                && colour.Elements.All(item => Value(item) is PdfInteger or PdfReal))
            {
                PdfArray clone = new(output);
                foreach (var element in colour.Elements)
                    clone.Elements.Add(Value(element));
                entry.Elements["/C"] = clone;
            }
            if (Value(item.Group.Elements["/F"]) is PdfInteger flags)
                entry.Elements["/F"] = new PdfInteger(flags.Value);
            // Open when the source /Count is positive. A missing, zero or negative count gives a
            // closed entry.
            Outline node = new(entry, Value(item.Group.Elements["/Count"]) is PdfInteger { Value: > 0 });
            item.Into.Add(node);
            count++;
            // Children are pushed after the sibling, so they are popped first. Each list then
            // fills in document order.
            if (Dictionary(item.Group.Elements["/First"]) is { } child)
                work.Push((child, node.Children, item.Depth + 1));
        }
    }

    // Rewrite the destinations of the source's link annotations in their output copies,
    // and each document-local /GoTo action to one on the carried destination.
    private void CarryLinks(PdfDocument source, IReadOnlyDictionary<PdfObjectID, PdfPage> pages,
        Dictionary<(bool Legacy, string Name), string> names, CancellationToken ct)
    {
        // A shared action is rewritten once; one whose destination is not carried is dropped.
        foreach (var page in source.Pages)
        {
            ct.ThrowIfCancellationRequested();
            if (Array(page.Elements["/Annots"]) is not { } annotations)
                continue;
            // The output copy of the page is found through the page map, and its /Annots array
            // stands beside the source's one.
            if (Array(pages[page.Reference!.ObjectID].Elements["/Annots"]) is not { } copies)
                continue;
            for (int i = 0; i < annotations.Elements.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                if (Dictionary(annotations.Elements[i]) is not { } annotation
                    || Name(annotation.Elements["/Subtype"]) != "/Link")
                    continue;
                // An indirect annotation is matched to its imported copy. A direct one is matched
                // by position in the copied /Annots array.
                if (Imported(annotation) is not PdfDictionary copy)
                    copy = i < copies.Elements.Count ? Dictionary(copies.Elements[i]) : null;
                // An annotation met twice, for example through a shared object, is rewritten only
                // the first time.
                if (copy == null || !_links.Add(copy))
                    continue;
                // A link whose destination cannot be carried loses its /Dest rather than keep one
                // that points into the source.
                if (annotation.Elements.ContainsKey("/Dest"))
                {
                    if (Destination(annotation.Elements["/Dest"], pages, names, true) is { } destination)
                        copy.Elements["/Dest"] = destination;
                    else
                        copy.Elements.Remove("/Dest");
                }
                // Only document-local /GoTo actions are changed. Links with other actions keep
                // them as copied.
                if (Dictionary(annotation.Elements["/A"]) is not { } action
                    || Name(action.Elements["/S"]) != "/GoTo")
                    continue;
                PdfDictionary? outputAction = Dictionary(copy.Elements["/A"]);
                // An action shared by several links is resolved once. Later links receive the same
                // clone, or lose /A as the first one did.
                if (outputAction != null && _actions.TryGetValue(outputAction, out var shared))
                {
                    if (shared == null)
                        copy.Elements.Remove("/A");
                    else
                        copy.Elements["/A"] = shared.Reference!;
                    continue;
                }
                PdfItem? destinationItem = Destination(action.Elements["/D"], pages, names, true);
                // An unresolvable target drops the action. When the action has a copy, the drop is
                // recorded so its other users drop it too.
                if (destinationItem == null)
                {
                    copy.Elements.Remove("/A");
                    if (outputAction != null)
                        _actions.Add(outputAction, null);
                    continue;
                }
                // A new action object is used, so the copied action that other objects may still
                // share stays unchanged.
                PdfDictionary clone = new(output);
                // Keep the other entries of the copied action.
                if (outputAction != null)
                    foreach (var item in outputAction.Elements)
                        clone.Elements[item.Key] = item.Value;
                clone.Elements["/S"] = new PdfName("/GoTo");
                clone.Elements["/D"] = destinationItem;
                // The clone is registered so the annotation can refer to it indirectly. Other
                // links sharing the source action reuse that same reference.
                output.Internals.AddObject(clone);
                copy.Elements["/A"] = clone.Reference!;
                if (outputAction != null)
                    _actions.Add(outputAction, clone);
            }
        }
    }

    // Carry the source's form fields whose whole hierarchy can be carried and holds no
    // signature. Their default resources join the output /DR, and a root name an earlier
    // source already used moves under a fresh parent named after the source's position.
    private void CarryFields(PdfDictionary catalog, CancellationToken ct)
    {
        if (Dictionary(catalog.Elements["/AcroForm"]) is not { } form)
            return;
        // Set when any carried form asked for it, even a form whose fields all end up left behind.
        _needAppearances |= Value(form.Elements["/NeedAppearances"]) is PdfBoolean { Value: true };
        if (Array(form.Elements["/Fields"]) is not { } fields)
            return;
        // Visited nodes and /Kids arrays are shared by all roots of this source. A node or kids
        // array used by two hierarchies makes the later one ineligible.
        var visited = new HashSet<(PdfObjectID Id, PdfObject Object)>();
        var containers = new HashSet<(PdfObjectID Id, PdfObject Object)>();
        var forms = new List<(PdfDictionary Original, PdfDictionary Copy, List<PdfDictionary> Widgets)>();
        // The resource names the carried fields' own /DR dictionaries use.
        var added = new HashSet<(string Type, string Name)>();
        var resourceForms = new HashSet<(string Kind, (PdfObjectID Id, PdfObject Object))>();
        // Counted over every root of the source. Once the limit is passed, this root and every
        // later one are not carried.
        int items = 0;
        foreach (var field in fields.Elements)
        {
            ct.ThrowIfCancellationRequested();
            // Only indirect roots are considered, since their output copies are found through the
            // import map.
            if (field is not PdfReference || Dictionary(field) is not { } root)
                continue;
            var work = new Stack<(PdfDictionary Node, PdfDictionary? Parent, int Depth, string? Inherited)>();
            var widgets = new List<PdfDictionary>();
            work.Push((root, null, 1, null));
            bool eligible = true, dynamic = false;
            while (work.TryPop(out var item))
            {
                ct.ThrowIfCancellationRequested();
                // Fails the hierarchy when a limit is passed, a node repeats, a root has a
                // /Parent, or a child's /Parent is not the node that listed it.
                if (++items > limits.FieldItems || item.Depth > limits.FieldDepth
                    || !visited.Add(Identity(item.Node)) || (item.Parent == null
                        ? Value(item.Node.Elements["/Parent"]) is not null and not PdfNull
                        : !ReferenceEquals(Dictionary(item.Node.Elements["/Parent"]), item.Parent)))
                {
                    eligible = false;
                    break;
                }
                // A field whose /T is not a text string cannot be carried.
                if (item.Node.Elements.ContainsKey("/T") && Text(item.Node.Elements["/T"]) == null)
                {
                    eligible = false;
                    break;
                }
                // /FT is inherited down the hierarchy. A widget under a signature field counts as
                // a signature, and its whole root is skipped.
                string? inherited = Name(item.Node.Elements["/FT"]) ?? item.Inherited;
                dynamic |= inherited == "/Sig";
                // Every node of the hierarchy is recorded, both the fields and their widgets. This
                // list drives the resource and appearance passes below.
                widgets.Add(item.Node);
                if (!item.Node.Elements.ContainsKey("/Kids"))
                    continue;
                // A /Kids that is not an array, or an array already used elsewhere, makes the
                // hierarchy ineligible.
                if (Array(item.Node.Elements["/Kids"]) is not { } children || !containers.Add(Identity(children)))
                {
                    eligible = false;
                    break;
                }
                for (int i = children.Elements.Count - 1; i >= 0; i--)
                {
                    ct.ThrowIfCancellationRequested();
                    // Each kid must be an indirect dictionary that has not been visited yet.
                    if (children.Elements[i] is not PdfReference || Dictionary(children.Elements[i]) is not { } child
                        || visited.Contains(Identity(child)))
                    {
                        eligible = false;
                        break;
                    }
                    // Pushed last to first, so kids are handled in their listed order. Each kid
                    // carries the /FT it inherits.
                    work.Push((child, item.Node, item.Depth + 1, inherited));
                }
                if (!eligible)
                    break;
            }
            if (!eligible || dynamic)
                continue;
            // A root with no output copy is skipped, because it cannot be added to the output
            // form.
            if (Imported(root) is not PdfDictionary entry)
                continue;
            foreach (var node in widgets)
            {
                PdfDictionary? resources = Dictionary(node.Elements["/DR"]);
                if (resources == null)
                    continue;
                // Records which names the carried nodes' own /DR dictionaries use, reading each
                // family dictionary once. A renamed form resource must not take one of these
                // names.
                foreach (string bucket in ResourceKinds)
                    if (Dictionary(resources.Elements[bucket]) is { } family
                        && resourceForms.Add((bucket, Identity(family))))
                        foreach (string id in family.Elements.Keys)
                        {
                            ct.ThrowIfCancellationRequested();
                            added.Add((bucket, id));
                        }
            }
            forms.Add((root, entry, widgets));
        }
        // The form's /DR is copied once per source. The renames cover every resource it carried,
        // including those kept under their own name.
        var renames = CarryResources(Dictionary(form.Elements["/DR"]), added, ct);

        // Rewrite each carried widget's default appearance for the renamed resources, once
        // per distinct string; a form whose appearances exceed the byte limit is left out.
        var converted = new Dictionary<(string Value, PdfStringEncoding Encoding), PdfString>();
        int appearanceBytes = 0;
        var done = new List<(string? Name, PdfDictionary Copy)>();
        var renamedForms = new HashSet<(string Kind, (PdfObjectID Id, PdfObject Object))>();
        foreach (var field in forms)
        {
            ct.ThrowIfCancellationRequested();
            var (root, entry, widgets) = field;
            var pending = new List<(PdfDictionary Object, PdfString Text)>();
            int formBytes = 0;
            foreach (var node in widgets)
            {
                ct.ThrowIfCancellationRequested();
                PdfString? text = Text(node.Elements["/DA"]);
                // Only the root falls back to the form-level /DA. A widget without its own /DA is
                // left without one.
                if (ReferenceEquals(node, root) && !node.Elements.ContainsKey("/DA"))
                    text = Text(form.Elements["/DA"]);
                // A missing, overlong or uncopied appearance is skipped. The form is still carried
                // without that rewrite.
                if (text == null || ByteCount(text) > limits.AppearanceLength
                    || Imported(node) is not PdfDictionary copy)
                    continue;
                var appearance = (text.Value, text.Encoding);
                // Equal strings, compared by value and encoding, are rewritten once and share the
                // result.
                if (!converted.TryGetValue(appearance, out var rewritten))
                    converted.Add(appearance, rewritten = RewriteAppearance(text, renames, ct));
                formBytes += ByteCount(rewritten);
                // Counted against what earlier forms of this source already spent. Going over
                // stops this form.
                if (formBytes > limits.AppearanceBytes - appearanceBytes)
                    break;
                pending.Add((copy, rewritten));
            }
            // An over-budget form is dropped whole. None of its pending rewrites are written, and
            // it is never added to done.
            if (formBytes > limits.AppearanceBytes - appearanceBytes)
                continue;
            appearanceBytes += formBytes;
            foreach (var (copy, rewritten) in pending)
            {
                ct.ThrowIfCancellationRequested();
                copy.Elements["/DA"] = rewritten;
            }
            // The copied /DR dictionaries also hold each renamed resource under its new name.
            foreach (var widget in widgets)
            {
                ct.ThrowIfCancellationRequested();
                if (Imported(widget) is not PdfDictionary copy
                    || Dictionary(copy.Elements["/DR"]) is not { } resources)
                    continue;
                foreach (string bucket in ResourceKinds)
                    if (Dictionary(resources.Elements[bucket]) is { } queries
                        && renamedForms.Add((bucket, Identity(queries))))
                        foreach (string old in queries.Elements.Keys.ToArray())
                        {
                            ct.ThrowIfCancellationRequested();
                            // The renamed key is added beside the old one. An existing entry under
                            // that name is never replaced.
                            if (!renames.TryGetValue((bucket, old), out string? renamed) || renamed == old
                                || queries.Elements.ContainsKey(renamed))
                                continue;
                            queries.Elements[renamed] = queries.Elements[old];
                        }
            }
            // The form-level quadding is copied onto the root when the root has none, since the
            // root moves out of its source form.
            if (!root.Elements.ContainsKey("/Q")
                && Value(form.Elements["/Q"]) is PdfInteger justify)
                entry.Elements["/Q"] = new PdfInteger(justify.Value);
            done.Add((Text(root.Elements["/T"])?.Value, entry));
        }
        // Names this source brings that no earlier source used. The fresh parent's name must avoid
        // these as well.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in done)
        {
            ct.ThrowIfCancellationRequested();
            if (field.Name is { } name && !_fieldNames.Contains(name))
                names.Add(name);
        }
        PdfDictionary? parent = null;
        PdfArray? kids = null;
        foreach (var field in done)
        {
            ct.ThrowIfCancellationRequested();
            var entry = field.Copy;
            // An imported root is registered as an indirect object if it is not one yet, so it can
            // be referenced from /Fields or /Kids.
            if (entry.Reference == null)
                output.Internals.AddObject(entry);
            string? name = field.Name;
            // Collisions are checked only against earlier sources' names, not among this source's
            // own roots.
            if (name != null && _fieldNames.Contains(name))
            {
                if (parent == null)
                {
                    // One parent serves all colliding roots of this source. Its name is the source
                    // position, so the third source gives "3", or "3_2" when "3" is taken.
                    string stem = _filePosition.ToString(CultureInfo.InvariantCulture);
                    string key = stem;
                    for (int suffix = 2; names.Contains(key) || _fieldNames.Contains(key); suffix++)
                        key = stem + "_" + suffix.ToString(CultureInfo.InvariantCulture);
                    parent = new(output);
                    kids = new(output);
                    parent.Elements["/T"] = new PdfString(key);
                    parent.Elements["/Kids"] = kids;
                    output.Internals.AddObject(parent);
                    _fields.Elements.Add(parent.Reference!);
                    names.Add(key);
                }
                // The moved root points to its new parent and joins its /Kids. Its fully qualified
                // name gains the parent's name as a prefix.
                entry.Elements["/Parent"] = parent.Reference!;
                kids!.Elements.Add(entry.Reference!);
            }
            else
                _fields.Elements.Add(entry.Reference!);
        }
        // Recorded after placement, so roots of this source never collide with each other through
        // this set.
        _fieldNames.UnionWith(names);
    }

    // Copy the source's default resources into the output /DR, renaming each that
    // collides, and return the renames.
    private Dictionary<(string Type, string Name), string> CarryResources(PdfDictionary? source,
        HashSet<(string Type, string Name)> localNames, CancellationToken ct)
    {
        // Copying runs first and yields the renames. KeepDefaultSpaces then looks up the carried
        // objects through them.
        var renames = CopyResources(source, localNames, ct);
        // Then point the carried colour spaces and shading patterns built on a device space
        // at the carried default space for it.
        KeepDefaultSpaces(renames);
        return renames;
    }

    // Each resource is walked in full within the object, byte and item limits and copied
    // with its own objects; one that reaches a page, the page tree or the catalog is left.
    private Dictionary<(string Type, string Name), string> CopyResources(PdfDictionary? source,
        HashSet<(string Type, string Name)> localNames, CancellationToken ct)
    {
        var renames = new Dictionary<(string Type, string Name), string>();
        // With no /DR, nothing is copied and the renames are empty. Appearance strings are then
        // left as they are, apart from default-space rewrites.
        if (source == null)
            return renames;
        // Maps each copied source object to its output copy for the whole call. An object shared
        // by several resources is therefore copied once.
        var copied = new Dictionary<PdfObject, PdfObject>(ReferenceEqualityComparer.Instance);
        // Gives the output form of an entry. Copied dictionaries and arrays map to their copy,
        // indirect staying indirect. Scalars come from Value, and null stands in for a missing
        // item.
        PdfItem Copy(PdfItem? item)
        {
            PdfItem value = Value(item) ?? PdfNull.Value;
            if (value is PdfObject original && copied.TryGetValue(original, out PdfObject? mapped))
                return item is PdfReference ? mapped.Reference! : mapped;
            return value;
        }
        // These running totals cover every resource of this call and are checked against the
        // Resource limits.
        int objects = 0, bytes = 0, items = 0;
        foreach (string kind in ResourceKinds)
        {
            ct.ThrowIfCancellationRequested();
            if (Dictionary(source.Elements[kind]) is not { } family)
                continue;
            // Resources of one family from every source collect in the same output dictionary.
            PdfDictionary target = Dictionary(_resources.Elements[kind]) ?? new PdfDictionary(output);
            // The source's own names in this family, so a new suffixed name never takes one of
            // them.
            var sourceNames = new HashSet<string>(family.Elements.Keys, StringComparer.Ordinal);
            foreach (string name in family.Elements.Keys)
            {
                ct.ThrowIfCancellationRequested();
                PdfItem? value = Value(family.Elements[name]);
                // A colour space may be a name or an array. Every other family member must be a
                // dictionary, and anything else is skipped.
                if (kind == "/ColorSpace" ? value is not (PdfName or PdfArray) : value is not PdfDictionary)
                    continue;
                var work = new Stack<PdfItem?>();
                var reached = new List<PdfObject>();
                var seen = new HashSet<(PdfObjectID Id, PdfObject Object)>();
                int size = 0;
                bool foreign = false;
                work.Push(value);
                while (work.TryPop(out PdfItem? next))
                {
                    ct.ThrowIfCancellationRequested();
                    next = Value(next);
                    // String and name lengths are charged as the walk meets them.
                    size += next switch
                    {
                        PdfString text => ByteCount(text),
                        PdfName token => token.Value.Length,
                        _ => 0,
                    };
                    // Passing any limit ends the whole copy at once. This resource and all later
                    // ones are left out, and the renames made so far are returned.
                    if (size > limits.ResourceBytes - bytes)
                        return renames;
                    // Only dictionaries and arrays are walked. Objects already copied for an
                    // earlier resource, or already seen in this walk, are not walked again.
                    if (next is not (PdfDictionary or PdfArray) || next is not PdfObject node
                        || copied.ContainsKey(node) || !seen.Add(Identity(node)))
                        continue;
                    // A resource that reaches a page, the page tree or the catalog would drag
                    // document structure along, so it is left out.
                    if (node is PdfDictionary typed
                        && Name(typed.Elements["/Type"]) is "/Page" or "/Pages" or "/Catalog")
                    {
                        foreign = true;
                        break;
                    }
                    reached.Add(node);
                    if (reached.Count > limits.ResourceObjects - objects)
                        return renames;
                    // Items are the entries of every walked dictionary and array.
                    items += node is PdfDictionary counted ? counted.Elements.Count : ((PdfArray)node).Elements.Count;
                    if (items > limits.ResourceItems)
                        return renames;
                    if (node is PdfDictionary entries)
                    {
                        foreach (var entry in entries.Elements)
                        {
                            ct.ThrowIfCancellationRequested();
                            // A stream's /Length is not walked or copied. The clone gets a new
                            // stream built from the copied bytes instead.
                            if (entries.Stream == null || entry.Key != "/Length")
                                work.Push(entry.Value);
                        }
                        continue;
                    }
                    if (node is PdfArray elements)
                        foreach (var element in elements.Elements)
                        {
                            ct.ThrowIfCancellationRequested();
                            work.Push(element);
                        }
                }
                // A foreign resource's walk still counts toward the limits before it is skipped.
                objects += reached.Count;
                bytes += size;
                if (foreign)
                    continue;
                // Empty copies are made for every reached object first, so entries filled in the
                // second pass can refer to any of them, cycles included.
                foreach (PdfObject original in reached)
                {
                    ct.ThrowIfCancellationRequested();
                    PdfObject copy = original is PdfDictionary ? new PdfDictionary(output) : new PdfArray(output);
                    // Only objects that were indirect in the source become indirect in the output.
                    if (original.Reference != null)
                        output.Internals.AddObject(copy);
                    copied.Add(original, copy);
                }
                foreach (PdfObject original in reached)
                {
                    ct.ThrowIfCancellationRequested();
                    if (original is PdfDictionary dictionary)
                    {
                        var clone = (PdfDictionary)copied[original];
                        foreach (var entry in dictionary.Elements)
                        {
                            ct.ThrowIfCancellationRequested();
                            if (dictionary.Stream == null || entry.Key != "/Length")
                                clone.Elements[entry.Key] = Copy(entry.Value);
                        }
                        if (dictionary.Stream != null)
                            clone.CreateStream((byte[])dictionary.Stream.Value.Clone());
                    }
                    else if (original is PdfArray array)
                    {
                        var clone = (PdfArray)copied[original];
                        foreach (var element in array.Elements)
                        {
                            ct.ThrowIfCancellationRequested();
                            clone.Elements.Add(Copy(element));
                        }
                    }
                }
                string key = name;
                // A name already in the output family is renamed, and so is a colour space named
                // like a default space. "/F1" with "/F1" present becomes "/F1_2".
                if (target.Elements.ContainsKey(key) || kind == "/ColorSpace" && DefaultSpaces.ContainsValue(name))
                {
                    int suffix = _resourceSuffixes.GetValueOrDefault((kind, name), 2);
                    // Starts from the remembered suffix and skips names the output already has.
                    // The first free suffix is stored for the next source.
                    while (target.Elements.ContainsKey(Suffixed(name, suffix)))
                        suffix++;
                    _resourceSuffixes[(kind, name)] = suffix;
                    do
                        key = Suffixed(name, suffix++);
                    while (sourceNames.Contains(key) || localNames.Contains((kind, key)) || target.Elements.ContainsKey(key));
                }
                target.Elements[key] = Copy(family.Elements[name]);
                _resources.Elements[kind] = target;
                // Every carried resource is recorded, even one kept under its own name.
                // RewriteAppearance ignores those.
                renames.Add((kind, name), key);
            }
        }
        return renames;
    }

    // Point carried colour spaces and shading patterns built on a device space at the
    // carried default space for it, cloning each once.
    private void KeepDefaultSpaces(Dictionary<(string Type, string Name), string> names)
    {
        // Nothing to do unless some colour space was carried.
        if (Dictionary(_resources.Elements["/ColorSpace"]) is not { } space)
            return;
        var defaults = new Dictionary<string, PdfItem>(StringComparer.Ordinal);
        // Only default spaces carried from this source count. Their renamed names map back to the
        // device space each one stands for.
        foreach (var (device, key) in DefaultSpaces)
            if (names.TryGetValue(("/ColorSpace", key), out var carried) && space.Elements[carried] is { } item)
            {
                // A direct default space becomes indirect, so every clone below can share it by
                // reference.
                if (item is PdfObject { Reference: null } shared)
                {
                    output.Internals.AddObject(shared);
                    space.Elements[carried] = shared.Reference!;
                }
                defaults[device] = space.Elements[carried]!;
            }
        if (defaults.Count == 0)
            return;
        // A space shared by several content streams is cloned once, and a cloned tree keeps
        // its shared nodes shared. The dictionary key is tracked apart, since PdfDictionary's
        // equality compares entries and so two unrelated dictionaries of one shape are equal.
        var kept = new Dictionary<PdfObject, PdfItem?>(ReferenceEqualityComparer.Instance);
        var keptDictionaries = new Dictionary<string, Dictionary<PdfObject, PdfItem?>>(StringComparer.Ordinal);
        PdfItem? AddAndReference(PdfObject copy)
        {
            output.Internals.AddObject(copy);
            return copy.Reference!;
        }
        // A colour-space family carrying the name by which a stream references a default
        // space: the space it names. Depth bounds what a crafted chain can walk.
        PdfItem? KeepColorSpace(PdfItem? item, int depth = 0)
        {
            var value = Value(item);
            if (value is PdfName name)
                return defaults.GetValueOrDefault(name.Value);
            // Non-array values give null, meaning no change. Nesting is followed at most three
            // levels.
            if (depth >= 3 || value is not PdfArray { } family)
                return null;
            if (kept.TryGetValue(family, out var copy))
                return copy;
            // Null is stored before recursing, so a cyclic array resolves to no change instead of
            // looping.
            kept[family] = null;
            // The index of the base space: 1 for /Indexed and /Pattern, 2 for /Separation and
            // /DeviceN. Other families are left as they are.
            int at = Name(family.Elements.Count > 0 ? family.Elements[0] : null) switch
            {
                "/Indexed" or "/Pattern" => 1,
                "/Separation" or "/DeviceN" => 2,
                _ => -1,
            };
            if (at < 0 || at >= family.Elements.Count)
                return null;
            // The base is replaced only when it is, or reaches, a device space with a carried
            // default. [/Indexed /DeviceRGB 255 s] becomes [/Indexed d 255 s], where d refers to
            // the carried /DefaultRGB.
            var base_ = KeepColorSpace(family.Elements[at], depth + 1);
            if (base_ == null)
                return null;
            // The clone shares the other elements of the source array. It is a shallow copy with
            // one element replaced.
            PdfArray clone = new(output);
            foreach (var element in family.Elements)
                clone.Elements.Add(element);
            clone.Elements[at] = base_;
            return kept[family] = AddAndReference(clone);
        }
        // A dictionary whose entry under the key is kept, cloned once only when keeping
        // that entry yields a new one.
        PdfItem? KeepEntry(PdfDictionary dictionary, string key, Func<PdfItem?, PdfItem?> keep)
        {
            // Each key has its own memo. The same dictionary kept under different keys gives
            // different clones.
            if (!keptDictionaries.TryGetValue(key, out var kept))
                keptDictionaries[key] = kept = new(ReferenceEqualityComparer.Instance);
            if (kept.TryGetValue(dictionary, out var copy))
                return copy;
            // Null is stored first, so a dictionary reached again during its own keeping is left
            // unchanged.
            kept[dictionary] = null;
            if (keep(dictionary.Elements[key]) is not { } value)
                return null;
            PdfDictionary clone = new(output);
            // The clone keeps all entries and any stream bytes, apart from /Length. The replaced
            // entry then overrides the original.
            foreach (var element in dictionary.Elements)
                if (dictionary.Stream == null || element.Key != "/Length")
                    clone.Elements[element.Key] = element.Value;
            if (dictionary.Stream != null)
                clone.CreateStream((byte[])dictionary.Stream.Value.Clone());
            clone.Elements[key] = value;
            return kept[dictionary] = AddAndReference(clone);
        }
        PdfItem? KeepShading(PdfItem? shading) =>
            Dictionary(shading) is { } dictionary
                ? KeepEntry(dictionary, "/ColorSpace", KeepColorSpaceItem) : null;
        PdfItem? KeepColorSpaceItem(PdfItem? item) => KeepColorSpace(item);
        PdfDictionary? patterns = Dictionary(_resources.Elements["/Pattern"]);
        // Only this call's resources are adjusted. Default spaces themselves are skipped, and the
        // changed entry is written back under its output name.
        foreach (var item in names)
            if (item.Key.Type == "/ColorSpace" && !DefaultSpaces.ContainsValue(item.Key.Name)
                && KeepColorSpace(space.Elements[item.Value]) is { } value)
                space.Elements[item.Value] = value;
            else if (item.Key.Type == "/Pattern" && Dictionary(patterns?.Elements[item.Value]) is { } pattern
                && Value(pattern.Elements["/PatternType"]) is PdfInteger { Value: 2 }
                && KeepEntry(pattern, "/Shading", KeepShading) is { } tiling)
                patterns!.Elements[item.Value] = tiling;
    }

    // Write a name as one /Name token, escaping every byte outside the regular printable set.
    private static string Encoded(string name)
    {
        // Each character after the first is one byte of the name. "/A B" is written as "/A#20B",
        // and '#' itself is also escaped.
        StringBuilder output = new(name.Length + 1);
        output.Append('/');
        foreach (char c in name.AsSpan(1))
            if (c is < '!' or > '~' || Delimiter(c) || c == '#')
                output.Append('#').Append(((int)c).ToString("X2"));
            else
                output.Append(c);
        return output.ToString();
    }

    // A resource name with a numeric suffix.
    private static string Suffixed(string key, int suffix) =>
        key + "_" + suffix.ToString(CultureInfo.InvariantCulture);

    // The white-space characters of ISO 32000-2 7.2.3.
    private static bool White(char c) => c is '\0' or '\t' or '\n' or '\f' or '\r'
        or ' ';

    // The delimiter set of ISO 32000-2 7.2.3; every other non-white byte is a regular one.
    private static bool Delimiter(char c) => White(c) || c is '%' or '(' or ')' or '/' or '<' or '>'
        or '[' or ']' or '{' or '}';

    /// <summary>
    /// Passes no renames, so only Tf font sizes change. Default spaces are also left as they are.
    /// </summary>
    internal static PdfString ScaleAppearance(PdfString source, double scale) =>
        RewriteAppearance(source, new(), CancellationToken.None, scale);

    internal void Write(CancellationToken ct)
    {
        PdfCatalog catalog = output.Internals.Catalog;
        // All named destinations of every source go into one leaf under /Names /Dests, in ordinal
        // key order. This replaces any /Names the output catalog had.
        if (_destinations.Count > 0)
        {
            PdfArray names = new(output);
            foreach (var item in _destinations.Values)
            {
                ct.ThrowIfCancellationRequested();
                names.Elements.Add(item.Destination);
                names.Elements.Add(item.Target);
            }
            PdfDictionary leaf = new(output);
            leaf.Elements["/Names"] = names;
            PdfDictionary root = new(output);
            root.Elements["/Dests"] = leaf;
            catalog.Elements["/Names"] = root;
        }
        if (_outlines.Count > 0)
        {
            PdfDictionary root = new(output);
            root.Elements["/Type"] = new PdfName("/Outlines");
            output.Internals.AddObject(root);
            // Children of a closed entry are written, but the visible counts of its
            // ancestors exclude them.
            var stack = new Stack<(PdfDictionary Parent, List<Outline> Siblings, bool Done)>();
            stack.Push((root, _outlines, false));
            while (stack.TryPop(out var item))
            {
                ct.ThrowIfCancellationRequested();
                if (item.Done)
                {
                    int visible = 0;
                    foreach (Outline node in item.Siblings)
                    {
                        ct.ThrowIfCancellationRequested();
                        // An entry's visible descendants are its children plus the visible
                        // descendants of each open child.
                        node.VisibleChildren = node.Children.Sum(c => 1 + (c.Opened ? c.VisibleChildren : 0));
                        if (node.Children.Count > 0)
                            node.Dictionary.Elements["/Count"] = new PdfInteger(node.Opened ? node.VisibleChildren : -node.VisibleChildren);
                        visible += 1 + (node.Opened ? node.VisibleChildren : 0);
                    }
                    // Only the top-level list sets the root /Count: the top entries plus the
                    // visible descendants of those that are open.
                    if (item.Parent == root)
                        root.Elements["/Count"] = new PdfInteger(visible);
                    continue;
                }
                stack.Push((item.Parent, item.Siblings, true));
                for (int i = 0; i < item.Siblings.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    Outline node = item.Siblings[i];
                    // Every entry of the list is registered before linking, so /Prev and /Next can
                    // refer to siblings not yet visited.
                    output.Internals.AddObject(node.Dictionary);
                }
                for (int i = 0; i < item.Siblings.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    Outline node = item.Siblings[i];
                    node.Dictionary.Elements["/Parent"] = item.Parent.Reference!;
                    if (i > 0)
                        node.Dictionary.Elements["/Prev"] = item.Siblings[i - 1].Dictionary.Reference!;
                    if (i + 1 < item.Siblings.Count)
                        node.Dictionary.Elements["/Next"] = item.Siblings[i + 1].Dictionary.Reference!;
                    if (node.Children.Count > 0)
                        stack.Push((node.Dictionary, node.Children, false));
                }
                // A list is pushed only when it has entries, so the first and last sibling always
                // exist here.
                item.Parent.Elements["/First"] = item.Siblings[0].Dictionary.Reference!;
                item.Parent.Elements["/Last"] = item.Siblings[^1].Dictionary.Reference!;
            }
            catalog.Elements["/Outlines"] = root.Reference!;
        }
        if (_fields.Elements.Count > 0)
        {
            PdfDictionary form = new(output);
            form.Elements["/Fields"] = _fields;
            // /DR is written only when some resource was carried, and /NeedAppearances only when
            // some source asked for it.
            if (_resources.Elements.Count > 0)
                form.Elements["/DR"] = _resources;
            if (_needAppearances)
                form.Elements["/NeedAppearances"] = new PdfBoolean(true);
            output.Internals.AddObject(form);
            catalog.Elements["/AcroForm"] = form.Reference!;
        }
    }

    // Rewrite the resource names a default appearance string uses, and with a scale, its
    // font sizes. A string the scanner cannot follow is returned unchanged.
    private static PdfString RewriteAppearance(PdfString source, Dictionary<(string Type, string Name), string> names,
        CancellationToken ct, double? scale = null)
    {
        // The carried default space standing for a device space, if any.
        string? DefaultName(string device) =>
            names.TryGetValue(("/ColorSpace", DefaultSpaces[device]), out string? carried)
            ? carried : null;

        string text = source.Value;
        List<Token> operands = [];
        List<(int Start, int Length, string Replacement)> edits = [];
        // Nesting depth of arrays and dictionaries, tracked only while scaling.
        int array = 0;
        for (int i = 0; i < text.Length;)
        {
            ct.ThrowIfCancellationRequested();
            if (White(text[i]))
            {
                i++;
                continue;
            }
            // A comment runs to the end of the line and is dropped, so no operand or operator is
            // taken from it.
            if (text[i] == '%')
            {
                while (i < text.Length && text[i] is not ('\n' or '\r'))
                    i++;
                continue;
            }
            int start = i;
            string? name = null;
            string? word = null;
            if (text[i] == '/')
            {
                do
                    i++;
                while (i < text.Length && !Delimiter(text[i]));
                // Name tokens are decoded, so "/F#31" is matched as "/F1". A replaced name is
                // written back encoded.
                name = "/" + DecodeName(text[start..i]);
            }
            else if (text[i] == '(')
            {
                int depth = 1;
                i++;
                // Backslash escapes are skipped and nested parentheses are balanced. An unclosed
                // string leaves the whole text unchanged.
                for (; i < text.Length && depth > 0; i++)
                    if (text[i] == '\\')
                        i++;
                    else if (text[i] == '(')
                        depth++;
                    else if (text[i] == ')')
                        depth--;
                if (depth != 0)
                    return new(source.Value, source.Encoding);
                // Strings may contain operator names; they are operands, not operators.
            }
            else if (text[i] == '<' && (i + 1 >= text.Length || text[i + 1] != '<'))
            {
                i++;
                // A hex string may hold only hex digits and white space, and must be closed by
                // '>'. Otherwise the text is returned unchanged.
                for (; i < text.Length && text[i] != '>'; i++)
                    if (!White(text[i]) && !Uri.IsHexDigit(text[i]))
                        return new(source.Value, source.Encoding);
                if (i == text.Length)
                    return new(source.Value, source.Encoding);
                i++;
            }
            else if (Delimiter(text[i]))
            {
                // While scaling, operands inside arrays and dictionaries are skipped.
                if (scale != null)
                {
                    // "<<" and ">>" are consumed as one two-character token, so the following
                    // character is not read as a hex string.
                    if (text[i] is '[' or '{' || text[i] == '<' && i + 1 < text.Length
                        && text[i + 1] == '<')
                    {
                        array++;
                        if (text[i] == '<')
                            i++;
                    }
                    else if (text[i] is ']' or '}' || text[i] == '>' && i + 1 < text.Length
                        && text[i + 1] == '>')
                    {
                        array--;
                        if (text[i] == '>')
                            i++;
                    }
                }
                i++;
            }
            else
            {
                while (i < text.Length && !Delimiter(text[i]))
                    i++;
                string value = text[start..i];
                // Numbers and the keywords true, false and null are operands. Every other regular
                // token is treated as an operator.
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                    && value is not ("true" or "false" or "null"))
                    word = value;
            }
            Token token = new(start, i - start, name, word);
            // While scaling, tokens inside arrays or dictionaries clear the operands, so an
            // operator never takes operands from across a bracket.
            if (scale != null && array != 0)
            {
                operands.Clear();
                continue;
            }
            if (word == null)
            {
                operands.Add(token);
                continue;
            }
            string? type = word switch
            {
                "Tf" => "/Font",
                "cs" or "CS" => "/ColorSpace",
                "scn" or "SCN" => "/Pattern",
                "gs" => "/ExtGState",
                _ => null,
            };
            // The resource name is the last operand, except for Tf, where the name comes before
            // the size.
            int own = operands.Count - (word == "Tf" ? 2 : 1);
            // A device space, or /Pattern, after cs or CS is not a resource name. A device space
            // is pointed at its carried default, when there is one, and no rename applies.
            if (type == "/ColorSpace" && own >= 0 && operands[own].Name is "/DeviceGray" or "/DeviceRGB" or "/DeviceCMYK" or "/Pattern")
            {
                if (operands[own].Name is { } space && DefaultSpaces.ContainsKey(space)
                    && DefaultName(space) is { } defaultSpace)
                    edits.Add((operands[own].Start, operands[own].Length, Encoded(defaultSpace)));
                type = null;
            }
            // Renames apply only where the name's final form differs. Names kept under their own
            // name produce no edit.
            if (type != null && own >= 0 && operands[own] is { Name: { } current }
                && names.TryGetValue((type, current), out string? final) && final != current)
                edits.Add((operands[own].Start, operands[own].Length, Encoded(final)));
            // Only a finite, non-negative size next to a font name is scaled.
            if (word == "Tf" && scale != null && own >= 0 && operands[own].Name != null
                    && double.TryParse(text.AsSpan(operands[own + 1].Start, operands[own + 1].Length),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out double size)
                    && double.IsFinite(size) && size >= 0)
            {
                double result = size * scale.Value;
                // A result that is not finite, or a positive size that scales to zero or below, is
                // rejected rather than written.
                if (!double.IsFinite(result) || size > 0 && result <= 0)
                    throw new InvalidDataException("Invalid scaled font size.");
                edits.Add((operands[own + 1].Start, operands[own + 1].Length,
                    PdfMergePaperFitter.NumberText(result)));
            }
            // A constant-colour operator with exactly its component count gets the default space
            // set in front. With "/DefaultRGB" carried as "/DefaultRGB_2", "0 0 1 rg" becomes
            // "/DefaultRGB_2 cs 0 0 1 sc".
            if (DeviceColours.TryGetValue(word, out var device) && operands.Count == device.Count
                && DefaultName(device.Space) is { } again)
            {
                string set = device.Set == "sc" ? " cs " : " CS ";
                edits.Add((operands[0].Start, 0, Encoded(again) + set));
                edits.Add((token.Start, token.Length, device.Set));
            }
            // Operands are cleared after every operator, so the next operator sees only its own.
            operands.Clear();
        }
        // With no edits, a new string with the same value and encoding is returned.
        if (edits.Count == 0)
            return new(source.Value, source.Encoding);
        StringBuilder output = new(text.Length);
        int cursor = 0;
        // Edits are produced in text order and never overlap, which this splice depends on. A
        // zero-length edit inserts text before the operands.
        foreach (var replacement in edits)
        {
            ct.ThrowIfCancellationRequested();
            output.Append(text, cursor, replacement.Start - cursor);
            output.Append(replacement.Replacement);
            cursor = replacement.Start + replacement.Length;
        }
        output.Append(text, cursor, text.Length - cursor);
        return new(output.ToString(), source.Encoding);
    }
}
