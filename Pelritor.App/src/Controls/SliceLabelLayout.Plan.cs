/*
 * Chooses, for every slice of a ring menu, what label it shows and where: a whole or shortened
 * name, with or without an icon or caption, level, turned along or across the ring, or bent onto
 * the arc. PlanRing lays out all slices at every allowed direction and name size, scores each
 * whole layout as one tuple and keeps the lowest, and PlanRingToFit repeats that while stepping
 * the label scale down. Each slice falls through a cascade of fitters (FitText, FitShortened,
 * FitIconAndText) that split the name into break units, try one to three lines and hand each
 * candidate block to Place or an icon fitter to test against the slice's safe zone. Text sizes and
 * glyph advances are cached on the instance and shared by all these steps.
 */
using System.Globalization;
using System.Text;
using Avalonia;
using Avalonia.Media;
using Pelritor.Core.Presets;

namespace Pelritor.App.Controls;

internal sealed partial class SliceLabelLayout
{
    /// <summary>
    /// Scales the base size by both factors, then clamps it at the minimum: a label scale of 1 at
    /// scale 0.7 gives 9.1, which is raised to 10.
    /// </summary>
    internal static double NameSizeFor(double labelScale, double scale) => Math.Max(MinNameSize, NameSize * labelScale * scale);

    /// <summary>
    /// Takes the caption share of the name size and rounds it to the nearest half point: 13 gives
    /// 10.4, doubled 20.8, rounded 21, halved to 10.5.
    /// </summary>
    internal static double CaptionSizeFor(double nameSize) => Math.Round(nameSize * CaptionShare * 2) / 2;

    // Every step the ring will take, largest first.
    internal static IReadOnlyList<double> SizesFor(double nameSize, double scale)
    {
        // The requested size always comes first, even when it is off the half-point grid or
        // already at the floor.
        List<double> sizes = [nameSize];
        double floor = Math.Max(MinNameSize, MinStepNameSize * scale);
        // The first step is the highest half point strictly below nameSize: 13 gives ceil(26 - 1)
        // × 0.5 = 12.5, and 12.3 gives 12, so with a floor of 10 the list for 13 is 13, 12.5, 12,
        // … 10.
        double first = Math.Ceiling(nameSize / SizeStep - 1) * SizeStep;
        // The tolerance keeps a step equal to the floor in the list; when nameSize is already at
        // or under the floor the loop adds nothing.
        for (double size = first; size >= floor - 1e-9; size -= SizeStep)
            sizes.Add(size);
        return sizes;
    }

    // The share of the letters a shortened name must keep, and never fewer than up to two letters past its last space.
    internal static int MinKept(string name)
    {
        // Counts text elements of the trimmed name, spaces included, so the result is a prefix
        // length in the same units FitShortened and FitIconAndText cut by.
        List<string> elements = TextElements(name.Trim());
        // Needed is 60% of the non-space elements, rounded up and at least one.
        int needed = Math.Max(1, (int)Math.Ceiling(MinKeptShare * elements.Count(e => !string.IsNullOrWhiteSpace(e))));
        int ringLines = elements.FindLastIndex(string.IsNullOrWhiteSpace) + 1;
        // Durable reaches two elements past the last space, capped at the name's length; a name
        // without a space has none.
        int durable = ringLines > 0 ? Math.Min(elements.Count, ringLines + 2) : 0;
        int words = 0;
        // Walks to the needed-th letter and keeps up to there or to durable, whichever is longer.
        // For "Open File": 8 letters, needed ceil(4.8) = 5, reached at 'F' (index 5), durable 4 +
        // 1 + 2 = 7, so "Open Fi" must stay.
        for (int i = 0; i < elements.Count; i++)
            if (!string.IsNullOrWhiteSpace(elements[i]) && ++words == needed)
                return Math.Max(i + 1, durable);

        // Reached only when the name has no letters at all.
        return elements.Count;
    }

    /// Shrinks the labels a step at a time, down to the normal scale, until every slice keeps its whole label.
    internal IReadOnlyList<SliceLabel> PlanRingToFit(IReadOnlyList<SliceLabelInput> slices, double labelScale, double scale, bool showCaptions)
    {
        // Scales above 1 step down no lower than 1; a scale of 1 or less is its own floor, so one
        // pass is made.
        double floor = Math.Min(labelScale, 1);
        double scaleOfLabels = labelScale;
        while (true)
        {
            // Every pass plans as a ring, with the ring's choice of directions and a step floor
            // computed with the scale capped at 1.
            IReadOnlyList<SliceLabel> labels = PlanRing(slices, Math.Max(scaleOfLabels, floor), scale, showCaptions, ring: true);
            // Stops at the first scale where every slice is intact, or at the floor whatever the
            // result: starting at 1.2 it tries 1.2, 1.15, 1.1, 1.05 and 1.
            if (scaleOfLabels <= floor + 1e-9 || labels.Select((label, i) => Intact(label, slices[i])).All(f => f))
                return labels;
            // Rounding to two places keeps the scale on the 0.05 grid despite floating-point
            // subtraction, so the floor test is met exactly.
            scaleOfLabels = Math.Round(scaleOfLabels - 0.05, 2);
        }
    }

    /// <summary>
    /// A slice with neither name nor icon needs nothing; otherwise an icon-only label counts as
    /// intact, a text label only when its whole name fits, and an Empty label never does.
    /// </summary>
    internal static bool Intact(SliceLabel label, SliceLabelInput slice) =>
        !(slice.Name.Length > 0 || slice.IconKey is not null) || label.Kind == SliceLabelKind.Icon || (label.Kind != SliceLabelKind.Empty && label.NameWhole);

    /// <summary>
    /// A caption that repeats the name, ignoring case, is treated as absent.
    /// </summary>
    internal static string? CaptionOf(SliceLabelInput s) =>
        string.IsNullOrEmpty(s.Caption) || string.Equals(s.Caption, s.Name, StringComparison.OrdinalIgnoreCase) ? null : s.Caption;

    internal static bool CaptionRequired(SliceLabelInput s) => s.NeedsCaption && CaptionOf(s) is not null;

