/*
 * Holds one slice's label choice for a layout, with the flags the ring planner counts when scoring
 * layouts.
 */
namespace Pelritor.App.Controls;

internal sealed partial class SliceLabelLayout
{
    private readonly record struct Pick(
        SliceLabel? Label,
        bool LastResort = false,
        bool NeededLost = false,
        bool Nearly = false,
        bool Shortened = false,
        bool Stub = false,
        bool IconGivenUp = false);
}
