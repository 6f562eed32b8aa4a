using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Pelritor.Setup.Platform;

/// <summary>One value under a key.</summary>
public sealed record RegistryEntry(object Value, bool Expandable = false)
{
    /// <summary>
    /// Null for a number entry, so callers that expect a string get null instead of an exception.
    /// </summary>
    public string? Text => Value as string;
}

/// <summary>
/// The Setup's window onto the registry. It is bound to one of two
/// implementations: the real Registry under HKCU/HKLM, or a
/// <see cref="MemoryRegistry"/> that persists to a little JSON file.
///
/// Reading a key that is not there answers <c>null</c>, and writing creates
/// what is missing.
/// </summary>
public interface ISetupRegistry
{
    /// <summary>
    /// Reports only whether the key exists, so a key with no values still answers true.
    /// </summary>
    bool KeyExists(Hive hive, string key);

    /// <summary>The value, typed as it is stored; <c>null</c> if the value — or its key — is not there.</summary>
    RegistryEntry? Get(Hive hive, string key, string name);

    IReadOnlyList<string> ValueNames(Hive hive, string key);

    void SetString(Hive hive, string key, string name, string value, bool expandable = false);

    void SetNumber(Hive hive, string key, string name, int value);

    /// <summary>Missing is fine.</summary>
    void DeleteValue(Hive hive, string key, string name);

    /// <summary>The key and everything under it. Missing is fine.</summary>
    void DeleteKey(Hive hive, string key);
}

/// <summary>Backed by the Windows registry.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsRegistry : ISetupRegistry
{
    /// <summary>
    /// Always the 64-bit view of the hive, whatever the bitness of the
    /// running process.
    /// </summary>
    private static RegistryKey Base(Hive hive) =>
        RegistryKey.OpenBaseKey(hive == Hive.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
            RegistryView.Registry64);

    public bool KeyExists(Hive hive, string key)
    {
        using var b = Base(hive);
        using var k = b.OpenSubKey(key);
        return k is not null;
    }

    public RegistryEntry? Get(Hive hive, string key, string name)
    {
        using var b = Base(hive);
        using var k = b.OpenSubKey(key);
        // With DoNotExpandEnvironmentNames, an expandable string comes back with its %VAR% text as
        // stored, which lets it be written back unchanged.
        var v = k?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (v is string s)
        {
            // k cannot be null here, because v was only non-null when the key opened. The kind is
            // read again just to tell String from ExpandString.
            return new RegistryEntry(s, k!.GetValueKind(name) == RegistryValueKind.ExpandString);
        }
        // Only strings and DWORDs map to an entry; any other kind reads as absent.
        return v is int n ? new RegistryEntry(n) : null;
    }

    public IReadOnlyList<string> ValueNames(Hive hive, string key)
    {
        using var b = Base(hive);
        using var k = b.OpenSubKey(key);
        return k?.GetValueNames() ?? Array.Empty<string>();
    }

    public void SetString(Hive hive, string key, string name, string value, bool expandable = false)
    {
        using var b = Base(hive);
        // The key is opened writable, and any missing parents are created with it.
        using var k = b.CreateSubKey(key, true)!;
        k.SetValue(name, value, expandable ? RegistryValueKind.ExpandString : RegistryValueKind.String);
    }

    public void SetNumber(Hive hive, string key, string name, int value)
    {
        using var b = Base(hive);
        using var k = b.CreateSubKey(key, true)!;
        k.SetValue(name, value, RegistryValueKind.DWord);
    }

    public void DeleteValue(Hive hive, string key, string name)
    {
        using var b = Base(hive);
        using var k = b.OpenSubKey(key, true);
        // Passing false means a missing value does not throw, and a missing key is skipped by the
        // null check.
        k?.DeleteValue(name, false);
    }

    public void DeleteKey(Hive hive, string key)
    {
        using var b = Base(hive);
        // Passing false makes a missing key a no-op instead of an exception.
        b.DeleteSubKeyTree(key, false);
    }
}

/// <summary>
/// The registry as the test sees it — the other side of the same interface.
///
/// It writes itself through to its file on every change, so a later start
/// reads back exactly what an earlier one wrote.
/// </summary>
public sealed class MemoryRegistry : ISetupRegistry
{
    /// <summary>
    /// Null means changes live only in memory.
    /// </summary>
    private readonly string? _file;

    /// <summary>keyed <c>HKLM\Software\…</c> / <c>HKCU\…</c> → name → value.</summary>
    private readonly Dictionary<string, Dictionary<string, RegistryEntry>>
        _keys = new(StringComparer.OrdinalIgnoreCase);