    /// <summary>
    /// Returns one label per slice in slice order; the local functions below close over slices,
    /// zones, sizes, k and showCaptions, and read alone and at only after those are set.
    /// </summary>
    internal IReadOnlyList<SliceLabel> PlanRing(
        IReadOnlyList<SliceLabelInput> slices,
        double labelScale,
        double scale,
        bool showCaptions,
        bool ring = false)
    {
        double baseSize = NameSizeFor(labelScale, scale);
        // On a ring the scale given to SizesFor is capped at 1, so the step floor stays at the
        // minimum name size even on an enlarged ring.
        IReadOnlyList<double> sizes = SizesFor(baseSize, ring ? Math.Min(scale, 1) : scale);
        // k scales icons the way the name is scaled, without the name's minimum-size clamp.
        double k = labelScale * scale;
        // One zone per slice, index for index, shared by every fitter below.
        SafeZone[] zones = [.. slices.Select(s => SafeZone.Of(s.Shape, scale))];

        // Whether the ring counts as wide is decided from the first slice's zone alone, and it
        // sets the order directions are tried in.
        bool wide = zones.Length > 0 && IsWide(zones[0]);
        // Hangul, Han and kana keep a ring's text level.
        bool korean = slices.Any(s => s.Direction == LabelDirection.Ring && s.Name.Any(c => DonutMenu.IsHanOrKana(c) || c is >= '\uAC00' and <= '\uD7A3'));
        // Off the ring only level text is planned, though a slice with its own fixed direction
        // still gets it through WayOf; the order matters because the direction index is compared
        // in the score ahead of size.
        LabelDirection[] wheelText = !ring || korean
            ? [LabelDirection.Plane]
            : wide ? [LabelDirection.Across, LabelDirection.Plane, LabelDirection.Along] : [LabelDirection.Plane, LabelDirection.Along, LabelDirection.Across];
        // All ring-direction slices share one answer: if any of their names cannot bend, none is
        // bent. With no such slices the answer is true.
        bool ringBends = slices.Where(s => s.Direction == LabelDirection.Ring && s.Name.Length > 0).All(s => CanBend(s.Name));

        // Every direction *and every size* is weighed, and the whole ring is one plan.
        Pick[]? best = null;
        (int, int, int, int, int, int, int, double, int, int, int, int) bestScore = default;
        (double Size, LabelDirection Way) at = default;
        // Sizes run largest first and a later plan must score strictly lower to win, so on a full
        // tie the earlier direction and larger size stay.
        for (int i = 0; i < wheelText.Length; i++)
            foreach (double size in sizes)
            {
                // Each size and direction is laid out twice, with icons over the names and with
                // icons before them.
                Pick[] head = LayOut(size, wheelText[i], IconPlacement.Above);
                Pick[] beside = LayOut(size, wheelText[i], IconPlacement.Before);
                // Score chooses between the two; a tie keeps the icons-above layout.
                Pick[] runs = Score(beside).CompareTo(Score(head)) < 0 ? beside : head;
                // Set to 1 only when the chosen layout puts icons before names and has at least
                // one such pair.
                int everything = runs == beside && Output(beside) > 0 ? 1 : 0;
                int output = showCaptions ? runs.Where(CaptionDropped).Count() : 0;
                // Totals the characters still shown by stub labels, ellipsis excluded; stored
                // negated, so more kept text scores better.
                int gone = runs.Where(p => p.Stub).Sum(p => p.Label?.Text?.Lines.Sum(l => l.TrimEnd('…').Length) ?? 0);
                int chopped = runs.Count(p => p.Shortened);
                // Compared left to right: last resorts, lost required captions, stubs and
                // near-whole cuts, then kept stub text. On a ring the count of cut names comes
                // before direction and size and icons-before only breaks the final tie; off the
                // ring icons-before is weighed ahead of direction and size and cut names only
                // after size. Then dropped icons and dropped captions.
                var score = (LastResort: runs.Count(p => p.LastResort), Needed: runs.Count(p => p.NeededLost), Stubs: runs.Count(p => p.Stub || p.Nearly),
                            Loss: -gone, Smaller: ring ? chopped : 0, Chopped: ring ? 0 : everything, Direction: i, Size: -size, Shorter: ring ? 0 : chopped,
                            GaveUpNamed: runs.Count(p => p.IconGivenUp), Words: output, Bigger: ring ? everything : 0);
                if (best is null || score.CompareTo(bestScore) < 0)
                    (best, bestScore, at) = (runs, score, (size, wheelText[i]));
            }

        // With no slices no plan is scored and the result is empty.
        SliceLabel?[] result = [.. (best ?? []).Select(p => p.Label)];

        // Slices with the same name and icon read alike: once one of them had to go without its icon, the others do too.
        foreach (var group in Enumerable.Range(0, slices.Count).Where(i => slices[i].Name.Length > 0 && slices[i].IconKey is not null)
            .GroupBy(i => (slices[i].Name, slices[i].Show), NameComparer).Where(g => g.Count() > 1))
        {
            // Only groups where some member ended as text alone are changed.
            if (!group.Any(i => result[i]?.Kind == SliceLabelKind.Text))
                continue;
            // Each pair in such a group is redone as text at the winning size and direction,
            // keeping a required caption if it can, and keeps its pair label only when neither
            // text try fits.
            foreach (int i in group.Where(i => result[i]?.Kind == SliceLabelKind.IconAndText))
                result[i] = TextAt(i, at.Size, at.Way, true) ?? TextAt(i, at.Size, at.Way, false) ?? result[i];
        }

        // A slice left without a label shows its icon alone, no bigger than the icons beside the names.
        List<int> alone = [.. Enumerable.Range(0, slices.Count).Where(i => result[i] is null && slices[i].IconKey is not null)];
        // These are slices whose pick left no label but which have an icon: icon-only slices,
        // nameless ones and picks that gave up.
        if (alone.Count > 0)
        {
            // The largest icon among pair labels sets the ceiling; 0 when no pair was placed.
            double wordIcon = result.Where(r => r?.Kind == SliceLabelKind.IconAndText).Select(r => r!.IconSize).DefaultIfEmpty(0).Max();
            // That size is taken outright when every lone icon can be anchored at it.
            double drawn = wordIcon > 0 && Reachable(wordIcon) ? wordIcon : 0;
            // Otherwise sizes step from 28 down by 2 to 16, each times k, skipping any above the
            // pair icons, and the first one every lone icon reaches wins. With k 1 and pair icons
            // at 20 out of reach, it tests 20, 18 and 16.
            for (double size = IconAloneMax; drawn == 0 && size >= IconAloneMin - 1e-9; size -= IconStep)
                if (wordIcon == 0 || size * k <= wordIcon)
                    if (Reachable(size * k))
                        drawn = size * k;

            // drawn is nonzero only after Reachable found an anchor for every lone slice, which
            // the Value access relies on; with no size, each lone slice gets its name cut as far
            // as needed, down to a bare ellipsis, at the smallest size and first direction, or
            // stays empty.
            foreach (int i in alone)
                result[i] = drawn > 0
                    ? new SliceLabel(SliceLabelKind.Icon, null, slices[i].IconKey, Anchored(i, drawn)!.Value, drawn, zones[i])
                    : ShortenedAt(i, sizes[^1], wheelText[0], 0) ?? SliceLabel.Empty;
        }

        // Every label, empty ones included, gets its name size and icon scale filled in.
        return [.. result.Select(Finished)];

        // Ring slices take the shared bend answer; slices with a fixed direction get null, so the
        // fitters test their own name.
        bool? BendsOf(int i) => slices[i].Direction != LabelDirection.Ring ? null : ringBends;

        LabelDirection WayOf(int i, LabelDirection way) => slices[i].Direction != LabelDirection.Ring ? slices[i].Direction : way;

        // Icons with text shrink with the name but not below the caption share: with base 13, a
        // name at 10 gives 20 × k × max(0.8, 0.77) = 16k.
        double IconSizeFor(double size) => IconWithText * k * Math.Max(CaptionShare, size / baseSize);

        SliceLabel? IconAndTextAt(int i, double size, bool shorten, LabelDirection way, IconPlacement placement)
        {
            SliceLabelInput slice = slices[i];
            double iconSize = IconSizeFor(size);
            // A caption is offered when the slice requires it or captions are on.
            string? caption = CaptionRequired(slice) || showCaptions ? CaptionOf(slice) : null;
            // A required caption that did not make it voids the pair; with shorten set, a whole
            // fit is refused too, so that call yields only a cut name.
            if (FitIconAndText(zones[i], slice.Name, caption, size, CaptionSizeFor(size), iconSize, k, shorten, WayOf(i, way), MinKept(slice.Name), BendsOf(i), placement, CaptionRequired(slice)) is not { } fit
                || (CaptionRequired(slice) && fit.Text.Caption is null) || (shorten && fit.Text.Whole))
                return null;
            return new SliceLabel(SliceLabelKind.IconAndText, fit.Text, slice.IconKey, fit.Icon, iconSize, zones[i]);
        }

        SliceLabel? TextAt(int i, double size, LabelDirection way, bool mustKeepNeeded)
        {
            SliceLabelInput slice = slices[i];
            string? caption = showCaptions || CaptionRequired(slice) ? CaptionOf(slice) : null;
            LabelText? text = FitText(zones[i], slice.Name, caption, size, CaptionSizeFor(size), true, WayOf(i, way), BendsOf(i), CaptionRequired(slice));
            // mustKeepNeeded rejects a fit that dropped a required caption; without it any fit of
            // the whole name is taken.
            if (text is null || mustKeepNeeded && CaptionRequired(slice) && text.Caption is null)
                return null;
            return new SliceLabel(SliceLabelKind.Text, text, null, default, 0, zones[i]);
        }

        SliceLabel? ShortenedAt(int i, double size, LabelDirection way, int minKept)
        {
            // Shortened text never carries a caption, and minKept bounds how many elements of the
            // trimmed name remain.
            LabelText? text = FitShortened(zones[i], slices[i].Name, size, true, WayOf(i, way), minKept, BendsOf(i));
            return text is null ? null : new SliceLabel(SliceLabelKind.Text, text, null, default, 0, zones[i]);
        }

        // The text alone reads better when it keeps a caption the icon cost, or sits on the middle where the pair does not.
        bool TextReadsBetter(int i, SliceLabel both, double size, LabelDirection way) =>
            TextAt(i, size, way, false) is { } text
            && (text.Text!.Caption is not null && both.Text!.Caption is null || OnMiddle(text) && !OnMiddle(both));

        // Counts non-space text elements, so combined characters count once.
        int Letters(string name) => TextElements(name).Count(e => !string.IsNullOrWhiteSpace(e));

        // Losing two letters or fewer, ellipsis not counted, marks a cut as nearly whole.
        bool LostLittle(int i, SliceLabel label) =>
            Letters(slices[i].Name.Trim()) - label.Text!.Lines.Sum(l => Letters(l.TrimEnd('…'))) <= 2;

        bool IsStub(int i, SliceLabel label)
        {
            int all = Letters(slices[i].Name.Trim());
            int kept = label.Text!.Lines.Sum(l => Letters(l.TrimEnd('…')));
            // On a ring any cut made at the one-element minimum is a stub; otherwise only when
            // fewer than four letters or under 40% remain, so keeping 5 of 14 letters (36%) is
            // one.
            return ring || kept < 4 || kept < 0.4 * all;
        }

        Pick TextPick(int i, double size, LabelDirection way, SliceLabelInput slice, bool needed, SliceLabel? nothing)
        {
            // Falls through whole with the required caption, whole without it, a cut keeping
            // MinKept, a cut keeping as little as one element and finally nothing, and the flags
            // record how far it fell.
            if (TextAt(i, size, way, true) is { } whole)
                return new(whole);
            // When no caption is required this call fits exactly like the first, so it succeeds
            // only when the required caption was what failed.
            if (TextAt(i, size, way, false) is { } uncaptioned)
                return new(uncaptioned, NeededLost: true);
            if (ShortenedAt(i, size, way, MinKept(slice.Name)) is { } cut)
                return new(cut, NeededLost: needed, Nearly: LostLittle(i, cut), Shortened: true);
            if (ShortenedAt(i, size, way, 1) is { } stub)
                return new(stub, NeededLost: needed, Shortened: true, Stub: IsStub(i, stub));
            return new(nothing, LastResort: true, NeededLost: needed);
        }

        Pick PickedFor(int i, double size, LabelDirection way, bool autoIcons, IconPlacement placement)
        {
            SliceLabelInput slice = slices[i];
            // A nameless slice yields null when it has an icon, so the lone-icon pass shows that
            // icon, and Empty otherwise.
            if (slice.Name.Length == 0)
                return slice.IconKey is not null ? new(null) : new(SliceLabel.Empty);

            // A slice with no icon is laid out as text whatever it asks for.
            LabelShow show = slice.IconKey is null && slice.Show != LabelShow.Text ? LabelShow.Text : slice.Show;
            bool needed = CaptionRequired(slice);
            switch (show)
            {
                case LabelShow.Icon:
                    return new(null);
                case LabelShow.Either:
                    // Either takes the pair only when autoIcons says every Either slice takes its
                    // icon at this size and direction.
                    if (autoIcons && IconAndTextAt(i, size, false, way, placement) is { } auto)
                        return new(auto);
                    return TextPick(i, size, way, slice, needed, null);
                case LabelShow.IconAndText:
                    if (IconAndTextAt(i, size, false, way, placement) is { } withIcon)
                        return new(withIcon);
                    // A required caption outranks the icon: if text alone keeps it, the icon is
                    // dropped and the pick flagged.
                    if (needed && TextAt(i, size, way, true) is { } captioned)
                        return new(captioned, IconGivenUp: true);
                    if (IconAndTextAt(i, size, true, way, placement) is { } cutWithIcon)
                        return new(cutWithIcon, NeededLost: needed, Nearly: LostLittle(i, cutWithIcon), Shortened: true);
                    // The null label lets the lone-icon pass show the icon by itself.
                    return new(null, LastResort: true, NeededLost: needed);
                default:
                    // Text and any other show value; a slice with an icon falls back to null so
                    // its icon can stand in, one without falls back to Empty.
                    return TextPick(i, size, way, slice, needed, slice.IconKey is null ? SliceLabel.Empty : null);
            }
        }

        Pick[] LayOut(double size, LabelDirection way, IconPlacement placement)
        {
            // Either slices decide together: icons are used for them only if each can take its
            // pair whole and none reads better as text alone, so one failure turns icons off for
            // all of them at this size and direction.
            bool autoIcons = Enumerable.Range(0, slices.Count)
                .All(i => slices[i].Show != LabelShow.Either || slices[i].IconKey is null || slices[i].Name.Length == 0
                    || IconAndTextAt(i, size, false, way, placement) is { } both && !TextReadsBetter(i, both, size, way));

            return [.. Enumerable.Range(0, slices.Count).Select(i => PickedFor(i, size, way, autoIcons, placement))];
        }

        // Used through the indexed Where overload, so i is the pick's slice index.
        bool CaptionDropped(Pick p, int i) => p.Label?.Text is { Caption: null } && CaptionOf(slices[i]) is not null;

        Point? Anchored(int i, double icon)
        {
            SafeZone zone = zones[i];
            double middle = (zone.Inner + zone.Outer) / 2;
            // Searches from the middle radius outward in half-unit steps, the inner side before
            // the outer at each distance, up to half the depth, and returns the first spot the
            // icon's reach fits in.
            for (double d = 0; d <= zone.Depth / 2; d += 0.5)
                foreach (double radius in d == 0 ? new[] { middle } : new[] { middle - d, middle + d })
                    if (zone.Contains(zone.At(radius), SliceLabel.IconReach(icon)))
                        return zone.At(radius);

            return null;
        }

        // One lone-icon size must suit every lone slice at once, so they all share it.
        bool Reachable(double icon) => alone.All(i => Anchored(i, icon) is not null);

        SliceLabel Finished(SliceLabel? label, int i)
        {
            // A label without text takes the winning size; when no plan won, at.Size is 0 and the
            // smallest step is used.
            double size = label?.Text?.Size ?? at.Size;
            if (size <= 0)
                size = sizes[^1];
            SliceLabel finished = label ?? SliceLabel.Empty with { Zone = zones[i] };
            // Scale is the icon relative to the base icon with text: at the smallest name, 16k /
            // 20 = 0.8k.
            return finished with { NameSize = size, Scale = IconSizeFor(size) / IconWithText };
        }
    }

