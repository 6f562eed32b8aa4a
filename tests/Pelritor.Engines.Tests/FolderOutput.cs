using Pelritor.Core.Conversion;

namespace Pelritor.Engines.Tests;

/// <summary>Outputs beside each other in one folder, named after the source with the suffix asked for.</summary>
internal sealed class FolderOutput(string folder, string name) : IOutputAllocator
{
    public string? Allocate(string extension, string? suffix = null) =>
        Path.Combine(folder, name + suffix + (extension.Length > 0 ? "." + extension : ""));
}
