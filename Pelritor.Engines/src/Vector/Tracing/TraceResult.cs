using System.Collections.Generic;

namespace Pelritor.Engines.Vector.Tracing;

/// <summary>
/// What a trace found: the size of the traced image and its layers.
/// </summary>
internal sealed record TraceResult(int Width, int Height, List<TracedLayer> Layers);