    /// Lays the whole name out, with its caption when it fits: every direction the slice allows, the middle first, up to three lines.
    internal LabelText? FitText(SafeZone zone, string name, string? caption, double size, double captionSize, bool alongToo, LabelDirection direction = LabelDirection.Ring, bool? bends = null, bool captionNeeded = false)
    {
        List<(string Text, bool Spaced)> units = Units(name);
        // A name with only spaces has no units and never fits.
        if (units.Count == 0)
            return null;

        double comfortable = ComfortableWidth(zone);
        // Turn groups come from Tries; every middle, caption and line pass runs for one group
        // before the next group is tried.
        foreach (double[] turns in Tries(zone, name, alongToo, direction, bends))
            foreach (bool middleOnly in new[] { true, false })
                foreach (bool keep in caption is null ? [false] : new[] { true, false })
                {
                    // A caption the slice needs is not dropped while the middle is still being tried.
                    if (middleOnly && !keep && captionNeeded && caption is not null)
                        continue;
                    // Fewer lines come first within each pass, so the first fit is the one with
                    // fewest lines for that pass.
                    foreach (bool empties in new[] { true, false })
                        for (int lines = 1; lines <= Math.Min(MaxLines, units.Count); lines++)
                        {
                            var fillLevels = Split(units, lines, size);
                            // A split is uneven when any line is wider than the comfortable width.
                            bool uneven = fillLevels.Any(l => SizeOf(l, _fonts.Bold, size).Width > comfortable);
                            foreach (double along in turns)
                            {
                                // Level text takes only even splits in the first pass and only
                                // uneven ones in the second, so wide lines are tried last; turned
                                // and bent placements (NaN never equals 0) are tried in the first
                                // pass only.
                                if (along == 0 ? empties == uneven : !empties)
                                    continue;
                                LabelText? fit = Place(zone, fillLevels, size, keep ? caption : null, captionSize, along, whole: true, middleOnly);
                                if (fit is not null)
                                    return fit;
                            }
                        }
                }

        return null;
    }

