using System.Text.Json;
using Pelritor.Core;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Media;

/// <summary>Cover art for the encoder: a metadata file, and an attached picture with its MIME type.</summary>
internal sealed record CoverExtras(string? MetadataFile, string? AttachmentFile, string? AttachmentMime);
