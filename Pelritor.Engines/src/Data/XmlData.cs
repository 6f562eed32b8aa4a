using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Pelritor.Engines.Data;

/// <summary>
/// Reads and writes XML as data: the root element is the one key of the document map, every
/// element in between has its name and every text node is <see cref="TextKey"/>. Attributes and
/// namespaces are kept; comments and processing instructions are left out.
/// </summary>
internal static class XmlData
{
    public const string RootName = "root";

    // The element name of each item of a list.
    public const string ItemName = "item";
    public const string TextKey = "#text";

    private const string XmlnsNamespace = "http://www.w3.org/2000/xmlns/";
    private const string XmlNamespace = "http://www.w3.org/XML/1998/namespace";

    // --- Reading ---

    public static object Read(string path)
    {
        // Old files are often in a one byte encoding that only resolves as a provider;
        // without it those files fail to read at all.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // The XmlResolver is off and DTDs are ignored: no file, no URL and
        // no external entity is ever read from what they point at.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            MaxCharactersInDocument = 0,
            XmlResolver = null,
        };

        XDocument document;

        try
        {
            using var reader = XmlReader.Create(path, settings);
            document = XDocument.Load(reader);
        }
        catch (XmlException exception)
        {
            throw new InvalidDataException("Not valid XML: " + exception.Message, exception);
        }

        // An XML file always has a main element.
        var root = document.Root ?? throw new InvalidDataException("The XML file has no root element.");