    /// Cuts it until it fits, keeping as many letters as still fit and never fewer than `minKept`.
    internal LabelText? FitShortened(SafeZone zone, string name, double size, bool alongToo, LabelDirection direction = LabelDirection.Ring, int minKept = 0, bool? bends = null)
    {
        // All turn groups are flattened into one order, since the cut length is the outer loop
        // here.
        double[] turns = [.. Tries(zone, name, alongToo, direction, bends).SelectMany(t => t)];
        List<string> words = TextElements(name.Trim());
        // Cuts one element at a time from the end: "Open File" with minKept 7 tries "Open Fil…"
        // then "Open Fi…". Trailing spaces are trimmed so the ellipsis follows the last letter,
        // and a minKept of 0 allows a bare ellipsis.
        for (int kept = words.Count - 1; kept >= minKept; kept--)
        {
            List<(string Text, bool Spaced)> cut = Units(string.Concat(words.Take(kept)).TrimEnd() + "…");
            for (int rows = 1; rows <= Math.Min(MaxLines, cut.Count); rows++)
            {
                var fillLevels = Split(cut, rows, size);
                foreach (double along in turns)
                    if (Place(zone, fillLevels, size, null, 0, along, whole: false) is { } fit)
                        return fit;
            }
        }

        return null;
    }

