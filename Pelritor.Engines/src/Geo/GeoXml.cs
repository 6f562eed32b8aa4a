using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Pelritor.Engines.Geo;

/// <summary>XML as the map formats read and write it.</summary>
internal static class GeoXml
{
    /// <summary>The document in <paramref name="stream"/>, with no DTD and no outside entities,
    /// refused when it holds more than <paramref name="maxElements"/> elements.</summary>
    public static XDocument Load(Stream stream, int maxElements)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            MaxCharactersFromEntities = 0,
        };
        XDocument document;
        try
        {
            using var reader = XmlReader.Create(stream, settings);
            document = XDocument.Load(reader);
        }
        catch (XmlException ex)
        {
            throw new InvalidDataException("The file is not valid XML (" + ex.Message + ")", ex);
        }
        if (document.Descendants().Skip(maxElements).Any())
            throw new InvalidDataException($"The document has more than {maxElements} elements.");
        return document;
    }

    /// <summary>The text without the characters XML can't hold.</summary>
    public static string Clean(string text)
    {
        if (text.All(XmlConvert.IsXmlChar))
            return text;
        var builder = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (XmlConvert.IsXmlChar(text[i]))
                builder.Append(text[i]);
            else if (i + 1 < text.Length && XmlConvert.IsXmlSurrogatePair(text[i + 1], text[i]))
                builder.Append(text, i++, 2);
        }
        return builder.ToString();
    }

    /// <summary>A finite number in the invariant culture.</summary>
    public static bool TryNumber(string text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
}
