using System.Collections.Generic;

namespace Pelritor.Engines.Vector.Tracing;

/// <summary>One layer of the answer: every shape of one colour.</summary>
internal sealed record TracedLayer(int Color, List<TracedPath> Paths);