    /// A text block *and* an icon that belongs to it (above it, or before it on the line), kept whole if it fits like that, and
    /// otherwise shortened when that is allowed.
    internal (LabelText Text, Point Icon)? FitIconAndText(
        SafeZone zone, string name, string? caption, double size, double captionSize, double iconSize, double scale, bool shorten,
        LabelDirection direction = LabelDirection.Ring, int minKept = 1, bool? bends = null, IconPlacement placement = IconPlacement.Either, bool captionNeeded = false)
    {
        List<(string Text, bool Spaced)> units = Units(name);
        if (units.Count == 0)
            return null;

        // The gap scales with the caller's scale, like the icon.
        double gap = IconGap * scale;
        // Whole first at every line count, and only then the cut ones.
        var candidates = new List<(IReadOnlyList<string> Text, string? Caption, bool Whole)>();
        // Whole candidates come first, with the caption and then without, each from one to three
        // lines; cut ones follow, longest first, never captioned.
        foreach (bool withCaption in caption is null ? [false] : new[] { true, false })
            for (int lines = 1; lines <= Math.Min(MaxLines, units.Count); lines++)
                candidates.Add((Split(units, lines, size), withCaption ? caption : null, true));
        if (shorten)
        {
            List<string> allText = TextElements(name.Trim());
            // At least one element is kept even when minKept is smaller.
            for (int kept = allText.Count - 1; kept >= Math.Max(1, minKept); kept--)
            {
                List<(string Text, bool Spaced)> cut = Units(string.Concat(allText.Take(kept)).TrimEnd() + "…");
                for (int lines = 1; lines <= Math.Min(MaxLines, cut.Count); lines++)
                    candidates.Add((Split(cut, lines, size), null, false));
            }
        }

        // Bent onto the slice's own arc when the zone is wide and the font can bend the name.
        if (direction is LabelDirection.Ring or LabelDirection.Across && IsWide(zone) && (bends ?? CanBend(name)))
        {
            // Bent text carries no caption, so captioned candidates are skipped, and once this
            // branch applies it never falls back to straight placement.
            foreach ((IReadOnlyList<string> fillLevels, string? cap, bool whole) in candidates)
            {
                double[] heights = Measure(fillLevels, size, cap, captionSize).Heights;
                if (cap is not null)
                    continue;
                if (placement != IconPlacement.Before && FitIconOverBent(zone, fillLevels, heights, size, captionSize, iconSize, gap, whole) is { } overBent)
                    return overBent;
                if (placement != IconPlacement.Above && FitIconBesideBent(zone, fillLevels, heights, size, captionSize, iconSize, gap, whole) is { } besideBent)
                    return besideBent;
            }

            return null;
        }

        // Icons go above unless the text turns along the ring or the caller asked for before;
        // icons go before only on ring or along directions, unless the caller asked for above.
        bool above = direction != LabelDirection.Along && placement != IconPlacement.Before, beside = (direction is LabelDirection.Ring or LabelDirection.Along) && placement != IconPlacement.Above;
        // Whole candidates are tried in every pass before any cut one; within that, middle-only
        // spots come first, then icon above before icon before.
        foreach (bool whole in new[] { true, false })
            foreach (bool middleOnly in new[] { true, false })
                foreach (bool down in new[] { false, true })
                {
                    if (down ? !beside : !above)
                        continue;
                    double comfortable = ComfortableWidth(zone);
                    // For icon above, candidates whose lines all stay within the comfortable width
                    // move ahead; the sort is stable, so fewer lines still come first within each
                    // part.
                    foreach ((IReadOnlyList<string> fillLevels, string? cap, bool keepsWhole) in candidates
                        .Where(o => o.Whole == whole).OrderBy(o => !down && o.Text.Any(l => SizeOf(l, _fonts.Bold, size).Width > comfortable)))
                    {
                        if (middleOnly && cap is null && captionNeeded && caption is not null)
                            continue;

                        var (width, heights, captionHeight) = Measure(fillLevels, size, cap, captionSize);
                        var ink = Ink(fillLevels, size, cap, captionSize);
                        double[] rows = RowWidthsOf(fillLevels, size, cap, captionSize);

                        var fit = down
                            ? FitIconBeforeAlong(zone, fillLevels, heights, width, cap, captionSize, captionHeight, size, iconSize, gap, keepsWhole, ink.Top, ink.Bottom, rows, middleOnly)
                            : FitIconAbove(zone, fillLevels, heights, width, cap, captionSize, captionHeight, size, iconSize, gap, keepsWhole, ink.Top, ink.Bottom, rows, middleOnly);
                        if (fit is not null)
                            return fit;
                    }
                }

        return null;
    }

    /// The icon over the text, the pair centred where the text would go and then balanced sideways.
    private static (LabelText Text, Point Icon)? FitIconAbove(SafeZone zone, IReadOnlyList<string> lines, double[] heights, double textWidth, string? cap, double captionSize, double captionHeight, double size, double iconSize, double gap, bool whole, double inkTop, double inkBottom, IReadOnlyList<double> rows, bool middleOnly)
    {
        double textHeight = heights.Sum() + captionHeight;
        // Height of icon, gap and text together, less the blank band under the last ink, so the
        // pair is centred on what is visible. With icon 20, gap 3, text 16 and 2 below the ink:
        // 37, icon centre 8.5 above the spot, block centre 12.5 below it.
        double across = iconSize + gap + textHeight - inkBottom;
        double[] rowHeights = cap is null ? heights : [.. heights, captionHeight];
        // With middleOnly only the exact middle spot is tried.
        foreach (Point place in middleOnly ? Positions(zone).Take(1) : Positions(zone))
        {
            Point icon = new(place.X, place.Y - across / 2 + iconSize / 2);
            Point block = new(place.X, place.Y - across / 2 + iconSize + gap + textHeight / 2);
            Point letters = LabelText.InkBoxAt(block, textWidth, textHeight, 0, inkTop, inkBottom).Center;
            bool Fits(double dx) =>
                IconFits(zone, new Point(icon.X + dx, icon.Y), iconSize) && LabelText.StackInside(zone, new Point(letters.X + dx, letters.Y), 0, rows, rowHeights, inkTop, inkBottom);
            // The pair must fit where it is first placed; only then is it slid sideways to even
            // out the room on either side.
            if (Fits(0))
            {
                double along = Balanced(default, Fits).X;
                return (new LabelText(lines, heights, size, cap, captionSize, captionHeight, textWidth, textHeight, new Point(block.X + along, block.Y), 0, whole, null, inkTop, inkBottom, rows), new Point(icon.X + along, icon.Y));
            }
        }

        return null;
    }

    /// The icon before the text, both along the ring: the pair straddles the spot on the slice's middle.
    private static (LabelText Text, Point Icon)? FitIconBeforeAlong(SafeZone zone, IReadOnlyList<string> lines, double[] heights, double textWidth, string? cap, double captionSize, double captionHeight, double size, double iconSize, double gap, bool whole, double inkTop, double inkBottom, IReadOnlyList<double> rows, bool middleOnly)
    {
        double textHeight = heights.Sum() + captionHeight;
        double[] rowHeights = cap is null ? heights : [.. heights, captionHeight];
        double along = Along(zone.Mid);
        // Uses the same half-circle test as Along, so the icon's side flips together with the
        // text's turn.
        int towards = (zone.Mid % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI) < Math.PI ? 1 : -1;
        double widthOfPair = iconSize + gap + textWidth;
        foreach (double off in middleOnly ? Offsets.Take(1) : Offsets)
        {
            // Spots are tried at radial offsets from the middle, in tenths of the depth.
            double plane = (zone.Inner + zone.Outer) / 2 + off * zone.Depth;
            // Icon and text are centred on plane as one run: with icon 20, gap 3 and text 50 the
            // run is 73 long, the icon centre 26.5 to one side and the text centre 11.5 to the
            // other, leaving 3 between them.
            Point icon = zone.At(plane - towards * (widthOfPair / 2 - iconSize / 2));
            Point block = zone.At(plane + towards * (widthOfPair / 2 - textWidth / 2));
            if (zone.Contains(icon, SliceLabel.IconReach(iconSize)) && LabelText.StackInside(zone, block, along, rows, rowHeights, inkTop, inkBottom))
                return (new LabelText(lines, heights, size, cap, captionSize, captionHeight, textWidth, textHeight, LabelText.AnchorFor(block, along, inkTop, inkBottom), along, whole, null, inkTop, inkBottom, rows), icon);
        }

        return null;
    }

