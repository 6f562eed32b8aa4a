/*
 * Immutable records passed around by the connect services. The message, shared-file metadata and
 * storage-usage records fix their JSON property names for serialization, while SharedFileItem and
 * PairedDevice carry no such attributes. SharedFileItem converts to SharedFileMetadata, which
 * drops its disk name and disk path.
 */
using System;
using System.Text.Json.Serialization;

namespace Pelritor.App.Services.Connect;

public sealed record ConnectMessage(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("from")] string From,
    [property: JsonPropertyName("timestamp")] long Timestamp);

public sealed record SharedFileItem(
    string Id,
    string Name,
    string RelativePath,
    long Size,
    string Sender,
    string MimeType,
    long CreatedAt,
    string DiskName,
    string DiskPath)
{
    /// <summary>
    /// Copies the fields in constructor order and derives Icon from Name through
    /// FileExecutionSafety.GetSafeIconKind. DiskName and DiskPath are not carried over.
    /// </summary>
    public SharedFileMetadata ToMetadata()
    {
        return new SharedFileMetadata(
            Id,
            Name,
            RelativePath,
            Size,
            Sender,
            MimeType,
            CreatedAt,
            FileExecutionSafety.GetSafeIconKind(Name));
    }
}

/// <summary>
/// Icon is serialized under "icon", and ToMetadata fills it from the file name.
/// </summary>
public sealed record SharedFileMetadata(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("relativePath")] string RelativePath,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sender")] string Sender,
    [property: JsonPropertyName("mimeType")] string MimeType,
    [property: JsonPropertyName("createdAt")] long CreatedAt,
    [property: JsonPropertyName("icon")] string Icon);

/// <summary>
/// Holds the four values only and does not check Used against Limit or Files against MaxFiles.
/// </summary>
public sealed record StorageUsage(
    [property: JsonPropertyName("used")] long Used,
    [property: JsonPropertyName("limit")] long Limit,
    [property: JsonPropertyName("files")] int Files,
    [property: JsonPropertyName("maxFiles")] int MaxFiles);

public sealed record PairedDevice(
    string Id,
    string Token,
    string Name,
    string UserAgent,
    DateTime PairedAt,
    DateTime LastSeen);
