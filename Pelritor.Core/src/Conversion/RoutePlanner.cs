/*
 * Plans conversion routes over a graph whose nodes are lowercase format ids and whose edges come
 * from all converters, each weighted by its own cost plus an optional per-converter penalty. Plan
 * tests mode flags in a fixed order (metadata, OCR, translation, upscaling, then frame,
 * motion-photo, live-photo and caption edges) and lets the first one set decide the plan. With no
 * mode, a same-format request takes the cheapest plain self-edge and anything else runs a
 * cheapest-path search capped at MaxSteps hops. PlanThrough, the OCR and translation helpers and
 * the upscale branch call Plan again for their plain legs.
 */
using Pelritor.Core.Formats;

namespace Pelritor.Core.Conversion;

/// <summary>
/// Finds the cheapest chain of converter edges leading from one format to another.
/// </summary>
public sealed class RoutePlanner
{
    /// <summary>
    /// Hop limit of the plain search only; routes that add legs before or after a plain route, such
    /// as OCR, can be longer.
    /// </summary>
    public const int MaxSteps = 3;

    /// <summary>
    /// Edges keyed by lowercase source format, each kept with its converter and effective cost so
    /// penalties are applied once.
    /// </summary>
    private readonly Dictionary<string, List<(IConverter Converter, ConversionEdge Edge, int Cost)>> _edgesFrom;

