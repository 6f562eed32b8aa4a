namespace Pelritor.Engines.Metadata;

/// <summary>Thrown when the metadata write is refused. Surfaces as a refused
/// conversion.</summary>
public sealed class MetadataRefusedException : IOException
{
    public MetadataRefusedException(string message) : base(message) { }
}

/// <summary>Thrown when the metadata is too large to write. Surfaces as a
/// refused conversion.</summary>
public sealed class MetadataTooLargeException : IOException
{
    public MetadataTooLargeException(string message) : base(message) { }
}
