/*
 * Runs a file along the route the app itself would choose. Every registered converter is built for
 * the given folder, and the planner picks a path from the source format to the preset's target.
 * Each step must give exactly one output, which becomes the next step's input, and the last output
 * is returned.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Pelritor.Core.Conversion;
using Pelritor.Core.Presets;
using Pelritor.Engines.Infrastructure;

namespace Pelritor.Engines.Tests;

/// <summary>A file converted as the program converts it: along the route the planner finds among every registered converter.</summary>
internal static class PlannedRoute
{
    public static async Task<string> ConvertAsync(string input, string from, Preset preset, string folder, bool ocr = false)
    {
        var converters = EngineRegistry.CreateAll(new EngineEnvironment(folder), NullLoggerFactory.Instance);
        var route = new RoutePlanner(converters).Plan(from, preset.TargetFormat, ocr: ocr);
        Assert.NotNull(route);
        foreach (var step in route.Steps)
            input = Assert.Single(await step.Converter.ConvertAsync(new ConversionStep(input, step.From, step.To, preset,
                new FolderOutput(folder, Path.GetFileNameWithoutExtension(input) + "-" + step.To), folder), null, CancellationToken.None));
        return input;
    }
}
