/*
 * A route is a costed list of steps, each giving a converter, its from and to formats and flags;
 * FirstTransformStep returns the index of the first step whose image transformer transforms those
 * formats.
 */
namespace Pelritor.Core.Conversion;

public sealed record RouteStep(
    IConverter Converter,
    string From,
    string To,
    bool FrameSequence = false,
    bool Unshaped = false,
    bool MotionPhoto = false,
    bool LivePhoto = false,
    bool Caption = false,
    bool Translate = false,
    bool Metadata = false,
    bool Upscale = false);

public sealed record Route(IReadOnlyList<RouteStep> Steps, int Cost)
{
    public int FirstTransformStep()
    {
        for (var index = 0; index < Steps.Count; index++)
        {
            var step = Steps[index];
            if (step.Converter is IImageTransformer transformer && transformer.Transforms(step.From, step.To))
            {
                return index;
            }
        }

        // No step transforms, or the route is empty.
        return -1;
    }
}
