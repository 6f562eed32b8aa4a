using SkiaSharp;

namespace Pelritor.Engines.Infrastructure;

/// <summary>Memory the engines keep between jobs, given back when the queue has gone quiet.</summary>
public static class EngineCaches
{
    public static void Release()
    {
        SKGraphics.PurgeAllCaches();
    }
}
