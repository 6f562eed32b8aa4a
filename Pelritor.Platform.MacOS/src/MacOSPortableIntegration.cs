/*
 * Checks whether a launch agent plist and a Finder service workflow under a user Library folder
 * point at a given executable, and deletes the ones that do. Both checks read the file as XML
 * whose root is named plist, and they treat missing files and links as not owned. Removal checks
 * ownership again just before each delete, and it scans the whole workflow tree before deleting
 * anything in it.
 */
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Pelritor.Platform.MacOS;

public sealed class MacOSPortableIntegration(string userLibrary)
{
    public static MacOSPortableIntegration Current => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library"));

    internal string Agent => Path.Combine(userLibrary, "LaunchAgents", "com.pelritor.app.plist");
    internal string Workflow => Path.Combine(userLibrary, "Services", "Pelritor.workflow");

    public bool HasOwnedEntries(string executable) => OwnsAgent(executable) || OwnsWorkflow(executable);

    public void RemoveOwnedEntries(string executable)
    {
        if (OwnsAgent(executable)) File.Delete(Agent);
        if (!OwnsWorkflow(executable)) return;
        Stack<string> pending = new([Workflow]);
        // The directories under the bundle are walked depth-first. A link anywhere throws before
        // the recursive delete, so the workflow is left intact, but an owned agent has already
        // been deleted by then.
        while (pending.TryPop(out var path)) foreach (var item in new DirectoryInfo(path).EnumerateFileSystemInfos())
        {
            if (item.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException("Cannot remove a workflow containing links.");
            if (item is DirectoryInfo) pending.Push(item.FullName);
        }
        Directory.Delete(Workflow, true);
    }

    /// <summary>
    /// Program wins over ProgramArguments, and the first argument is compared only when Program is
    /// absent. A value that is not a string element, or that is not the exact executable, means the
    /// agent is not owned.
    /// </summary>
    bool OwnsAgent(string executable) => ReadPlist(Agent)?.Element("dict") is { } dictionary
                                         && (Property(dictionary, "Program")
                                             ?? Property(dictionary, "ProgramArguments")?.Elements().FirstOrDefault())
                                             is { Name.LocalName: "string" } value
                                         && value.Value == executable;

    // Owned means the exact command for exact files, not the mere presence of names.
    bool OwnsWorkflow(string executable)
    {
        if (!Directory.Exists(Workflow) || File.GetAttributes(Workflow).HasFlag(FileAttributes.ReparsePoint))
            return false;
        if (ReadPlist(Path.Combine(Workflow, "Contents", "document.wflow")) is not { } document)
            return false;
        var fragments = document.Descendants("key")
            .Where(k => k.Value == "COMMAND_STRING")
            .ToArray();
        // Every COMMAND_STRING must equal the expected command, so one different command makes the
        // workflow unowned. A document with no such keys is also unowned.
        return fragments.Length != 0 && fragments.All(k => k.ElementsAfterSelf().FirstOrDefault()
            is { Name.LocalName: "string" } value
            && value.Value == ConversionCommand(executable));
    }

    internal static string ConversionCommand(string executable)
    {
        // For "/Applications/Pelritor.app/Contents/MacOS/Pelritor", the prefix ends in .app and the tail
        // is exactly "Pelritor", so the command opens "/Applications/Pelritor.app" with open -n -a. Any
        // other layout, such as a tail of "Pelritor-cli", runs the binary directly.
        var separator = executable.LastIndexOf("/Contents/MacOS/", StringComparison.Ordinal);
        // open -a is the Finder model only for the exact direct child app bundle.
        return separator > 0 && executable[..separator].EndsWith(".app", StringComparison.OrdinalIgnoreCase)
               && executable[(separator + "/Contents/MacOS/".Length)..] == "Pelritor"
            ? "exec /usr/bin/open -n -a " + Quote(executable[..separator]) + " --args --convert \"$@\""
            : "exec " + Quote(executable) + " --convert \"$@\"";
    }

    /// <summary>
    /// Single-quotes the value for the shell. Each embedded quote closes the span, adds a
    /// double-quoted quote and reopens, so it's becomes 'it'"'"'s'.
    /// </summary>
    static string Quote(string value) => "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";

    static XElement? ReadPlist(string path)
    {
        if (!File.Exists(path) || File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            return null;
        try
        {
            // Malformed XML or a root not named plist gives null. Other I/O errors still
            // propagate.
            return XDocument.Load(path).Root is { Name.LocalName: "plist" } root ? root : null;
        }
        catch (XmlException)
        {
            return null;
        }
    }

    static XElement? Property(XElement? dictionary, string name)
    {
        if (dictionary is null) return null;
        var key = dictionary.Elements("key").FirstOrDefault(k => k.Value == name);
        // A plist dict stores each value as the element right after its key. The first key with
        // that name wins.
        return key?.ElementsAfterSelf().FirstOrDefault();
    }
}