        return new DataMap { [Name(root)] = Element(root, 0) };
    }

    /// <summary>An element is its text when it has nothing else, otherwise a map of everything it has.</summary>
    private static object Element(XElement element, int depth)
    {
        // A document nested any deeper is not read.
        if (depth > 256)
            throw new InvalidDataException("The XML is nested too deeply.");

        var attributes = element.Attributes().ToList();
        var children = element.Elements().ToList();

        // ... a bare empty element (a flag, a separator) has nothing but the name.
        if (attributes.Count == 0 && children.Count == 0)
            return element.IsEmpty ? null : element.Value;

        var map = new DataMap();

        foreach (var attribute in attributes)
            map["@" + Name(attribute)] = attribute.Value;

        // ... an element with attributes and no child elements keeps its text beside them.
        if (children.Count == 0)
        {
            if (!element.IsEmpty)
                map[TextKey] = element.Value;

            return map;
        }

        // ... text mingled with elements is kept beside them.
        var text = string.Join(" ",
            element.Nodes().OfType<XText>().Select(t => t.Value.Trim()).Where(t => t.Length > 0));

        if (text.Length > 0)
            map[TextKey] = text;

        foreach (var child in children)
        {
            var name = Name(child);
            var value = Element(child, depth + 1);

            // ... and an element repeated several times is a list.
            if (!map.TryGetValue(name, out var existing))
                map[name] = value;
            else if (existing is List<object> list)
                list.Add(value);
            else
                map[name] = new List<object> { existing, value };
        }

        return map;
    }

    private static string Name(XElement element)
    {
        var prefix = element.GetPrefixOfNamespace(element.Name.Namespace);
        return Qualified(element.Name, prefix);
    }

    private static string Name(XAttribute attribute)
    {
        if (attribute.IsNamespaceDeclaration)
            return attribute.Name.Namespace == XNamespace.None ? "xmlns" : "xmlns:" + attribute.Name.LocalName;

        var prefix = attribute.Name.Namespace == XNamespace.Xml ? "xml" : attribute.Parent?.GetPrefixOfNamespace(attribute.Name.Namespace);
        return Qualified(attribute.Name, prefix);
    }

    /// <summary>A prefixed name the way the file writes it, an unprefixed one as it is.</summary>
    private static string Qualified(XName name, string prefix)
    {
        var local = XmlConvert.DecodeName(name.LocalName);

        return string.IsNullOrEmpty(prefix) ? local : prefix + ":" + local;
    }

    // --- Writing ---

    /// <summary>
    /// Writes a document map as XML. A map whose single entry is an element of its own (not a
    /// list, an attribute or text) is written as that root element, so a document keeps its own
    /// root element when saved; anything else is written under <see cref="RootName"/>.
    /// </summary>
    public static string Write(object root)
    {
        var settings = new XmlWriterSettings
        {
            Encoding = new UTF8Encoding(false),
            Indent = true,
            IndentChars = "  ",
            NewLineChars = "\n",
        };

        using var stream = new MemoryStream();
        using (var writer = XmlWriter.Create(stream, settings))
        {
            writer.WriteStartDocument();

            var scope = new Scope(null);

            if (root is DataMap map && map.Count == 1
                && map.GetAt(0) is { Key: { Length: > 0 } key, Value: var value }
                && key[0] is not '#' and not '@'
                && value is not List<object>)
            {
                WriteElement(writer, key, value, scope, 0);
            }
            else
            {
                WriteElement(writer, RootName, root, scope, 0);
            }

            writer.WriteEndDocument();
        }

        // A final line break, like the other text files.
        return Encoding.UTF8.GetString(stream.ToArray()) + "\n";
    }

    /// <summary>
    /// Writes an element. A text node stays text, a list writes each item as an item element, and a
    /// map writes its attributes, its text and its children.
    /// </summary>
    private static void WriteElement(XmlWriter writer, string name, object value, Scope parent, int depth)
    {
        // Data nested this deep is not written.
        if (depth > 256)
            throw new InvalidDataException("The data is nested too deeply.");

        var scope = new Scope(parent);

        if (value is DataMap declared)
        {
            foreach (var (key, child) in declared)
            {
                if (key == "@xmlns")
                    scope.Namespaces[""] = DataTree.Text(child);
                else if (key.StartsWith("@xmlns:", StringComparison.Ordinal))
                    scope.Namespaces[key[7..]] = DataTree.Text(child);
            }
        }

        var (writtenPrefix, localName, namespaceUri) = scope.Resolve(name, element: true);

        if (writtenPrefix is null)
            writer.WriteStartElement(localName, namespaceUri);
        else
            writer.WriteStartElement(writtenPrefix, localName, namespaceUri);

        switch (value)
        {
            case List<object> list:
                foreach (var item in list)
                    // Every item is written as an element of its own under the item name.
                    WriteElement(writer, ItemName, item, scope, depth + 1);

                writer.WriteEndElement();
                break;

            case DataMap map:
                foreach (var (key, child) in map.Where(kv => kv.Key.StartsWith('@')))
                {
                    var attribute = key[1..];
                    var literal = Clean(DataTree.IsScalar(child) ? DataTree.Text(child) : JsonData.Write(child).Trim());

                    if (attribute == "xmlns")
                        writer.WriteAttributeString("xmlns", literal);
                    else if (attribute.StartsWith("xmlns:", StringComparison.Ordinal))
                        writer.WriteAttributeString("xmlns", attribute[6..], XmlnsNamespace, literal);
                    else
                    {
                        var (prefix, localAttribute, uri) = scope.Resolve(attribute, element: false);
                        writer.WriteAttributeString(prefix, localAttribute, uri, literal);
                    }
                }

                if (map.TryGetValue(TextKey, out var text) && text is not null)
                    writer.WriteString(Clean(DataTree.Text(text)));

                foreach (var (child, childValue) in map.Where(kv => !kv.Key.StartsWith('@') && kv.Key != TextKey))
                {
                    if (childValue is List<object> repeated)
                        foreach (var item in repeated)
                            WriteElement(writer, child, item, scope, depth + 1);
                    else
                        WriteElement(writer, child, childValue, scope, depth + 1);
                }

                writer.WriteEndElement();
                break;

            case null:
                writer.WriteEndElement();
                break;

            default:
                writer.WriteString(Clean(DataTree.Text(value)));

                // A text node is written with its own end tag so the element is not
                // collapsed into a self-closing tag.
                writer.WriteFullEndElement();
                break;
        }
    }

    /// <summary>The text that XML can hold: everything but the control characters it rejects.</summary>
    private static string Clean(string text)
    {
        if (text.All(XmlConvert.IsXmlChar))
            return text;

        var result = new StringBuilder(text.Length);

        for (var i = 0; i < text.Length; i++)
        {
            // A surrogate half must stay together with the one it is joined to.
            if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                result.Append(text[i]).Append(text[++i]);
                continue;
            }

            if (XmlConvert.IsXmlChar(text[i]))
                result.Append(text[i]);
        }

        return result.ToString();
    }

    /// <summary>
    /// The namespace declarations of an element, which pass down to the elements and attributes
    /// inside it unless they declare something of their own.
    /// </summary>
    private sealed class Scope(Scope parent)
    {
        public Dictionary<string, string> Namespaces { get; } = [];

        private string Lookup(string prefix) =>
            Namespaces.TryGetValue(prefix, out var uri) ? uri : parent?.Lookup(prefix);

        /// <summary>
        /// The file is matched by the namespace, not by the written name, so a prefix the
        /// document never declared is left out rather than faked.
        /// </summary>
        public (string Prefix, string LocalName, string NamespaceUri) Resolve(string name, bool element)
        {
            var colon = name.IndexOf(':');

            if (colon > 0 && colon < name.Length - 1)
            {
                var prefix = name[..colon];
                var uri = prefix == "xml" ? XmlNamespace : Lookup(prefix);

                if (uri is { Length: > 0 } && IsNcName(prefix))
                    return (prefix, Encode(name[(colon + 1)..]), uri);
            }

            // ... an element without a namespace keeps the namespace it has, so another
            // default namespace from an ancestor does not rename it.
            return (null, Encode(name), element ? Lookup("") ?? "" : null);
        }

        private static bool IsNcName(string name)
        {
            try
            {
                XmlConvert.VerifyNCName(name);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        /// <summary>An empty name is not acceptable, so it is written as an underscore.</summary>
        private static string Encode(string name) => name.Length == 0 ? "_" : XmlConvert.EncodeLocalName(name);
    }
}
