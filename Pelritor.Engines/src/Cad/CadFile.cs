using ACadSharp;
using ACadSharp.IO;
using Pelritor.Core.Presets;

namespace Pelritor.Engines.Cad;

/// <summary>
/// Saves a drawing. The text is first put under the code page it will be written in.
/// </summary>
internal static class CadFile
{
    public static void Write(CadDocument document, string path, string format, CadVersion version)
    {
        if (!format.Equals("dxf", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"CAD drawings are written as DXF, not {format}.");

        // R14 is the one version the presets offer, and the layout the writer uses.
        _ = version;
        CadCodePages.Prepare(document);
        DxfWriter.Write(path, document);
    }
}
