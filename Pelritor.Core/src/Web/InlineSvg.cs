/*
 * Turns dragged SVG text into compact UTF-8 bytes and, as a separate step, rejects SVG bytes that
 * point at outside resources. Read requires a single svg root that is either in the SVG namespace
 * or in none, and moves unprefixed markup into that namespace. EnsureSelfContained takes such
 * bytes and walks every element and attribute. Through CheckReference and CheckCss, it throws
 * InvalidDataException for any reference other than an in-document fragment or a data link.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Pelritor.Core.Web;

/// <summary>Parses browser-provided SVG source with external DTDs and entities disabled.</summary>
public static partial class InlineSvg
{
    public const int MaxCharacters = 4 * 1024 * 1024;
    private const string SvgNamespace = "http://www.w3.org/2000/svg";

    public static byte[]? Read(string source)
    {
        if (string.IsNullOrWhiteSpace(source) || source.Length > MaxCharacters) return null;
        source = source.Trim();
        // The text must begin with the root tag, so a leading XML declaration, comment or doctype
        // is rejected.
        if (!source.StartsWith("<svg", StringComparison.Ordinal)) return null;
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaxCharacters
        };
        try
        {
            using var reader = new StringReader(source);
            using var xml = XmlReader.Create(reader, settings);
            var document = XDocument.Load(xml, LoadOptions.PreserveWhitespace);
            var root = document.Root;
            // Rejects an empty root, a root not named svg, any other top-level node that is not
            // whitespace, and a root in a foreign namespace.
            if (root is null || root.IsEmpty || root.Name.LocalName != "svg" || document.Nodes().Any(node => !ReferenceEquals(node, root) && (node is not XText text || !string.IsNullOrWhiteSpace(text.Value))) ||
                (root.Name.NamespaceName.Length != 0 && root.Name.NamespaceName != SvgNamespace)) return null;
            // Declare the SVG namespace for unprefixed SVG drag sources.
            if (root.Name.NamespaceName.Length == 0)
            {
                // Only elements without a namespace are moved; attributes are not renamed.
                foreach (var element in root.DescendantsAndSelf().Where(e => e.Name.NamespaceName.Length == 0))
                    element.Name = XName.Get(element.Name.LocalName, SvgNamespace);
                root.SetAttributeValue("xmlns", SvgNamespace);
            }
            // Only the root is serialized, without formatting, so nothing outside it reaches the
            // bytes.
            return Encoding.UTF8.GetBytes(root.ToString(SaveOptions.DisableFormatting));
        }
        catch (XmlException) { return null; }
    }

    /// <summary>
    /// Expects UTF-8 SVG as returned by Read and throws InvalidDataException on the first outside
    /// reference. Parse errors are not caught here.
    /// </summary>
    public static void EnsureSelfContained(byte[] svg)
    {
        var root = XElement.Parse(Encoding.UTF8.GetString(svg));
        foreach (var element in root.DescendantsAndSelf())
        {
            foreach (var attribute in element.Attributes())
            {
                // Because && binds before ||, an href in any namespace is checked on every element
                // except a, and xml:base is checked everywhere.
                if (attribute.Name.LocalName == "href" && element.Name.LocalName != "a" || attribute.Name == XNamespace.Xml + "base")
                    CheckReference(attribute.Value);
                // Every attribute value, not only style, is scanned for url() and @import.
                CheckCss(attribute.Value);
            }
            if (element.Name.LocalName == "style") CheckCss(element.Value);
        }
        if (root.DescendantNodes().OfType<XProcessingInstruction>().Any(p => p.Target == "xml-stylesheet"))
            throw new InvalidDataException("The selected SVG requires an external stylesheet. Include its styles in the SVG.");
    }

    private static void CheckReference(string reference)
    {
        reference = reference.Trim();
        // Empty references, fragment references and data links pass; anything else throws.
        if (reference.Length == 0 || reference.StartsWith('#') || reference.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return;
        throw new InvalidDataException("The selected SVG contains an unresolved external image, font or stylesheet. Embed the referenced resource in the SVG.");
    }

    private static void CheckCss(string css)
    {
        try
        {
            // Comments are removed first, skipping escaped characters, and escapes are decoded
            // next so that forms such as \75rl( or @\69mport cannot hide a keyword. A hex escape of
            // up to six digits, with one optional whitespace after it, becomes its code point; any
            // other escaped character becomes itself.
            css = CssComments().Replace(css, match => match.Value.StartsWith('\\') ? match.Value : "");
            css = CssEscapes().Replace(css, match => match.Groups[1].Success
                ? new System.Text.Rune(Convert.ToInt32(match.Groups[1].Value, 16)).ToString()
                : match.Groups[2].Value);
            if (css.Contains("@import", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The selected SVG requires an external stylesheet. Include its styles in the SVG.");
            // Each url() argument is trimmed and stripped of quotes before it is checked.
            foreach (System.Text.RegularExpressions.Match match in CssUrls().Matches(css))
                CheckReference(match.Groups[1].Value.Trim().Trim('\'', '"'));
        }
        catch (Exception exception) when (exception is System.Text.RegularExpressions.RegexMatchTimeoutException or ArgumentOutOfRangeException)
        {
            // A code point that the Rune constructor rejects, such as a surrogate or a value above
            // 10FFFF, surfaces here together with regex timeouts.
            throw new InvalidDataException("The selected SVG's resource references could not be checked.", exception);
        }
    }

    /// <summary>
    /// The last argument gives each pattern a 100 millisecond match timeout.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"\\([0-9a-fA-F]{1,6})\s?|\\([^\r\n])", System.Text.RegularExpressions.RegexOptions.CultureInvariant, 100)]
    private static partial System.Text.RegularExpressions.Regex CssEscapes();
    [System.Text.RegularExpressions.GeneratedRegex(@"\\[^\r\n]|/\*.*?\*/", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.CultureInvariant, 100)]
    private static partial System.Text.RegularExpressions.Regex CssComments();
    [System.Text.RegularExpressions.GeneratedRegex(@"url\s*\(([^)]*)\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant, 100)]
    private static partial System.Text.RegularExpressions.Regex CssUrls();
}
