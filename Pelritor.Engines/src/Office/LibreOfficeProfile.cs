/*
 * Merges a fixed list of LibreOffice registry settings into the profile's
 * registrymodifications.xcu and rewrites the file only when at least one setting is missing or
 * differs. Apply reads the existing file through Load. It starts from an empty oor:items document
 * when the file is absent, malformed or has another root. For each setting, it swaps every item
 * carrying that path and property name for one fuse item. The result is written to a side file
 * that is then moved over the original.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Pelritor.Engines.Office;

/// <summary>
/// Configures the profile LibreOffice is about to start with: macro security, link updates
/// and VBA import.
/// </summary>
internal static class LibreOfficeProfile
{
    /// <summary>
    /// Registry node shared by the four macro-security settings in the list below.
    /// </summary>
    private const string Scripting = "/org.openoffice.Office.Common/Security/Scripting";
    /// <summary>
    /// One registry property: node path, property name and value, plus an oor:type attribute that
    /// is written only when Type is set.
    /// </summary>
    internal sealed record Setting(string Path, string Name, string Value, string? Type = null);

    /// <summary>
    /// Processed in array order; each setting that needs rewriting is appended as its own item at
    /// the end of the document.
    /// </summary>
    internal static readonly Setting[] Settings =
    [
        new(Scripting, "MacroSecurityLevel", "3"),
        new(Scripting, "DisableMacrosExecution", "true"),
        new(Scripting, "SecureURL", "", "oor:string-list"),
        new(Scripting, "BlockUntrustedRefererLinks", "true"),
        new("/org.openoffice.Office.Writer/Content/Update", "Link", "2"),
        new("/org.openoffice.Office.Calc/Content/Update", "Link", "1"),
        new("/org.openoffice.Office.Writer/Filter/Import/VBA", "Executable", "false"),
        new("/org.openoffice.Office.Calc/Filter/Import/VBA", "Executable", "false"),
    ];

    internal static string ConfigurationFile(string profileDirectory)
        => Path.Combine(profileDirectory, "user", "registrymodifications.xcu");

    /// <summary>
    /// Fuse only the settings above, leaving the user's own registrymodifications.xcu (printers,
    /// spellcheck languages, recent documents) in place.
    /// </summary>
    public static void Apply(string profileDirectory)
    {
        var configuration = ConfigurationFile(profileDirectory);
        // The fresh document declares the oor, xs and xsi prefixes and holds a newline, so
        // appended items start on their own line.
        var registry = Load(configuration)
            ?? new XDocument(new XDeclaration("1.0", "UTF-8", null),
                 new XElement(Oor + "items", new XAttribute(XNamespace.Xmlns + "oor", Oor.NamespaceName),
                 new XAttribute(XNamespace.Xmlns + "xs", "http://www.w3.org/2001/XMLSchema"),
                 new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"), "\n"));
        var items = registry.Root!;
        var changed = false;
        foreach (var setting in Settings)
        {
            // Every item with this path that holds a prop of this name is collected, so duplicate
            // entries are all found and removed together.
            var matches = items.Elements("item")
                .Where(item => (string?)item.Attribute(Oor + "path") == setting.Path
                    && item.Elements("prop").Any(prop => (string?)prop.Attribute(Oor + "name") == setting.Name))
                .ToList();
            // The setting counts as present only when exactly one item matches and its first prop
            // has a plain-text value equal to the wanted one; two matches or a value with child
            // elements force a rewrite.
            var property = matches.Count == 1 ? matches[0].Element("prop")?.Element("value") : null;
            if (property is { HasElements: false, Value: var value } && value == setting.Value)
                continue;

            // Matches are removed before the new item is added, which leaves exactly one item per
            // setting in the file.
            matches.ForEach(item => item.Remove());
            var prop = new XElement("prop",
                new XAttribute(Oor + "name", setting.Name), new XAttribute(Oor + "op", "fuse"));
            if (setting.Type is { } type) prop.Add(new XAttribute(Oor + "type", type));
            prop.Add(new XElement("value", setting.Value));
            items.Add(new XElement("item", new XAttribute(Oor + "path", setting.Path), prop), "\n");
            changed = true;
        }
        // When every setting was already present the file is not touched at all.
        if (!changed)
            return;

        // The user folder may not exist yet when the profile directory is new.
        Directory.CreateDirectory(Path.GetDirectoryName(configuration)!);
        // The document is written to a side file that is then moved over the configuration with
        // overwrite, so a failed write leaves the previous file in place; UTF8Encoding(false)
        // writes no byte order mark.
        var work = configuration + ".pelritor";
        using (var writer = XmlWriter.Create(work, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
            registry.Save(writer);
        File.Move(work, configuration, true);
    }

    private static XDocument? Load(string file)
    {
        if (!File.Exists(file)) return null;
        try
        {
            // DTDs are refused and no resolver is set, so parsing cannot pull in external content.
            using var reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            var document = XDocument.Load(reader, LoadOptions.PreserveWhitespace);
            // A document with another root is treated like a missing file and replaced, not
            // merged.
            return document.Root?.Name == Oor + "items" ? document : null;
        }
        catch (XmlException)
        {
            // Malformed XML is likewise treated as missing.
            return null;
        }
    }

    private static readonly XNamespace Oor = "http://openoffice.org/2001/registry";
}
