/*
 * Finds Visual C++ 2015-2022 runtime DLLs that programs under a folder import but that are present
 * neither beside them nor in the system folder. FindMissing walks every .exe and .dll and asks
 * ImportedDlls for each file's import names, which it reads by parsing the PE headers directly. It
 * keeps only the names that IsVcRuntime matches and records those found in neither place.
 * Unreadable or non-PE files yield no imports rather than an error.
 */
using System.Buffers.Binary;
using System.Text.RegularExpressions;

namespace Pelritor.Setup.Installation;

/// <summary>An imported C runtime that neither the importing file's folder nor the system folder holds.</summary>
public sealed record MissingRuntime(string Program, string Dll);

/// <summary>
/// Which DLLs a file imports, read straight from the PE so the setup needs no external tooling.
/// Only the Visual C++ 2015-2022 runtimes are picked out; a copy beside the importing file
/// counts as present.
/// </summary>
public static partial class RuntimeCheck
{
    /// <summary>
    /// Matches names such as vcruntime140.dll or msvcp140_2.dll: a known prefix, then 140, then any
    /// suffix, ignoring case.
    /// </summary>
    [GeneratedRegex("^(vcruntime|msvcp|concrt|vcomp|vccorlib|mfc|mfcm)140[a-z0-9_]*\\.dll$", RegexOptions.IgnoreCase)]
    private static partial Regex VcRuntimeDll();

    public static bool IsVcRuntime(string dll) => VcRuntimeDll().IsMatch(dll);

    public static IReadOnlyList<MissingRuntime> FindMissing(string folder, string systemFolder)
    {
        var missing = new List<MissingRuntime>();
        foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            var ext = Path.GetExtension(file);
            if (!ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) && !ext.Equals(".dll", StringComparison.OrdinalIgnoreCase)) continue;
            var dir = Path.GetDirectoryName(file)!;
            foreach (var dll in ImportedDlls(file).Where(IsVcRuntime))
            {
                if (File.Exists(Path.Combine(dir, dll)) || File.Exists(Path.Combine(systemFolder, dll))) continue;
                // There is one entry per importing file and DLL, so a DLL missing for three
                // programs appears three times.
                missing.Add(new MissingRuntime(Path.GetRelativePath(folder, file), dll.ToLowerInvariant()));
            }
        }
        return missing;
    }

    /// <summary>The imported DLL names from a PE's import directory. Empty for anything unreadable or stripped.</summary>
    public static IReadOnlyList<string> ImportedDlls(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            if (stream.Length < 64) return Array.Empty<string>();

            // Only the first 4096 bytes are buffered, so every header read and each section header
            // must fit in them.
            var head = new byte[Math.Min(stream.Length, 4096)];
            stream.ReadExactly(head);
            if (head[0] != 'M' || head[1] != 'Z') return Array.Empty<string>();
            var peOffset = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(0x3C));
            if (peOffset <= 0 || peOffset + 24 > head.Length) return Array.Empty<string>();
            // The PE signature "PE\0\0", read as little-endian, is 0x00004550; the COFF header
            // follows it and the optional header starts 24 bytes after it.
            if (BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(peOffset)) != 0x00004550u) return Array.Empty<string>();

            var sections = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(peOffset + 6));
            var optSize = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(peOffset + 20));
            var optOffset = peOffset + 24;
            if (optOffset + optSize > head.Length) return Array.Empty<string>();
            var magic = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(optOffset));
            // Magic 0x20B means PE32+, whose data directories start at 112 rather than 96.
            // NumberOfRvaAndSizes sits just before them and must cover entry 1, the import table
            // at dataDir + 8.
            var dataDir = optOffset + (magic == 0x20B ? 112 : 96);
            if (BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(dataDir - 4)) < 2) return Array.Empty<string>();
            var importRva = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(dataDir + 8));
            if (importRva == 0) return Array.Empty<string>();

            var sectionTable = optOffset + optSize;
            var sectionList = new List<(uint Va, uint VSize, uint Raw)>();
            for (var i = 0; i < sections && sectionTable + (i + 1) * 40 <= head.Length; i++)
            {
                var s = sectionTable + i * 40;
                var virtualSize = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(s + 8));
                var va = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(s + 12));
                var raw = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(s + 20));
                var rawSize = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(s + 16));
                // The larger of virtual and raw size is used, so an RVA inside either span still
                // maps.
                sectionList.Add((va, Math.Max(virtualSize, rawSize), raw));
            }
            long? Offset(uint rva)
            {
                foreach (var (va, vSize, raw) in sectionList)
                    if (rva >= va && rva < va + vSize) return raw + (long)(rva - va);
                return null;
            }

            var names = new List<string>();
            var table = Offset(importRva);
            if (table is null) return Array.Empty<string>();
            var entry = new byte[20];
            for (var i = 0; i < 4096; i++) // an import directory this big is already broken
            {
                stream.Position = table.Value + i * 20L;
                if (stream.Read(entry) < 20) break;
                var nameRva = BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(12));
                // Each descriptor is 20 bytes with its name RVA at offset 12; a short read also
                // ends the scan.
                if (nameRva == 0 && BinaryPrimitives.ReadUInt32LittleEndian(entry) == 0) break; // terminating entry
                if (Offset(nameRva) is { } nameOffset)
                {
                    stream.Position = nameOffset;
                    var name = new System.Text.StringBuilder();
                    int b;
                    while (name.Length < 260 && (b = stream.ReadByte()) > 0) name.Append((char)b);
                    if (name.Length > 0) names.Add(name.ToString());
                }
            }
            return names;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            // Reading a span past the buffer throws ArgumentOutOfRangeException, so malformed
            // offsets end here as an empty list.
            return Array.Empty<string>();
        }
    }
}
