/*
 * Reads and validates the JSON manifest that lists the payload's files, segment lengths, LZMA
 * properties, engine offers and an optional program signature. FromJson checks the format first,
 * then segments, filters, paths and duplicates, and only then builds the record. Errors from a
 * missing key, a wrong JSON type or bad base64 are caught and rethrown as InvalidDataException.
 * Hex gives the lowercase form that checksums are compared in.
 */
using System.Text.Json;

namespace Pelritor.Setup.Payload;

/// The table of contents of the embedded files: what's there, how big it is, how much it
/// takes to download, and how each segment of the archive is cut (parallel unpacking).
public sealed record PayloadManifest(
    string Version,
    IReadOnlyList<PayloadFile> Files,
    string CompressedSha256,
    IReadOnlyList<EngineOffer> Engines,
    string EngineMarker,
    IReadOnlyList<long> Segments,
    string LzmaProperties,
    ProgramSignature Signature = null)
{
    /// <summary>
    /// Adds the declared uncompressed sizes on every access, and gives 0 for an empty file list.
    /// </summary>
    public long TotalSize => Files.Sum(f => f.Size);

    /// Reads a manifest. Every failure to read or check it comes out as
    /// `InvalidDataException`, the one type the rest of setup speaks.
    public static PayloadManifest FromJson(ReadOnlySpan<byte> json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json.ToArray());
            JsonElement root = document.RootElement;
            // A missing key throws KeyNotFoundException and a wrong JSON type throws
            // InvalidOperationException, and the catch below turns both into InvalidDataException.
            if (root.GetProperty("format").GetInt32() != 1 || root.GetProperty("compression").GetString() != "lzma")
                throw new InvalidDataException("Unknown payload format.");

            List<long> segments = root.GetProperty("segments").EnumerateArray()
                .Select(s => s.GetInt64()).ToList();
            List<PayloadFile> files = root.GetProperty("files").EnumerateArray()
                .Select(f => new PayloadFile(
                    f.GetProperty("path").GetString(),
                    f.GetProperty("size").GetInt64(),
                    f.GetProperty("sha256").GetString(),
                    f.GetProperty("segment").GetInt32(),
                    f.TryGetProperty("filter", out JsonElement filter) ? filter.GetString() ?? "" : ""))
                .ToList();
            // A missing or null "filter" has already become "", so only "" and "x86" get through.
            if (files.Any(f => f.Filter is not "" and not "x86"))
                throw new InvalidDataException("Unknown filter in the payload.");

            string lzmaProperties = root.GetProperty("lzmaProperties").GetString() ?? "";
            // Bad base64 throws FormatException, which is caught below, and the decoded properties
            // must be exactly 5 bytes.
            if (Convert.FromBase64String(lzmaProperties).Length != 5)
                throw new InvalidDataException("Bad LZMA properties in the payload.");
            // Every segment length must be positive, and each file's segment must index into the
            // list. Files must also run in non-decreasing segment order: [0, 0, 1] passes and [1,
            // 0] fails.
            if (segments.Count == 0 || segments.Any(s => s <= 0)
                || files.Any(f => f.Segment < 0 || f.Segment >= segments.Count)
                || files.Zip(files.Skip(1)).Any(p => p.Second.Segment < p.First.Segment))
                throw new InvalidDataException("The payload's segments don't add up.");

            foreach (PayloadFile file in files) CheckPath(file.Path);
            // Paths are compared without regard to case, so "a/B.dll" and "A/b.dll" count as the
            // same file and the manifest is rejected.
            if (files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Count)
                throw new InvalidDataException("The payload lists a file twice.");

            // The engines list is optional, and an empty list stands in when it is absent.
            List<EngineOffer> engines = root.TryGetProperty("engines", out JsonElement engineList)
                ? engineList.EnumerateArray().Select(e => new EngineOffer(
                    e.GetProperty("id").GetString(),
                    e.GetProperty("markerFolders").EnumerateArray().Select(m => m.GetString()).ToList(),
                    e.GetProperty("downloadSize").GetInt64(),
                    e.GetProperty("installedSize").GetInt64(),
                    e.GetProperty("suggested").GetBoolean()))
                  .ToList()
                : [];
            ProgramSignature signature = null;
            if (root.TryGetProperty("programSignature", out JsonElement sig))
            {
                signature = new ProgramSignature(sig.GetProperty("offset").GetInt64(), sig.GetProperty("size").GetInt32());
                // This checks only that the values are positive; whether the signature fits the
                // program is checked when the program is copied.
                if (signature.Offset <= 0 || signature.Size <= 0)
                    throw new InvalidDataException("Bad program signature in the payload.");
            }
            return new PayloadManifest(
                root.GetProperty("version").GetString(),
                files,
                root.GetProperty("compressedSha256").GetString(),
                engines,
                root.TryGetProperty("engineMarker", out JsonElement marker) ? marker.GetString() ?? "" : "",
                segments,
                lzmaProperties,
                signature);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException
                                       or NullReferenceException or FormatException)
        {
            // InvalidDataException thrown inside the try is not in the filter, so it passes
            // through with its own message.
            throw new InvalidDataException("The payload manifest can't be read.", ex);
        }
    }

    /// **Relative, no `..`, no rooted parts, no drives.** A payload that doesn't honour
    /// this must not be able to write outside of the install folder.
    public static void CheckPath(string path)
    {
        // "bin//x.dll" yields an empty part and is rejected. "C:x" is not rooted but fails the
        // colon test.
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Contains(':')
            || path.Split('\\', '/').Any(part => part is "" or "." or ".."))
            throw new InvalidDataException("Bad path in the payload: " + path);
    }

    /// <summary>
    /// Gives lowercase hex because the manifest's checksums are compared to it with a
    /// case-sensitive !=.
    /// </summary>
    public static string Hex(byte[] hash) => Convert.ToHexString(hash).ToLowerInvariant();
}