    /// <summary>
    /// Both ends of every edge are lowercased to match Plan's lowercased arguments. A null
    /// priorityPenalty adds nothing; otherwise, e.g., an edge of cost 2 from a converter penalised
    /// 5 is weighed as 7.
    /// </summary>
    public RoutePlanner(IEnumerable<IConverter> converters, Func<IConverter, int>? priorityPenalty = null)
    {
        var penalty = priorityPenalty ?? (_ => 0);
        _edgesFrom = converters
            .SelectMany(c => c.Edges.Select(e => (
                Converter: c,
                Edge: e with { From = e.From.ToLowerInvariant(), To = e.To.ToLowerInvariant() },
                Cost: e.Cost + penalty(c))))
            .GroupBy(e => e.Edge.From)
            .ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>
    /// Returns the cheapest route or null. Shaping never selects a mode; it only bars edges marked
    /// Unshaped from plain search legs.
    /// </summary>
    public Route? Plan(string from, string to, bool frames = false, bool shaping = false,
        bool motionPhoto = false, bool livePhoto = false, bool ocr = false, bool caption = false,
        bool translate = false, bool metadata = false, bool upscale = false)
    {
        from = from.ToLowerInvariant();
        to = to.ToLowerInvariant();

        if (metadata)
        {
            // Metadata is written only in place: differing formats give null without searching.
            var tagger = from == to
                ? EdgesFrom(from)
                    .Where(e => e.Edge.To == to && e.Edge.Metadata)
                    .OrderBy(e => e.Cost)
                    .FirstOrDefault()
                : default;
            // FirstOrDefault on no match yields a default tuple whose Converter is null, which is
            // how each lookup here detects failure.
            if (tagger.Converter is not null)
                return new Route([new RouteStep(tagger.Converter, from, to,
                    false, false, false, false, false, false, true, false)], tagger.Cost);
            return null;
        }

        if (ocr)
            return PlanWithOcr(from, to, shaping);

        if (translate)
            return PlanWithTranslate(from, to, shaping);

        if (upscale)
        {
            // A single converting-and-upscaling edge is preferred; otherwise a plain route to png
            // is followed by a png-sourced upscale edge, costs summed.
            var direct = EdgesFrom(from)
                .Where(e => e.Edge.To == to && e.Edge.Upscale)
                .OrderBy(e => e.Cost)
                .FirstOrDefault();
            if (direct.Converter is not null)
                return new Route([new RouteStep(direct.Converter, from, to,
                    false, false, false, false, false, false, false, true)], direct.Cost);

            // For a png source this is a png-to-png request, which needs a plain png self-edge.
            var toPng = Plan(from, "png", shaping: shaping);
            if (toPng is not null)
            {
                var upscaler = EdgesFrom("png")
                    .Where(e => e.Edge.To == to && e.Edge.Upscale)
                    .OrderBy(e => e.Cost)
                    .FirstOrDefault();
                if (upscaler.Converter is not null)
                    return new Route([.. toPng.Steps, new RouteStep(upscaler.Converter, "png", to,
                        false, false, false, false, false, false, false, true)], toPng.Cost + upscaler.Cost);
            }
            return null;
        }

        if (frames | motionPhoto | livePhoto | caption)
        {
            // Masking leaves one flag set, priority frames, motion photo, live photo, caption;
            // e.g. frames plus caption searches only FrameSequence edges and records only frames.
            motionPhoto &= !frames;
            livePhoto &= !frames && !motionPhoto;
            caption &= !frames && !motionPhoto && !livePhoto;
            var special = EdgesFrom(from)
                .Where(e => e.Edge.To == to && (frames ? e.Edge.FrameSequence
                    : motionPhoto ? e.Edge.MotionPhoto
                    : livePhoto ? e.Edge.LivePhoto
                    : caption && e.Edge.Caption))
                .OrderBy(e => e.Cost)
                .FirstOrDefault();
            // These modes use one direct edge; no plain leg is chained around it.
            if (special.Converter is not null)
                return new Route([new RouteStep(special.Converter, from, to,
                    frames, false, motionPhoto, livePhoto, caption, false, false, false)], special.Cost);
            return null;
        }

        // The search skips self-edges, so same-format requests take the cheapest self-edge
        // carrying no special marker here instead.
        if (from == to)
        {
            var same = EdgesFrom(from)
                .Where(e => e.Edge.To == to && !e.Edge.FrameSequence && !e.Edge.MotionPhoto
                    && !e.Edge.LivePhoto && !e.Edge.Ocr && !e.Edge.Caption && !e.Edge.Translate
                    && !e.Edge.Metadata && !e.Edge.Upscale)
                .OrderBy(e => e.Cost)
                .FirstOrDefault();
            if (same.Converter is not null)
                return new Route([new RouteStep(same.Converter, from, to,
                    false, false, false, false, false, false, false, false)], same.Cost);
            return null;
        }

        // Image status is judged once on the original source and applied to every hop of the
        // search.
        var sourceIsImage = FormatRegistry.FindById(from)?.Category == FormatCategory.Image;
        // costs holds the best known total per format, previous the last step of that best route,
        // depths its hop count.
        var costs = new Dictionary<string, int> { [from] = 0 };
        var previous = new Dictionary<string, (string From, RouteStep Step)>();
        var depths = new Dictionary<string, int> { [from] = 0 };
        var queue = new PriorityQueue<string, int>();
        queue.Enqueue(from, 0);

        while (queue.TryDequeue(out var current, out var reached))
        {
            // The queue may still hold dearer entries for a format whose cost fell later; they are
            // dropped here.
            if (reached > costs[current])
                continue;
            // With non-negative effective costs the target's cost cannot drop after it is
            // dequeued, so the search stops.
            if (current == to)
                break;
            // Formats reached in MaxSteps hops stay reachable but are not expanded.
            if (depths[current] >= MaxSteps)
                continue;

            foreach (var (converter, edge, edgeCost) in EdgesFrom(current))
            {
                if (edge.To == edge.From || edge.FrameSequence || edge.MotionPhoto || edge.LivePhoto
                    || edge.Ocr || edge.Translate || edge.Caption || edge.Upscale)
                    continue;
                // Sources restricts an edge to routes starting from a listed format, wherever in
                // the route the edge falls.
                if (edge.ImageSourcesOnly && !sourceIsImage)
                    continue;
                if ((edge.NotForImageSources && sourceIsImage) || (edge.Unshaped && shaping))
                    continue;
                if (edge.Sources is { } sources && !sources.Contains(from))
                    continue;
                // A DirectOnly edge must be the whole route, source straight to target.
                if (edge.DirectOnly && (current != from || edge.To != to))
                    continue;

                var total = reached + edgeCost;
                // Only a strictly cheaper total wins, so equal-cost ties keep the first found.
                // Example: A→C cost 6, A→B 2, B→C 3: C is recorded at 6, lowered to 5 via B, and
                // the stale 6 entry is skipped.
                if (costs.TryGetValue(edge.To, out var known) && known <= total)
                    continue;

                costs[edge.To] = total;
                depths[edge.To] = depths[current] + 1;
                previous[edge.To] = (current, new RouteStep(converter, edge.From, edge.To,
                    false, edge.Unshaped, false, false, false, false, false, false));
                queue.Enqueue(edge.To, total);
            }
        }

        if (!previous.ContainsKey(to))
            return null;

        var steps = new List<RouteStep>();
        // from equal to to returned earlier, so at least one step is collected before reversing
        // into travel order.
        for (var node = to; node != from; node = previous[node].From)
            steps.Add(previous[node].Step);
        steps.Reverse();
        return new Route(steps, costs[to]);
    }

    /// <summary>
    /// Plans with shaping off, so Unshaped edges count.
    /// </summary>
    public bool CanConvert(string from, string to, bool frames = false, bool motionPhoto = false,
        bool livePhoto = false, bool ocr = false, bool caption = false, bool translate = false,
        bool metadata = false, bool upscale = false) =>
        Plan(from, to, frames, false, motionPhoto, livePhoto, ocr, caption, translate, metadata, upscale) is not null;

    /// <summary>
    /// True only if the converter with this id declared at least one edge.
    /// </summary>
    public bool Includes(string converterId) =>
        _edgesFrom.Values.Any(edges => edges.Any(e => e.Converter.Id == converterId));

    /// <summary>
    /// Pins the first hop to the cheapest plain edge from→through passing the search's filters,
    /// with DirectOnly allowed only when through is the target, then plans the rest without
    /// metadata.
    /// </summary>
    public Route? PlanThrough(string from, string through, string to, bool frames = false,
        bool shaping = false, bool motionPhoto = false, bool livePhoto = false, bool ocr = false,
        bool caption = false, bool translate = false, bool upscale = false)
    {
        from = from.ToLowerInvariant();
        through = through.ToLowerInvariant();
        to = to.ToLowerInvariant();

        var sourceIsImage = FormatRegistry.FindById(from)?.Category == FormatCategory.Image;
        var first = EdgesFrom(from)
            .Where(e => e.Edge.To == through && e.Edge.To != from
                && !e.Edge.FrameSequence && !e.Edge.MotionPhoto && !e.Edge.LivePhoto && !e.Edge.Ocr
                && !e.Edge.Caption && !e.Edge.Translate && !e.Edge.Metadata && !e.Edge.Upscale
                && !(e.Edge.ImageSourcesOnly && !sourceIsImage)
                && !(e.Edge.NotForImageSources && sourceIsImage)
                && !(e.Edge.Unshaped && shaping)
                && !(e.Edge.Sources is { } sources && !sources.Contains(from))
                && !(e.Edge.DirectOnly && through != to))
            .OrderBy(e => e.Cost)
            .FirstOrDefault();
        if (first.Converter is null)
            return null;

        var firstStep = new RouteStep(first.Converter, from, through,
            false, false, false, false, false, false, false, false);
        // If through equals to but a mode flag is set, Plan still runs, so e.g. frames then needs
        // a frames self-edge on to.
        if (through == to && !(frames | motionPhoto | livePhoto | ocr | caption | translate | upscale))
            return new Route([firstStep], first.Cost);

        // Plan judges image-source filters against through, not the original format.
        var rest = Plan(through, to, frames, shaping, motionPhoto, livePhoto, ocr, caption, translate, false, upscale);
        return rest is null ? null : new Route([firstStep, .. rest.Steps], first.Cost + rest.Cost);
    }

    /// <summary>
    /// Tries a direct translating edge, then for the four listed formats translation into epub,
    /// then an in-place translating edge; plain legs follow, costs summed.
    /// </summary>
    private Route? PlanWithTranslate(string from, string to, bool shaping)
    {
        var direct = EdgesFrom(from)
            .Where(e => e.Edge.To == to && e.Edge.Translate)
            .OrderBy(e => e.Cost)
            .FirstOrDefault();
        if (direct.Converter is not null)
            return new Route([new RouteStep(direct.Converter, from, to,
                false, false, false, false, false, true, false, false)], direct.Cost);

        // These formats never reach the in-place attempt: without a translating edge to epub they
        // get null.
        if (from is "azw3" or "mobi" or "azw" or "prc")
        {
            var toEpub = EdgesFrom(from)
                .Where(e => e.Edge.To == "epub" && e.Edge.Translate)
                .OrderBy(e => e.Cost)
                .FirstOrDefault();
            if (toEpub.Converter is null)
                return null;

            var translated = new RouteStep(toEpub.Converter, from, "epub",
                false, false, false, false, false, true, false, false);
            if (to == "epub")
                return new Route([translated], toEpub.Cost);

            var rest = Plan("epub", to, shaping: shaping);
            if (rest is null)
                return null;
            return new Route([translated, .. rest.Steps], toEpub.Cost + rest.Cost);
        }

        var inPlace = EdgesFrom(from)
            .Where(e => e.Edge.To == from && e.Edge.Translate)
            .OrderBy(e => e.Cost)
            .FirstOrDefault();
        if (inPlace.Converter is not null)
        {
            var translated = new RouteStep(inPlace.Converter, from, from,
                false, false, false, false, false, true, false, false);
            // When to equals from this needs a plain self-edge, or the whole plan is null.
            var rest = Plan(from, to, shaping: shaping);
            if (rest is not null)
                return new Route([translated, .. rest.Steps], inPlace.Cost + rest.Cost);
        }
        return null;
    }

    /// <summary>
    /// A source without its own OCR edge is accepted only if the registry lists it as an image,
    /// routed first to png; recognition yields pdf, then a plain route follows unless pdf is the
    /// target.
    /// </summary>
    private Route? PlanWithOcr(string from, string to, bool shaping)
    {
        var steps = new List<RouteStep>();
        var cost = 0;
        var current = from;

        if (OcrEdge(from).Converter is null)
        {
            if (FormatRegistry.FindById(from)?.Category != FormatCategory.Image)
                return null;
            var toPng = Plan(from, "png", shaping: shaping);
            if (toPng is null)
                return null;
            steps.AddRange(toPng.Steps);
            cost += toPng.Cost;
            current = "png";
        }

        var recognizer = OcrEdge(current);
        if (recognizer.Converter is null)
            return null;
        steps.Add(new RouteStep(recognizer.Converter, current, "pdf",
            false, false, false, false, false, false, false, false));
        cost += recognizer.Cost;

        if (to != "pdf")
        {
            var rest = Plan("pdf", to, shaping: shaping);
            if (rest is null)
                return null;
            steps.AddRange(rest.Steps);
            cost += rest.Cost;
        }
        return new Route(steps, cost);
    }

    /// <summary>
    /// Cheapest Ocr-marked edge outputting pdf; Converter is null when none exists.
    /// </summary>
    private (IConverter Converter, ConversionEdge Edge, int Cost) OcrEdge(string from) =>
        EdgesFrom(from)
            .Where(e => e.Edge.Ocr && e.Edge.To == "pdf")
            .OrderBy(e => e.Cost)
            .FirstOrDefault();

    /// <summary>
    /// Unknown formats give an empty list so callers chain LINQ without null checks.
    /// </summary>
    private IReadOnlyList<(IConverter Converter, ConversionEdge Edge, int Cost)> EdgesFrom(string format)
    {
        if (!_edgesFrom.TryGetValue(format, out var edges))
            return new List<(IConverter Converter, ConversionEdge Edge, int Cost)>();
        return edges;
    }
}