    /// The icon beside bent text, on the same arc.
    private (LabelText Text, Point Icon)? FitIconBesideBent(SafeZone zone, IReadOnlyList<string> lines, double[] heights, double size, double captionSize, double iconSize, double gap, bool whole)
    {
        // Widths here are arc lengths, the sum of glyph advances, so the run is measured along the
        // curve.
        double[] lengths = [.. lines.Select(l => CurvedWidth(l, size))];
        double textHeight = heights.Sum(), width = lengths.Max();
        double across = iconSize + gap + width;
        // On the bottom half the run goes the other way round.
        int towards = Bottom(zone.Mid) ? -1 : 1;
        foreach (double off in Offsets)
        {
            double plane = (zone.Inner + zone.Outer) / 2 + off * zone.Depth;
            // Arc length over radius gives the angle, so each centre is carried round from the
            // slice's middle by its share of the run.
            Point icon = DonutGeometry.PointAt(zone.Center, plane, zone.Mid - towards * (across / 2 - iconSize / 2) / plane);
            Point text = DonutGeometry.PointAt(zone.Center, plane, zone.Mid + towards * (across / 2 - width / 2) / plane);
            var bent = new LabelText(lines, heights, size, null, captionSize, 0, width, textHeight, text, 0, whole, lengths, 0, 0, null);
            // The placed block is checked with its shift, since the text has been carried away
            // from the slice's middle.
            if (zone.Contains(icon, SliceLabel.IconReach(iconSize)) && CurvedFits(zone, bent))
                return (bent, icon);
        }

        return null;
    }

    /// The icon over bent text, on the slice's middle one radius further out (or in, on the bottom half).
    private (LabelText Text, Point Icon)? FitIconOverBent(SafeZone zone, IReadOnlyList<string> lines, double[] heights, double size, double captionSize, double iconSize, double gap, bool whole)
    {
        double[] lengths = [.. lines.Select(l => CurvedWidth(l, size))];
        double textHeight = heights.Sum(), across = iconSize + gap + textHeight;
        int towards = Bottom(zone.Mid) ? -1 : 1;
        foreach (double off in Offsets)
        {
            // Icon and text share the middle's radial line on opposite sides of plane, each offset
            // by half the stack less half its own height.
            double plane = (zone.Inner + zone.Outer) / 2 + off * zone.Depth, iconAt = plane + towards * (across / 2 - iconSize / 2), textAt = plane - towards * (across / 2 - textHeight / 2);
            Point icon = DonutGeometry.PointAt(zone.Center, iconAt, zone.Mid);
            if (zone.Contains(icon, SliceLabel.IconReach(iconSize)) && CurvedFits(zone, textAt, heights, textHeight, lengths))
                return (new LabelText(lines, heights, size, null, captionSize, 0, lengths.Max(), textHeight, zone.At(textAt), 0, whole, lengths, 0, 0, null), icon);
        }

        return null;
    }

    /// The turn of text laid along the ring at this angle.
    internal static double Along(double mid) => (mid % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI) < Math.PI ? mid - Math.PI / 2 : mid + Math.PI / 2;