    /// <summary><paramref name="file"/> is read at start and written after every change; null = nothing is persisted.</summary>
    public MemoryRegistry(string? file = null)
    {
        _file = file;
        if (file is not null && File.Exists(file))
        {
            Load(file);
        }
    }

    /// <summary>
    /// Leading and trailing backslashes are trimmed, so \Software\X\ and Software\X map to the same
    /// entry, for example HKCU\Software\X.
    /// </summary>
    private static string Path(Hive hive, string key) =>
        (hive == Hive.LocalMachine ? "HKLM\\" : "HKCU\\") + key.Trim('\\');

    public bool KeyExists(Hive hive, string key)
    {
        var prefix = Path(hive, key);
        // A key counts as present when some stored key is it or lies beneath it. The added
        // backslash stops Software\Ab from matching Software\A.
        return _keys.Keys.Any(k => k.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                                   k.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase));
    }

    public RegistryEntry? Get(Hive hive, string key, string name) =>
        _keys.TryGetValue(Path(hive, key), out var k) && k.TryGetValue(name, out var v) ? v : null;

    /// <summary>
    /// Returns a copy, so callers can delete values while iterating over it.
    /// </summary>
    public IReadOnlyList<string> ValueNames(Hive hive, string key) =>
        _keys.TryGetValue(Path(hive, key), out var k) ? k.Keys.ToList() : new List<string>();

    public void SetString(Hive hive, string key, string name, string value, bool expandable = false) =>
        Set(hive, key, name, new RegistryEntry(value, expandable));

    public void SetNumber(Hive hive, string key, string name, int value) =>
        Set(hive, key, name, new RegistryEntry(value));

    public void DeleteValue(Hive hive, string key, string name)
    {
        // Saves only when something was actually removed.
        if (_keys.TryGetValue(Path(hive, key), out var k) && k.Remove(name))
        {
            Save();
        }
    }

    public void DeleteKey(Hive hive, string key)
    {
        var prefix = Path(hive, key);
        // ToList takes a snapshot first, because removing entries while enumerating the
        // dictionary's keys would throw.
        foreach (var k in _keys.Keys.Where(k =>
                     k.Equals(prefix, StringComparison.OrdinalIgnoreCase) ||
                     k.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase)).ToList())
        {
            _keys.Remove(k);
        }
        // Saves even when nothing matched.
        Save();
    }

    private void Set(Hive hive, string key, string name, RegistryEntry entry)
    {
        var p = Path(hive, key);
        if (!_keys.TryGetValue(p, out var k))
        {
            // Names are case-insensitive, like the real registry's, and so are the keys
            // themselves.
            _keys[p] = k = new Dictionary<string, RegistryEntry>(StringComparer.OrdinalIgnoreCase);
        }
        k[name] = entry;
        Save();
    }

    // Persisted as {"<key>":{"<name>":{"sz|expand_sz|dword":value}}}.

    private void Save()
    {
        if (_file is null)
        {
            return;
        }
        // The JSON is built fully in memory and then written in one call, so an exception while
        // building it leaves the old file as it was.
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            // Keys are sorted, so the file's key order does not depend on the dictionary's
            // insertion order.
            foreach (var (key, values) in _keys.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            {
                w.WriteStartObject(key);
                foreach (var (name, entry) in values)
                {
                    w.WriteStartObject(name);
                    // Anything that is not an int is cast to string. Only ints and strings are
                    // ever stored through Set.
                    if (entry.Value is int n)
                    {
                        w.WriteNumber("dword", n);
                    }
                    else
                    {
                        w.WriteString(entry.Expandable ? "expand_sz" : "sz", (string)entry.Value);
                    }
                    w.WriteEndObject();
                }
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }
        File.WriteAllBytes(_file, ms.ToArray());
    }

    private void Load(string file)
    {
        // A file that is not valid JSON makes JsonDocument.Parse throw, and that exception reaches
        // the constructor's caller.
        using var doc = JsonDocument.Parse(File.ReadAllText(file, Encoding.UTF8));
        foreach (var key in doc.RootElement.EnumerateObject())
        {
            var values = new Dictionary<string, RegistryEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in key.Value.EnumerateObject())
            {
                // Each name holds one kind property. If there are several, the last one wins.
                foreach (var prop in name.Value.EnumerateObject())
                {
                    // Unrecognised kinds read as plain strings, and a JSON null becomes an empty
                    // string.
                    values[name.Name] = prop.Name switch
                    {
                        "dword" => new(prop.Value.GetInt32()),
                        "expand_sz" => new(prop.Value.GetString() ?? "", true),
                        _ => new(prop.Value.GetString() ?? ""),
                    };
                }
            }
            // Key names are taken as written in the file, with no trimming. A duplicate key in the
            // file replaces the earlier one.
            _keys[key.Name] = values;
        }
    }
}