    /// The turn of text laid across the ring at this angle, never upside down.
    internal static double Across(double mid)
    {
        // Normalises to [0, 2π); inside the open half from π/2 to 3π/2 the text turns half a
        // circle further, so 3π/4 gives -π/4 and π gives 0.
        double m = (mid % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        bool onTheRingsArc = m > Math.PI / 2 && m < 3 * Math.PI / 2;
        return onTheRingsArc ? mid - Math.PI : mid;
    }

    /// Whether the zone, less its sides, is wider across than it is deep.
    internal static bool IsWide(SafeZone zone) => 2 * zone.HalfSpan * (zone.Inner + zone.Outer) / 2 - 2 * zone.Side > zone.Depth;

    /// The turns a slice will be tried at, in groups: level, along or across as the slice says, otherwise by whether the zone is wide.
    internal double[][] Tries(SafeZone zone, string name, bool alongToo, LabelDirection direction, bool? bends = null)
    {
        // Without alongToo only level text is tried.
        if (!alongToo)
            return [[0]];

        double along = Along(zone.Mid);
        // Across the ring the text is bent onto the arc when the font can do it.
        double across = (bends ?? CanBend(name)) ? double.NaN : Across(zone.Mid);
        // A ring-direction slice gets two groups: a wide zone tries across and level before along,
        // a narrow one level and along before across.
        return direction switch
        {
            LabelDirection.Plane => [[0]],
            LabelDirection.Along => [[along]],
            LabelDirection.Across => [[across]],
            _ => IsWide(zone) ? [[across, 0], [along]] : [[0, along], [across]],
        };
    }

    /// Whether the font turns a word onto the arc at all: bending needs the glyphs' own advances, so a right-to-left font, or a name in
    /// a script whose letters join or stack, must be laid straight.
    internal bool CanBend(string name) => _fonts.Direction == FlowDirection.LeftToRight && !name.Any(c => c is (>= '\u0590' and <= '\u08FF') or (>= '\u0900' and <= '\u0EFF') or (>= '\u1000' and <= '\u109F') or (>= '\uFB1D' and <= '\uFDFF') or (>= '\uFE70' and <= '\uFEFF'));

    /// The radius of the middle of one line of a curved block whose middle is `middle` out.
    private static double LineRadius(SafeZone zone, double middle, IReadOnlyList<double> heights, double height, int line)
    {
        // before is the height of the lines ahead; on the bottom half lines stack outward from the
        // block's inner edge, elsewhere inward from its outer edge. Two 16-high lines around 100
        // put the first at 108 on the top half and 92 on the bottom.
        double before = heights.Take(line).Sum();
        return Bottom(zone.Mid) ? middle - height / 2 + before + heights[line] / 2 : middle + height / 2 - before - heights[line] / 2;
    }

    /// <summary>
    /// The same open half-circle, π/2 to 3π/2 of the normalised angle, that Across turns over.
    /// </summary>
    internal static bool Bottom(double mid)
    {
        double m = (mid % (2 * Math.PI) + 2 * Math.PI) % (2 * Math.PI);
        return m > Math.PI / 2 && m < 3 * Math.PI / 2;
    }

    /// Whether a curved block fits where it is placed: inside the band, and every line short enough to leave the flanks clear.
    internal static bool CurvedFits(SafeZone zone, LabelText text) => CurvedFits(zone, Distance(zone.Center, text.Anchor), text.LineHeights, text.Height, text.CurvedWidths, Shift(zone, text));

    /// How far round the whole block has been carried from the slice's middle.
    private static double Shift(SafeZone zone, LabelText text) => Math.IEEERemainder(DonutGeometry.AngleOf(zone.Center, text.Anchor) - zone.Mid, 2 * Math.PI);

    /// <summary>
    /// Checks the block's radial band against Inner and OuterOnMiddle first, then each line's
    /// angular room.
    /// </summary>
    private static bool CurvedFits(SafeZone zone, double middle, IReadOnlyList<double> heights, double height, IReadOnlyList<double> widths, double shift = 0)
    {
        if (middle - height / 2 < zone.Inner - 1e-9 || middle + height / 2 > zone.OuterOnMiddle + 1e-9)
            return false;

        for (int i = 0; i < heights.Count; i++)
        {
            double line = LineRadius(zone, middle, heights, height, i);
            double turn = widths[i] / line / 2;
            // A slice spanning the whole circle only needs each line's arc to go no more than once
            // round.
            if (zone.HalfSpan >= Math.PI)
            {
                if (turn > Math.PI)
                    return false;
                continue;
            }

            // The angle left between the line's end and the slice's edge after the shift. With
            // HalfSpan 0.5, no shift and a 60-long line at radius 100, turn is 0.3 and room 0.2,
            // and a 16-high line leaves 92 × sin 0.2 ≈ 18.3 against Side.
            double room = zone.HalfSpan - Math.Abs(shift) - turn;
            // The flanks hold too: the space between the line's end and the slice's edge at the line's own radius.
            if (room <= 0 || (line - heights[i] / 2) * Math.Sin(Math.Min(room, Math.PI / 2)) < zone.Side - 1e-9)
                return false;
        }

        return true;
    }

    private static double Distance(Point a, Point b) => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    /// The characters of a curved block, each carried round the curve at its own advance.
    internal IEnumerable<(string Element, Point Position, double Rotation, double Advance, int Line)> CurvedGlyphs(SafeZone zone, LabelText text)
    {
        // Radius and angle are read back from the anchor, so the glyphs follow wherever a fitter
        // placed the block.
        double middle = Distance(zone.Center, text.Anchor);
        bool bottom = Bottom(zone.Mid);
        double centre = zone.Mid + Shift(zone, text);
        for (int line = 0; line < text.Lines.Count; line++)
        {
            double radius = LineRadius(zone, middle, text.LineHeights, text.Height, line);
            // On the bottom half angles run backwards and each glyph is turned half a circle
            // further.
            int step = bottom ? -1 : 1;
            // The line starts half its arc before the centre angle.
            double angle = centre - step * text.CurvedWidths[line] / radius / 2;
            foreach (string element in TextElements(text.Lines[line]))
            {
                double advance = AdvanceOf(element, text.Size);
                // Each glyph moves half its own arc before it is yielded and half after, so its
                // position is its centre: a 60-long line at radius 100 starts 0.3 before centre,
                // and a first glyph 10 wide sits 0.05 past that.
                angle += step * advance / radius / 2;
                yield return (element, DonutGeometry.PointAt(zone.Center, radius, angle), bottom ? angle + Math.PI : angle, advance, line);
                angle += step * advance / radius / 2;
            }
        }
    }

    private double AdvanceOf(string element, double size)
    {
        if (_advances.TryGetValue((element, size), out double cached))
            return cached;

        // The cache is emptied whole when it reaches its limit, not entry by entry.
        if (_advances.Count >= MaxCachedSizes)
            _advances.Clear();
        var text = new FormattedText(element, CultureInfo.CurrentUICulture, _fonts.Direction, _fonts.Bold, size, null);
        // Trailing whitespace counts, so a space advances the arc like a letter and CurvedWidth
        // agrees with CurvedGlyphs.
        return _advances[(element, size)] = text.WidthIncludingTrailingWhitespace;
    }

    /// A line's arc length is the sum of its glyphs' advances.
    private double CurvedWidth(string line, double size) => TextElements(line).Sum(e => AdvanceOf(e, size));

    /// The first place the text fits at this turn — bent onto the arc when the turn is `CurvedTurn`.
    private LabelText? Place(SafeZone zone, IReadOnlyList<string> lines, double size, string? caption, double captionSize, double turn, bool whole, bool middleOnly = false)
    {
        var (width, heights, captionHeight) = Measure(lines, size, caption, captionSize);
        double textHeight = heights.Sum() + captionHeight;
        // NaN marks bent text, which refuses captions and is tried only at radial offsets on the
        // slice's middle line.
        if (double.IsNaN(turn))
        {
            if (caption is not null)
                return null;
            double[] widths = [.. lines.Select(l => CurvedWidth(l, size))];
            foreach (double off in Offsets)
            {
                double middle = (zone.Inner + zone.Outer) / 2 + off * zone.Depth;
                if (CurvedFits(zone, middle, heights, textHeight, widths))
                    return new LabelText(lines, heights, size, null, captionSize, 0, widths.Max(), textHeight, zone.At(middle), 0, whole, widths, 0, 0, null);
            }

            return null;
        }

        var ink = Ink(lines, size, caption, captionSize);
        double[] rows = RowWidthsOf(lines, size, caption, captionSize);
        double[] rowHeights = caption is null ? heights : [.. heights, captionHeight];
        // Level text may also move sideways across the slice, while turned text only moves along
        // the middle radius.
        IEnumerable<Point> tucks = turn == 0 ? Positions(zone) : Offsets.Select(o => zone.At((zone.Inner + zone.Outer) / 2 + o * zone.Depth));
        // middleOnly keeps just the first spot, the exact middle.
        foreach (Point tuck in middleOnly ? tucks.Take(1) : tucks)
        {
            if (LabelText.StackInside(zone, tuck, turn, rows, rowHeights, ink.Top, ink.Bottom))
            {
                // Level text is balanced sideways between the room on either side.
                Point place = turn != 0 ? tuck : Balanced(tuck, dx => LabelText.StackInside(zone, new Point(tuck.X + dx, tuck.Y), 0, rows, rowHeights, ink.Top, ink.Bottom));
                return new LabelText(lines, heights, size, caption, captionSize, captionHeight, width, textHeight, LabelText.AnchorFor(place, turn, ink.Top, ink.Bottom), turn, whole, null, ink.Top, ink.Bottom, rows);
            }
        }

        return null;
    }

    /// The breadth a block needs, and the height of each line, lines in order.
    private (double Width, double[] Heights, double Caption) Measure(IReadOnlyList<string> lines, double size, string? caption, double captionSize)
    {
        // Width is the widest of lines and caption; the caption's height comes back apart and is
        // not in the line heights.
        double width = 0;
        double[] heights = new double[lines.Count];
        for (int i = 0; i < lines.Count; i++)
        {
            var measured = SizeOf(lines[i], _fonts.Bold, size);
            width = Math.Max(width, measured.Width);
            heights[i] = measured.Height;
        }

        double captionHeight = 0;
        if (caption is not null)
        {
            var measured = SizeOf(caption, _fonts.Regular, captionSize);
            width = Math.Max(width, measured.Width);
            captionHeight = measured.Height;
        }

        return (width, heights, captionHeight);
    }

    /// A line of it, at this font's own direction, on one line only.
    internal static FormattedText MakeLine(string text, Typeface face, double size, IBrush brush, FlowDirection direction, double width) => new(
        DonutMenu.KeepKoreanWords(text), CultureInfo.CurrentUICulture, direction, face, size, brush) { MaxTextWidth = width + 2, MaxLineCount = 1, TextAlignment = TextAlignment.Center };

    private Size SizeOf(string text, Typeface face, double size) => Measured(text, face, size).Size;

    /// Sizes a line without drawing it, with how far its ink stays below the top and above the bottom of the box, and the width its
    /// ink needs when centred.
    private (Size Size, double Overshoot, double Undershoot, double Width) Measured(string text, Typeface face, double size)
    {
        var key = (text, face, size);
        if (_sizes.TryGetValue(key, out var measured))
            return measured;

        if (_sizes.Count >= MaxCachedSizes)
            _sizes.Clear();
        var line = new FormattedText(DonutMenu.KeepKoreanWords(text), CultureInfo.CurrentUICulture, _fonts.Direction, face, size, Brushes.Black);
        Size box = new(line.Width, line.Height);
        // A line with no ink, such as blank text, gets no overshoot and its box width.
        if (line.BuildGeometry(new Point(0, 0))?.Bounds is not { Width: > 0, Height: > 0 } ink)
            return _sizes[key] = (box, 0, 0, box.Width);
        // Twice the farther ink edge from the box centre, so a centred block still holds all ink:
        // a box 40 wide with ink from 1 to 42 gives max(19, 22) × 2 = 44.
        double across = Math.Max(box.Width / 2 - ink.Left, ink.Right - box.Width / 2);

        // Overshoot is from the box top to the ink top, Undershoot from the ink bottom to the box
        // bottom.
        return _sizes[key] = (box, ink.Top, box.Height - ink.Bottom, 2 * across);
    }

    private double[] RowWidthsOf(IReadOnlyList<string> lines, double size, string? caption, double captionSize)
    {
        // Line ink widths, then the caption's, in the order the row heights are built in by the
        // callers.
        var widths = new List<double>();
        widths.AddRange(lines.Select(l => Measured(l, _fonts.Bold, size).Width));
        widths.AddRange(caption is null ? [] : [Measured(caption, _fonts.Regular, captionSize).Width]);
        return [.. widths];
    }

    /// How far the ink of this block stays inside its box — at its first line's top and at its last line's bottom, or the caption's.
    private (double Top, double Bottom) Ink(IReadOnlyList<string> lines, double size, string? caption, double captionSize) =>
        lines.Count == 0 ? (0, 0) : (Measured(lines[0], _fonts.Bold, size).Overshoot,
            caption is not null ? Measured(caption, _fonts.Regular, captionSize).Undershoot : Measured(lines[^1], _fonts.Bold, size).Undershoot);

    /// An opening bracket belongs with what follows it, so it is never left at a line's end.
    private static bool OpensUnit(string element) => element is "(" or "[" or "‘" or "“" or "〈" or "《" or "「" or "『" or "【" or "〔" or "（";

    /// A closing mark, small kana or long vowel mark belongs with what *precedes* it, so it is never left at a line's start.
    private static bool ClosesUnit(string element) => element is ")" or "]" or "’" or "”" or "…" or "、" or "。" or "〉" or "》" or "」" or "』" or "】" or "〕" or "ぁ" or "ぃ" or "ぅ" or "ぇ" or "ぉ" or "っ" or "ゃ" or "ゅ" or "ょ" or "ァ" or "ィ" or "ゥ" or "ェ" or "ォ" or "ッ" or "ャ" or "ュ" or "ョ" or "・" or "ー" or "！" or "）" or "，" or "．" or "：" or "；" or "？";

    /// Space-separated words, with the Han and kana ones further split into letters, which may break anywhere.
    internal static List<(string Text, bool Spaced)> Units(string name)
    {
        List<(string Text, bool Spaced)> units = [];
        // Runs of spaces count as one break and leading or trailing ones are dropped.
        foreach (string word in name.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only what can break letter by letter is split into letters.
            if (!word.Any(DonutMenu.IsHanOrKana))
            {
                // Spaced marks a unit that followed a space, so Join puts it back; the first unit
                // never has one.
                units.Add((word, units.Count > 0));
                continue;
            }

            List<string> letters = [];
            string opened = "";
            // Opening marks wait for the next letter; a closing mark joins the previous letter
            // unless an opener is pending, in which case they make one unit.
            foreach (string element in TextElements(word))
                if (OpensUnit(element))
                    opened += element;
                else if (ClosesUnit(element) && letters.Count > 0 && opened.Length == 0)
                    letters[^1] += element;
                else
                {
                    letters.Add(opened + element);
                    opened = "";
                }

            // A word ending in an opener keeps it as a unit of its own.
            if (opened.Length > 0)
                letters.Add(opened);

            // Only a split word's first letter carries the space before it; "Open 設定" becomes
            // Open, 設 spaced, then 定 unspaced.
            for (int i = 0; i < letters.Count; i++)
                units.Add((letters[i], i == 0 && units.Count > 0));
        }

        return units;
    }

    /// Splits the units into `count` lines, taking the split whose widest line is the narrowest, measured the way it will be drawn.
    internal List<string> Split(List<(string Text, bool Spaced)> units, int count, double size)
    {
        int n = units.Count;
        // One line, or a single unit, is all units joined.
        if (count <= 1 || n <= 1)
            return [Join(0, n)];

        List<string>? best = null;
        double narrowest = double.MaxValue;
        string Join(int from, int to)
        {
            StringBuilder line = new();
            for (int i = from; i < to; i++)
                line.Append(i > from && units[i].Spaced ? " " : "").Append(units[i].Text);
            return line.ToString();
        }

        double Wide(string line) => SizeOf(line, _fonts.Bold, size).Width;

        void Offer(List<string> lines)
        {
            double wide = lines.Max(Wide);
            if (wide < narrowest)
                (best, narrowest) = (lines, wide);
        }

        // Every cut point is tried for two lines and every pair of cut points for three, so three
        // lines take a number of measures growing with the square of the units; ties keep the
        // earliest split.
        if (count == 2)
            for (int at = 1; at < n; at++)
                Offer([Join(0, at), Join(at, n)]);
        else
            for (int at = 1; at < n - 1; at++)
                for (int next = at + 1; next < n; next++)
                    Offer([Join(0, at), Join(at, next), Join(next, n)]);

        // Callers never ask for more lines than units, so a split always exists here.
        return best!;
    }

    /// <summary>
    /// Splits into user-perceived characters, so a letter with combining marks or a surrogate pair
    /// counts as one.
    /// </summary>
    private static List<string> TextElements(string text)
    {
        List<string> elements = [];
        TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
            elements.Add(enumerator.GetTextElement());
        return elements;
    }

    private static int Output(Pick[] picks) => picks.Count(p => p.Label?.Kind == SliceLabelKind.IconAndText);

    /// How the picks of one layout compare: the fewest last resorts, then needed captions lost, stubs and shortened names, and then the most icons beside names.
    private static (int LastResort, int Needed, int Stubs, int Shortened, int Smaller) Score(Pick[] picks) => (
        picks.Count(p => p.LastResort), picks.Count(p => p.NeededLost), picks.Count(p => p.Stub),
        picks.Count(p => p.Shortened), -Output(picks));
}
