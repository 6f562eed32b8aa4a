/*
 * Composites one row of RGBA float pixels, four floats per pixel, from a layer onto a backdrop row
 * according to an XCF layer mode. Resolve turns a stored mode id, its stored spaces and its stored
 * composite into a Mode, which Draw then takes together with the row, the layer, a pixel range and
 * a Scratch. Draw converts both buffers into the mode's composite space. Some modes then go to a
 * loop that blends and composites in one pass: the legacy ids, behind, erase, merge and split. The
 * rest blend into a buffer that CompositeAll or CompositeSubtractive mixes over the row. Convert
 * and its helpers move pixels between linear, sRGB-encoded and Lab values.
 */
using System;

namespace Pelritor.Engines.Magick;

/// <summary>
/// GIMP's layer modes as stored in XCF: the per-mode blend formulas, the spaces
/// each mode blends and composites in, and the composite step that follows.
/// </summary>
internal static class XcfBlend
{
    /// <summary>
    /// Ids 0 to 22 always run with their Defaults, whatever space or composite is stored with them.
    /// Resolve lets only ids above ColorEraseLegacy take stored values.
    /// </summary>
    internal const int NormalLegacy = 0;

    internal const int Dissolve = 1;

    internal const int BehindLegacy = 2;

    internal const int MultiplyLegacy = 3;

    internal const int ScreenLegacy = 4;

    internal const int OverlayLegacy = 5;

    internal const int DifferenceLegacy = 6;

    internal const int AdditionLegacy = 7;

    internal const int SubtractLegacy = 8;

    internal const int DarkenLegacy = 9;

    internal const int LightenLegacy = 10;

    internal const int HueLegacy = 11;

    internal const int SaturationLegacy = 12;

    internal const int ColorLegacy = 13;

    internal const int ValueLegacy = 14;

    internal const int DivideLegacy = 15;

    internal const int DodgeLegacy = 16;

    internal const int BurnLegacy = 17;

    internal const int HardLightLegacy = 18;

    internal const int SoftLightLegacy = 19;

    internal const int GrainExtractLegacy = 20;

    internal const int GrainMergeLegacy = 21;

    internal const int ColorEraseLegacy = 22;

    /// <summary>
    /// Although it is not named legacy, this is the first id that Resolve allows to take stored
    /// spaces and a stored composite.
    /// </summary>
    internal const int Overlay = 23;

    internal const int LchHue = 24;

    internal const int LchChroma = 25;

    internal const int LchColor = 26;

    internal const int LchLightness = 27;

    internal const int Normal = 28;

    internal const int Behind = 29;

    internal const int Multiply = 30;

    internal const int Screen = 31;

    internal const int Difference = 32;

    internal const int Addition = 33;

    internal const int Subtract = 34;

    internal const int Darken = 35;

    internal const int Lighten = 36;

    internal const int HsvHue = 37;

    internal const int HsvSaturation = 38;

    internal const int HslColor = 39;

    internal const int HsvValue = 40;

    internal const int Divide = 41;

    internal const int Dodge = 42;

    internal const int Burn = 43;

    internal const int HardLight = 44;

    internal const int SoftLight = 45;

    internal const int GrainExtract = 46;

    internal const int GrainMerge = 47;

    internal const int VividLight = 48;

    internal const int PinLight = 49;

    internal const int LinearLight = 50;

    internal const int HardMix = 51;

    internal const int Exclusion = 52;

    internal const int LinearBurn = 53;

    internal const int LumaDarken = 54;

    internal const int LumaLighten = 55;

    internal const int Luminance = 56;

    internal const int ColorErase = 57;

    internal const int Erase = 58;

    internal const int Merge = 59;

    internal const int Split = 60;

    internal const int PassThrough = 61;

    /// <summary>
    /// Resolve maps any stored id above this, or below zero, to Normal.
    /// </summary>
    internal const int LastMode = 61;

    /// <summary>
    /// The Luma modes use these as luma weights, and LinearToLab uses them as the Y row of its
    /// RGB-to-XYZ matrix. Lab lightness is therefore derived from the same weighted sum that the
    /// Luma modes compare.
    /// </summary>
    private const float LumaR = 0.2224884f, LumaG = 0.7169037f, LumaB = 0.06060791f;

    /// <summary>
    /// Below this a term counts as zero.
    /// </summary>
    private const float Epsilon = 1e-6f;

    /// <summary>
    /// This is the white point's X. LinearToLab divides by it and LabToLinear multiplies by it,
    /// while Y is taken against a white of 1 with no division.
    /// </summary>
    private const float WhiteX = 0.9642029f;

    private const float WhiteZ = 0.8249054f;

    /// <summary>
    /// Cutoff and slope of the straight segment that replaces Lab's cube root near black. Both
    /// conversion directions use it.
    /// </summary>
    private const float LabEpsilon = 0.008856452f;

    private const float LabKappa = 903.2963f;

    /// <summary>
    /// True only for ids 3 to 21. NormalLegacy, Dissolve, BehindLegacy and ColorEraseLegacy carry
    /// legacy names but take other paths in Draw.
    /// </summary>
    private static bool IsLegacyBlend(int mode) => mode >= MultiplyLegacy && mode <= GrainMergeLegacy;

    /// <summary>
    /// Resolves a stored mode with the blend space, composite space and composite
    /// it runs with. Legacy modes keep their defaults; the others take any stored
    /// space or composite that is valid in place of theirs.
    /// </summary>
    public static Mode Resolve(int mode, int blendSpace, int compositeSpace, int composite)
    {
        // An out-of-range id falls back to Normal instead of throwing, so a bad stored value draws
        // as a plain linear Union layer.
        if (mode < 0 || mode > LastMode)
        {
            mode = Normal;
        }

        (Space blend, Space comp, Composite how) = Defaults(mode);

        // Example: Multiply (30) stored with blendSpace 4, compositeSpace 0 and composite -3
        // resolves to a Perceptual blend space, its default Linear composite space, and
        // ClipToLayer.
        if (mode > ColorEraseLegacy)
        {
            // SpaceOf returns null for a value it does not recognise, and the default then stands.
            blend = SpaceOf(blendSpace) ?? blend;
            comp = SpaceOf(compositeSpace) ?? comp;
            // A magnitude outside 1 to 4, including 0, keeps the default composite. The cast
            // relies on Composite's members being numbered 1 to 4.
            int magnitude = Math.Abs(composite);
            how = magnitude is >= 1 and <= 4 ? (Composite)Math.Abs(composite) : how;
        }

        return new Mode(mode, blend, comp, how);
    }

    /// <summary>
    /// Only the magnitude counts: a negative stored value resolves as its
    /// positive one.
    /// </summary>
    private static Space? SpaceOf(int stored) => Math.Abs(stored) switch
    {
        1 => Space.Linear,
        2 or 4 => Space.Perceptual,
        3 => Space.Lab,
        _ => null,
    };

    /// <summary>
    /// Each mode's default blend space, composite space and composite.
    /// </summary>
    private static (Space Blend, Space Composite, Composite How) Defaults(int mode)
    {
        // Case order matters here. The first case takes ids 0 to 2 before the range case takes the
        // rest up to 22. The default catches every unlisted id from 23 to 61, such as Screen,
        // Dodge, and the HSV and Luma modes.
        switch (mode)
        {
            case NormalLegacy or Dissolve or BehindLegacy:
                return (Space.Perceptual, Space.Perceptual, Composite.Union);
            // This is a relational pattern. Because Resolve first limits ids to 0–61, it covers 3
            // to 22.
            case <= ColorEraseLegacy:
                return (Space.Perceptual, Space.Perceptual, Composite.ClipToBackdrop);
            case Overlay:
                return (Space.Perceptual, Space.Linear, Composite.ClipToBackdrop);
            case LchHue or LchChroma or LchColor or LchLightness:
                return (Space.Lab, Space.Linear, Composite.ClipToBackdrop);
            case Normal or Behind or Merge or PassThrough:
                return (Space.Linear, Space.Linear, Composite.Union);
            case Multiply or Addition or Subtract or Darken or Lighten
                or Divide or Luminance or ColorErase or Erase or Split:
                return (Space.Linear, Space.Linear, Composite.ClipToBackdrop);
            default:
                return (Space.Perceptual, Space.Linear, Composite.ClipToBackdrop);
        }
    }

    /// <summary>
    /// Row and <paramref name="layer"/> are premultiplied, in the spaces the
    /// caller tagged them with. Both are brought into <paramref name="mode"/>'s
    /// composite space before blending, and <paramref name="rowSpace"/> is
    /// updated to that space.
    /// </summary>
    public static void Draw(Mode mode, float[] row, ref Space rowSpace, float[] layer, Space layerSpace, float opacity,
        ReadOnlySpan<float> mask, int from, int to, Scratch scratch)
    {
        // The whole row is converted, not just the from..to range. rowSpace is also updated before
        // the early return, so the caller's tag still matches the buffer when nothing is drawn.
        Space comp = mode.CompositeSpace;
        Convert(row, rowSpace, comp);
        rowSpace = comp;
        // An empty range or zero opacity draws nothing, but the row's conversion above has already
        // happened.
        if (to <= from || opacity <= 0f)
        {
            return;
        }

        // Pixel x starts at float x*4. For example, pixels 10 to 13 give start 40 and length 12,
        // which covers floats 40 to 51.
        int start = from * 4;
        int length = (to - from) * 4;
        // Only the drawn span of the layer is converted. Floats outside it stay in layerSpace.
        Convert(layer.AsSpan(start, length), layerSpace, comp);
        int id = mode.Id;

        // Legacy modes blend and composite in one loop, and they ignore mode.Composite and
        // mode.BlendSpace.
        if (IsLegacyBlend(id))
        {
            DrawLegacy(id, row, layer, opacity, mask, from, to);
            return;
        }

        switch (id)
        {
            // BehindLegacy always resolves with Union because legacy ids keep their defaults.
            // Behind can carry any of the four composites.
            case Behind or BehindLegacy:
                DrawBehind(mode.Composite, row, layer, opacity, mask, from, to);
                return;
            case Erase:
                DrawErase(mode.Composite, row, layer, opacity, mask, from, to);
                return;
            case Merge:
                DrawMerge(mode.Composite, row, layer, opacity, mask, from, to);
                return;
            case Split:
                DrawSplit(mode.Composite, row, layer, opacity, mask, from, to);
                return;
        }

        float[] comped;
        // For these modes the blend result is the layer itself, so compositing mixes the layer
        // straight over the row.
        if (id is NormalLegacy or Dissolve or Normal)
        {
            comped = layer; // The buffer itself, not a copy.
        }
        else
        {
            comped = scratch.Comp;

            // Where the blend space differs, both inputs are copied and converted
            // so the originals stay in the composite space.
            Space blend = mode.BlendSpace;
            if (blend == comp)
            {
                // Blend writes comped at the same absolute indices it reads. The Scratch arrays
                // must therefore reach at least to*4 floats.
                Blend(id, row, layer, comped, start, length);
            }
            else
            {
                // The copies land at the same offset in the scratch buffers, so Blend can use one
                // index for input, layer and result.
                row.AsSpan(start, length).CopyTo(scratch.In.AsSpan(start));
                layer.AsSpan(start, length).CopyTo(scratch.Layer.AsSpan(start));
                Convert(scratch.In.AsSpan(start, length), comp, blend);
                Convert(scratch.Layer.AsSpan(start, length), comp, blend);
                Blend(id, scratch.In, scratch.Layer, comped, start, length);
                // Only the result is converted back. Row and layer are not altered by the round
                // trip through the blend space.
                Convert(comped.AsSpan(start, length), blend, comp);
            }
        }

        // Colour erase produces its own alpha in comped, and only CompositeSubtractive reads it.
        if (id is ColorEraseLegacy or ColorErase)
        {
            CompositeSubtractive(mode.Composite, row, layer, comped, opacity, mask, from, to);
        }
        else
        {
            CompositeAll(mode.Composite, row, layer, comped, opacity, mask, from, to);
        }
    }

    /// <summary>
    /// Mixes group over row by opacity and mask, moving the alpha from the row's value toward the
    /// group's. The colour weight is scaled by the group's share of the resulting alpha. Example:
    /// row alpha 1, group alpha 0.5, opacity 1 and no mask give alpha 0.5 and weight 1*0.5/0.5 = 1,
    /// so the group's colour replaces the row's.
    /// </summary>
    public static void Replace(float[] row, float[] group, float opacity, ReadOnlySpan<float> mask, int from, int to)
    {
        for (int x = from; x < to; x++)
        {
            int i = x * 4;
            float a = opacity * MaskAt(mask, x - from);
            float alpha = (group[i + 3] - row[i + 3]) * a + row[i + 3];
            float blend = a;
            // When the result alpha is zero, the weight stays at a, which avoids a division by
            // zero.
            if (alpha != 0f)
            {
                blend *= group[i + 3] / alpha;
            }

            for (int k = 0; k < 3; k++)
            {
                row[i + k] = (group[i + k] - row[i + k]) * blend + row[i + k];
            }

            row[i + 3] = alpha;
        }
    }

    /// <summary>
    /// An empty mask counts as fully opaque. The mask is indexed from the range start, so mask[0]
    /// covers pixel from.
    /// </summary>
    private static float MaskAt(ReadOnlySpan<float> mask, int index) => mask.IsEmpty ? 1f : mask[index];

    /// <summary>
    /// The four composite functions every mode but the subtractive ones share.
    /// </summary>
    private static void CompositeAll(Composite how, float[] row, float[] layer, float[] comp, float opacity,
        ReadOnlySpan<float> mask, int from, int to)
    {
        for (int x = from; x < to; x++)
        {
            int i = x * 4;
            // a is the layer's coverage from opacity and mask. Each case multiplies in the alpha
            // it needs.
            float a = opacity * MaskAt(mask, x - from);
            float b = row[i + 3];
            switch (how)
            {
                case Composite.Union:
                    // Union's result alpha is la + (1 - la) * b. Example: la 0.5 and b 0.5 give t
                    // 0.75 and ratio 0.5/0.75 ≈ 0.667.
                    float la = layer[i + 3] * a, t = la + (1f - la) * b;
                    if (la != 0f && t != 0f)
                    {
                        if (b == 0f)
                        {
                            // The row has no alpha to mix with, and the equation
                            // below divides by it: mixed * 0 / 0 is NaN, which
                            // spreads through the mix and the backdrop it is
                            // composited over.
                            row[i] = layer[i];
                            row[i + 1] = layer[i + 1];
                            row[i + 2] = layer[i + 2];
                        }
                        else
                        {
                            float ratio = la / t;
                            for (int k = 0; k < 3; k++)
                            {
                                // When comp is the layer, as in the normal modes, the b term
                                // vanishes. What remains is row + ratio*(layer - row), a straight
                                // mix toward the layer by ratio.
                                row[i + k] = ratio * (b * (comp[i + k] - layer[i + k]) + layer[i + k] - row[i + k]) +
                                    row[i + k];
                            }
                        }
                    }

                    row[i + 3] = t;
                    break;
                // ClipToBackdrop leaves the row's alpha unchanged. It only moves the colour toward
                // the blend result by the blend's alpha times the coverage, and pixels with an
                // empty backdrop stay as they are.
                case Composite.ClipToBackdrop:
                    float ca = comp[i + 3] * a;
                    if (b != 0f && ca != 0f)
                    {
                        for (int k = 0; k < 3; k++)
                        {
                            row[i + k] = comp[i + k] * ca + row[i + k] * (1f - ca);
                        }
                    }

                    break;
                // ClipToLayer takes the layer's coverage as the result alpha and mixes the blend
                // and the layer by the backdrop's alpha. Example: b 0.25 gives a quarter of the
                // blend and three quarters of the layer.
                case Composite.ClipToLayer:
                    float na = layer[i + 3] * a;
                    if (na != 0f)
                    {
                        if (b == 0f)
                        {
                            // Against an empty backdrop the layer alone is left.
                            row[i] = layer[i];
                            row[i + 1] = layer[i + 1];
                            row[i + 2] = layer[i + 2];
                        }
                        else
                        {
                            for (int k = 0; k < 3; k++)
                            {
                                row[i + k] = comp[i + k] * b + layer[i + k] * (1f - b);
                            }
                        }
                    }

                    // This is written even when na is 0, so an uncovered pixel ends fully
                    // transparent.
                    row[i + 3] = na;
                    break;
                // Intersection multiplies the backdrop alpha, the blend alpha and the coverage.
                // The colour becomes the blend's wherever that product is nonzero.
                default:
                    float alpha = b * comp[i + 3] * a;
                    if (alpha != 0f)
                    {
                        row[i] = comp[i];
                        row[i + 1] = comp[i + 1];
                        row[i + 2] = comp[i + 2];
                    }

                    row[i + 3] = alpha;
                    break;
            }
        }
    }

    /// <summary>
    /// The same four for the colour-erase modes, whose blend result carries an
    /// alpha of its own that scales the layer's.
    /// </summary>
    private static void CompositeSubtractive(Composite how, float[] row, float[] layer, float[] comp, float opacity,
        ReadOnlySpan<float> mask, int from, int to)
    {
        for (int x = from; x < to; x++)
        {
            int i = x * 4;
            float a = opacity * MaskAt(mask, x - from);
            float b = row[i + 3];
            float la = layer[i + 3] * a;
            // lb is the erased share that ColorErasePixel stored as the blend's alpha.
            float lb = comp[i + 3];
            switch (how)
            {
                case Composite.Union:
                    // Example: b 1, la 1 and lb 0.25 give t = 1 + 1 - 1.75 = 0.25.
                    float t = b + la - (2f - lb) * b * la;
                    if (la != 0f && t != 0f)
                    {
                        if (b == 0f)
                        {
                            // The same NaN CompositeAll covers above.
                            row[i] = layer[i];
                            row[i + 1] = layer[i + 1];
                            row[i + 2] = layer[i + 2];
                        }
                        else
                        {
                            // bc equals (1 - b)/b, the layer's weight relative to the backdrop's.
                            float ratio = b / t, bc = 1f / b - 1f;
                            for (int k = 0; k < 3; k++)
                            {
                                row[i + k] = ratio * (la * (lb * comp[i + k] + bc * layer[i + k] - row[i + k]) + row[i + k]);
                            }
                        }
                    }

                    row[i + 3] = t;
                    break;
                case Composite.ClipToBackdrop:
                    // Example: la 1, lb 0.25 and b 1 make lb 0.25, cat 0.25 and cr 1. The colour
                    // becomes the blend's at alpha 0.25, so a grey of 0.75 erased by white ends as
                    // black at a quarter alpha.
                    lb *= la;
                    float cat = 1f - la + lb;
                    if (b != 0f && lb != 0f)
                    {
                        float cr = lb / cat;
                        for (int k = 0; k < 3; k++)
                        {
                            row[i + k] = comp[i + k] * cr + row[i + k] * (1f - cr);
                        }
                    }

                    // The alpha is written even where the colour was left, scaling the backdrop by
                    // cat.
                    row[i + 3] = cat * b;
                    break;
                case Composite.ClipToLayer:
                    // This case mirrors the previous one with the roles of b and la swapped, and
                    // the result alpha is cna times the layer's coverage.
                    lb *= b;
                    float cna = 1f - b + lb;
                    if (la != 0f)
                    {
                        if (b == 0f)
                        {
                            // The same NaN CompositeAll covers above.
                            row[i] = layer[i];
                            row[i + 1] = layer[i + 1];
                            row[i + 2] = layer[i + 2];
                        }
                        else
                        {
                            float co = lb / cna;
                            for (int k = 0; k < 3; k++)
                            {
                                row[i + k] = comp[i + k] * co + layer[i + k] * (1f - co);
                            }
                        }
                    }

                    row[i + 3] = cna * la;
                    break;
                default:
                    // The backdrop alpha, layer alpha, blend alpha and coverage are all multiplied
                    // together.
                    float alpha = b * layer[i + 3] * lb * a;
                    if (alpha != 0f)
                    {
                        row[i] = comp[i];
                        row[i + 1] = comp[i + 1];
                        row[i + 2] = comp[i + 2];
                    }

                    row[i + 3] = alpha;
                    break;
            }
        }
    }

    /// <summary>
    /// One pixel at a time: pixels where either side is empty are skipped, the
    /// whole-pixel and colour-erase modes have their own functions, and the rest
    /// blend channel by channel, passing the layer's colour through for any mode
    /// without a formula.
    /// </summary>
    private static void Blend(int mode, float[] input, float[] layer, float[] comp, int start, int length)
    {
        // start and length count floats, so each step advances one pixel of four floats.
        for (int i = start; i < start + length; i += 4)
        {
            // The result alpha starts as the layer's, and only the colour-erase path overwrites
            // it.
            comp[i + 3] = layer[i + 3];
            // No colour is written into comp for these pixels. The composite functions' guards
            // test the same alphas, so they never read it.
            if (input[i + 3] == 0f || layer[i + 3] == 0f)
            {
                // Colour erase with nothing to erase from contributes nothing, so its alpha
                // becomes zero instead of the layer's.
                if (mode == ColorEraseLegacy || mode == ColorErase)
                {
                    comp[i + 3] = 0f;
                }

                continue;
            }

            switch (mode)
            {
                case LchHue or LchChroma or LchColor or LchLightness or HsvHue or HsvSaturation
                    or HslColor or HsvValue or LumaDarken or LumaLighten or Luminance:
                    BlendPixel(mode, input, layer, comp, i);
                    continue;
                case ColorEraseLegacy or ColorErase:
                    ColorErasePixel(input, layer, comp, i);
                    continue;
            }

            for (int k = 0; k < 3; k++)
            {
                float inp = input[i + k], lay = layer[i + k];
                // These formulas are not clamped, apart from HardLight's upper cap and
                // VividLight's bounds. Ids without an arm, such as PassThrough, take the layer's
                // value. HardMix example: inp 0.6 and lay 0.5 sum to 1.1, which gives 1.
                comp[i + k] = mode switch
                {
                    Addition => inp + lay,
                    Burn => 1f - SafeDivide(1f - inp, lay),
                    Darken => Math.Min(inp, lay),
                    Difference => Math.Abs(inp - lay),
                    Divide => SafeDivide(inp, lay),
                    Dodge => SafeDivide(inp, 1f - lay),
                    Exclusion => 0.5f - 2f * (inp - 0.5f) * (lay - 0.5f),
                    GrainExtract => inp - lay + 0.5f,
                    GrainMerge => inp + lay - 0.5f,
                    HardMix => inp + lay < 1f ? 0f : 1f,
                    HardLight => lay > 0.5f
                        ? Math.Min(1f - (1f - inp) * (1f - (lay - 0.5f) * 2f), 1f)
                        : Math.Min(inp * lay * 2f, 1f),
                    Lighten => Math.Max(inp, lay),
                    LinearBurn => inp + lay - 1f,
                    LinearLight => lay <= 0.5f
                        ? inp + 2f * lay - 1f
                        : inp + 2f * (lay - 0.5f),
                    Multiply => inp * lay,
                    Overlay => inp < 0.5f ? 2f * inp * lay : 1f - 2f * (1f - lay) * (1f - inp),
                    PinLight => lay > 0.5f
                        ? Math.Max(inp, 2f * (lay - 0.5f))
                        : Math.Min(inp, 2f * lay),
                    Screen => 1f - (1f - inp) * (1f - lay),
                    SoftLight => (1f - inp) * inp * lay + inp * (1f - (1f - inp) * (1f - lay)),
                    Subtract => inp - lay,
                    VividLight => lay <= 0.5f
                        ? Math.Max(1f - SafeDivide(1f - inp, 2f * lay), 0f)
                        : Math.Min(SafeDivide(inp, 2f * (1f - lay)), 1f),
                    _ => lay
                };
            }
        }
    }

    /// <summary>
    /// A near-zero numerator gives 0, so 0/0 yields 0 instead of NaN. Any other quotient is clamped
    /// to ±1e6, so Dodge with lay 1 and inp 0.5 gives 1e6 instead of infinity.
    /// </summary>
    private static float SafeDivide(float a, float b) =>
        Math.Abs(a) > Epsilon ? Math.Clamp(a / b, -1e6f, 1e6f) : 0f;

    /// <summary>
    /// The modes that blend a whole pixel at a time rather than channel by
    /// channel: LCh, HSV/HSL, LumaDarken, LumaLighten and Luminance.
    /// </summary>
    private static void BlendPixel(int mode, float[] input, float[] layer, float[] comp, int i)
    {
        // Lowercase names hold the backdrop and uppercase names hold the layer.
        float r = input[i], g = input[i + 1], b = input[i + 2];
        float R = layer[i], G = layer[i + 1], B = layer[i + 2];
        switch (mode)
        {
            case HsvHue:
                // Rescales the layer so its spread and maximum match the backdrop's, which keeps
                // the backdrop's saturation and value but the layer's hue. Example: layer (1,0,0)
                // and backdrop (0.3,0.5,0.3) give hue 0.2 and hBase 0.3, so the result is
                // (0.5,0.3,0.3).
                float hMin = Math.Min(Math.Min(R, G), B), hMax = Math.Max(Math.Max(R, G), B), hDiff = hMax - hMin;
                // A grey layer has no hue to give, so the backdrop passes through.
                if (hDiff > Epsilon)
                {
                    float rMin = Math.Min(Math.Min(r, g), b), rMax = Math.Max(Math.Max(r, g), b);
                    float rDiff = rMax - rMin, hue = (rMax != 0f ? rDiff / rMax : 0f) * rMax / hDiff;
                    float hBase = rMax - hMax * hue;
                    Set(comp, i, R * hue + hBase, G * hue + hBase, B * hue + hBase);
                }
                else
                {
                    Set(comp, i, r, g, b);
                }

                break;
            case HsvSaturation:
                // Rescales the backdrop's spread around its maximum until its saturation equals
                // the layer's. Example: backdrop (0.8,0.4,0.4) and layer saturation 0.25 give sat
                // 0.5 and sBase 0.4. The result is (0.8,0.6,0.6), whose saturation is 0.2/0.8 =
                // 0.25.
                float sMin = Math.Min(Math.Min(r, g), b), sMax = Math.Max(Math.Max(r, g), b), sDiff = sMax - sMin;
                if (sDiff > Epsilon)
                {
                    float SMin = Math.Min(Math.Min(R, G), B), SMax = Math.Max(Math.Max(R, G), B);
                    float sat = (SMax != 0f ? (SMax - SMin) / SMax : 0f) * sMax / sDiff;
                    float sBase = (1f - sat) * sMax;
                    Set(comp, i, r * sat + sBase, g * sat + sBase, b * sat + sBase);
                }
                else
                {
                    // A grey backdrop becomes flat at its maximum.
                    Set(comp, i, sMax, sMax, sMax);
                }

                break;
            case HslColor:
                float lMid = (Math.Min(Math.Min(r, g), b) + Math.Max(Math.Max(r, g), b)) / 2f;
                float LMid = (Math.Min(Math.Min(R, G), B) + Math.Max(Math.Max(R, G), B)) / 2f;
                // A layer at lightness 0 or 1 carries no colour, so the result is grey at the
                // backdrop's lightness.
                if (Math.Abs(LMid) > Epsilon && Math.Abs(1f - LMid) > Epsilon)
                {
                    bool lHigh = lMid > 0.5f, LHigh = LMid > 0.5f;
                    lMid = Math.Min(lMid, 1f - lMid);
                    LMid = Math.Min(LMid, 1f - LMid);
                    // lMid and LMid now hold each lightness's distance to the nearer of black or
                    // white. The layer is scaled and offset so that its lightness lands on the
                    // backdrop's. Example: layer (1,0,0) and a grey backdrop at 0.25 give scale
                    // 0.5 and offset 0, so the result is (0.5,0,0) with lightness 0.25.
                    float scale = lMid / LMid, offset = 0f;
                    if (lHigh)
                    {
                        offset += 1f - 2f * lMid;
                    }

                    if (LHigh)
                    {
                        offset += 2f * lMid - scale;
                    }

                    Set(comp, i, R * scale + offset, G * scale + offset, B * scale + offset);
                }
                else
                {
                    Set(comp, i, lMid, lMid, lMid);
                }

                break;
            case HsvValue:
                // Scales the backdrop so its maximum equals the layer's. Example: backdrop
                // (0.4,0.2,0.2) and layer maximum 0.8 give value 2, so the result is
                // (0.8,0.4,0.4).
                float vMax = Math.Max(Math.Max(r, g), b);
                float VMax = Math.Max(Math.Max(R, G), B);
                if (Math.Abs(vMax) > Epsilon)
                {
                    float value = VMax / vMax;
                    Set(comp, i, r * value, g * value, b * value);
                }
                else
                {
                    // A black backdrop has no colour to scale, so it becomes grey at the layer's
                    // maximum.
                    Set(comp, i, VMax, VMax, VMax);
                }

                break;
            // The LCh cases treat channel 0 as lightness and channels 1 and 2 as the a/b plane.
            // That is what they hold when the blend space is Lab, which is their default. This
            // case keeps the backdrop's lightness and chroma length and points them along the
            // layer's a/b direction.
            case LchHue:
                float ord = MathF.Sqrt(G * G + B * B);
                // A layer with no chroma has no direction, so the backdrop passes through.
                if (ord > Epsilon)
                {
                    float ora = MathF.Sqrt(g * g + b * b);
                    Set(comp, i, r, ora * G / ord, ora * B / ord);
                }
                else
                {
                    Set(comp, i, r, g, b);
                }

                break;
            // Keeps the backdrop's a/b direction and takes the layer's chroma length. A backdrop
            // with no chroma has no direction to scale.
            case LchChroma:
                float oca = MathF.Sqrt(g * g + b * b);
                if (oca > Epsilon)
                {
                    float ocb = MathF.Sqrt(G * G + B * B);
                    Set(comp, i, r, ocb * g / oca, ocb * b / oca);
                }
                else
                {
                    Set(comp, i, r, g, b);
                }

                break;
            // LchColor takes a and b whole from the layer, while LchLightness takes only channel
            // 0.
            case LchColor:
                Set(comp, i, r, G, B);
                break;
            case LchLightness:
                Set(comp, i, R, g, b);
                break;
            case LumaDarken:
            case LumaLighten:
                // Whichever pixel is darker or lighter by luminance is kept whole.
                float yr = LumaR * r + LumaG * g + LumaB * b;
                float yR = LumaR * R + LumaG * G + LumaB * B;
                // In both modes, a tie keeps the backdrop.
                if (mode == LumaDarken ? yr <= yR : yr >= yR)
                {
                    Set(comp, i, r, g, b);
                }
                else
                {
                    Set(comp, i, R, G, B);
                }

                break;
            default: // Luminance
                // Scales the backdrop so its luma equals the layer's. An all-zero backdrop stays
                // black, because the clamped factor multiplies zeros.
                float lum = SafeDivide(LumaR * R + LumaG * G + LumaB * B, LumaR * r + LumaG * g + LumaB * b);
                Set(comp, i, r * lum, g * lum, b * lum);
                break;
        }
    }

    private static void Set(float[] pixels, int i, float r, float g, float b)
    {
        pixels[i] = r;
        pixels[i + 1] = g;
        pixels[i + 2] = b;
    }

    /// <summary>
    /// Colour erase: finds the largest share of the layer colour any channel of
    /// the backdrop holds, removes it, and keeps that share as the alpha.
    /// </summary>
    private static void ColorErasePixel(float[] input, float[] layer, float[] comp, int i)
    {
        float maxComp = 0f;
        for (int k = 0; k < 3; k++)
        {
            // The clamped copies only decide the share, and the colour below is computed from the
            // unclamped values.
            float inp = Math.Clamp(input[i + k], 0f, 1f);
            float lay = Math.Clamp(layer[i + k], 0f, 1f);
            if (Math.Abs(inp - lay) > Epsilon)
            {
                // A channel above the layer's is measured toward white, and one below it toward
                // black. Example: backdrop 0.75 and layer 1 give (1 - 0.75)/1 = 0.25.
                maxComp = Math.Max(maxComp, inp > lay ? (inp - lay) / (1f - lay) : (lay - inp) / lay);
            }
        }

        if (maxComp > Epsilon)
        {
            for (int k = 0; k < 3; k++)
            {
                // This unmixes the layer from the backdrop. With backdrop 0.75, layer 1 and share
                // 0.25, (0.75 - 1)/0.25 + 1 = 0, so black remains at alpha 0.25.
                comp[i + k] = (input[i + k] - layer[i + k]) / maxComp + layer[i + k];
            }
        }
        else
        {
            // Nothing is left, so the colour is black.
            Set(comp, i, 0f, 0f, 0f);
        }

        comp[i + 3] = maxComp;
    }

    /// <summary>
    /// The legacy blend modes, which blend and composite in one step, taking the
    /// smaller of the two alphas as the layer's.
    /// </summary>
    private static void DrawLegacy(int mode, float[] row, float[] layer, float opacity,
        ReadOnlySpan<float> mask, int from, int to)
    {
        // A single stack buffer per call is reused for every pixel.
        Span<float> mixed = stackalloc float[3];
        for (int x = from; x < to; x++)
        {
            int i = x * 4;
            float a = row[i + 3];
            // The row's alpha is read but never written, so legacy modes leave the backdrop's
            // alpha as it was.
            float alpha = Math.Min(a, layer[i + 3]) * opacity * MaskAt(mask, x - from);
            // Example: backdrop alpha 1 and alpha 0.5 give t 1 and ratio 0.5, a half mix of the
            // blend over the backdrop.
            float t = a + (1f - a) * alpha;
            if (alpha == 0f || t == 0f)
            {
                continue;
            }

            float ratio = alpha / t;
            if (mode is HueLegacy or SaturationLegacy or ColorLegacy or ValueLegacy)
            {
                LegacyColour(mode, row, layer, i, mixed);
            }
            else
            {
                for (int k = 0; k < 3; k++)
                {
                    float bot = row[i + k], lay = layer[i + k];
                    // Unlike the non-legacy formulas, several of these clamp their results. Hard
                    // light and the grain modes use 0.5019608f where the non-legacy ones use 0.5.
                    mixed[k] = mode switch
                    {
                        MultiplyLegacy => bot * lay,
                        ScreenLegacy => 1f - (1f - bot) * (1f - lay),
                        DifferenceLegacy => Math.Abs(bot - lay),
                        AdditionLegacy => Math.Clamp(bot + lay, 0f, 1f),
                        SubtractLegacy => Math.Clamp(bot - lay, 0f, 1f),
                        DarkenLegacy => Math.Min(bot, lay),
                        LightenLegacy => Math.Max(bot, lay),
                        DivideLegacy => ClampNaN(bot / lay, 1f),
                        DodgeLegacy => ClampNaN(bot / (1f - lay), 1f),
                        BurnLegacy => ClampNaN(1f - (1f - bot) / lay, 1f),
                        HardLightLegacy => lay > 0.5019608f
                            ? Math.Min(1f - (1f - bot) * (1f - (lay - 0.5019608f) * 2f), 1f)
                            : Math.Min(bot * lay * 2f, 1f),
                        GrainExtractLegacy => Math.Clamp(bot - lay + 0.5019608f, 0f, 1f),
                        GrainMergeLegacy => Math.Clamp(bot + lay - 0.5019608f, 0f, 1f),
                        // Overlay and soft light alike.
                        _ => (1f - bot) * bot * lay + bot * (1f - (1f - bot) * (1f - lay))
                    };
                }
            }

            for (int k = 0; k < 3; k++)
            {
                row[i + k] = mixed[k] * ratio + row[i + k] * (1f - ratio);
            }
        }
    }

    /// <summary>
    /// Clamps to [0, 1], returning <paramref name="nan"/> where the value is NaN.
    /// </summary>
    private static float ClampNaN(float value, float nan) =>
        float.IsNaN(value) ? nan : value < 0f ? 0f : value < 1f ? value : 1f;

    /// <summary>
    /// The legacy hue, saturation, color and value modes: hue is taken from the
    /// layer only where the layer has saturation.
    /// </summary>
    private static void LegacyColour(int mode, float[] row, float[] layer, int i, Span<float> mixed)
    {
        // Color goes through HSL, and the other three go through HSV.
        if (mode == ColorLegacy)
        {
            (double l, double s, _) = ToHsl(layer[i], layer[i + 1], layer[i + 2]);
            double luminance = ToHsl(row[i], row[i + 1], row[i + 2]).L;
            // Combines the layer's first two HSL values with the backdrop's lightness. For a grey
            // layer the saturation is 0, so FromHsl returns grey before it reads the hue of -1.
            FromHsl(l, s, luminance, mixed);
            return;
        }

        (double h, double ls, double lv) = ToHsv(layer[i], layer[i + 1], layer[i + 2]);
        (double a, double sa, double va) = ToHsv(row[i], row[i + 1], row[i + 2]);
        switch (mode)
        {
            case HueLegacy:
                // ToHsv reports saturation 0 for a near-grey layer, and the backdrop's hue is then
                // kept.
                if (ls != 0.0)
                {
                    a = h;
                }

                break;
            case SaturationLegacy:
                sa = ls;
                break;
            default:
                va = lv;
                break;
        }

        FromHsv(a, sa, va, mixed);
    }

    /// <summary>RGB to HSV, with hue as a fraction of a turn.</summary>
    private static (double H, double S, double V) ToHsv(double r, double g, double b)
    {
        double max = Math.Max(r, Math.Max(g, b));
        double min = Math.Min(r, Math.Min(g, b));
        double c = max - min;
        // A spread of 0.0001 or less counts as grey. Returning early also keeps c/max from
        // dividing by zero on black.
        if (c <= 0.0001)
        {
            return (0.0, 0.0, max);
        }

        double s = c / max;
        // Hue is first computed in sextants, with red at 0, green at 2 and blue at 4. Example:
        // (0,0,1) gives 4, and 4/6 ≈ 0.667 of a turn.
        double h = r == max ? (g - b) / c : g == max ? 2.0 + (b - r) / c : 4.0 + (r - g) / c;
        h /= 6.0;
        // Negative hues, from red toward magenta where b > g, wrap to the top of the turn.
        if (h < 0)
        {
            h += 1.0;
        }
        else if (h > 1.0)
        {
            h -= 1.0;
        }

        return (h, s, max);
    }

    private static void FromHsv(double h, double s, double v, Span<float> rgb)
    {
        if (s == 0d)
        {
            rgb[0] = rgb[1] = rgb[2] = (float)v;
            return;
        }

        // A hue of exactly 1 is the same as 0, and mapping it keeps the sextant within 0 to 5.
        double scaled = h == 1.0 ? 0.0 : h * 6.0;
        int sextant = (int)Math.Floor(scaled);
        double f = scaled - sextant;
        // p, q and t are the low, falling and rising channel values within the sextant.
        double p = v * (1.0 - s), q = v * (1.0 - s * f), t = v * (1.0 - s * (1.0 - f));
        (double R, double G, double B) = sextant switch
        {
            0 => (v, t, p),
            1 => (q, v, p),
            2 => (p, v, t),
            3 => (p, q, v),
            4 => (t, p, v),
            _ => (v, p, q)
        };
        rgb[0] = (float)R;
        rgb[1] = (float)G;
        rgb[2] = (float)B;
    }

    /// <summary>RGB to HSL, with hue -1 when grey.</summary>
    private static (double H, double S, double L) ToHsl(double r, double g, double b)
    {
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        double l = (max + min) / 2.0;
        // Grey gives hue -1, so callers must not read the hue when the saturation is 0.
        if (max == min)
        {
            return (-1.0, 0.0, l);
        }

        // Divides by max+min at or below half lightness and by 2-max-min above it.
        double c = max - min, s = l <= 0.5 ? c / (max + min) : c / (2.0 - max - min);
        double h = max == r ? (g - b) / c : max == g ? 2.0 + (b - r) / c : 4.0 + (r - g) / c;
        h /= 6.0;
        if (h < 0d)
        {
            h += 1.0;
        }

        return (h, s, l);
    }

    /// <summary>
    /// HSL to RGB; <see cref="HslValue"/> takes its hue in sextants, 0 to 6.
    /// </summary>
    private static void FromHsl(double h, double s, double l, Span<float> rgb)
    {
        if (s == 0d)
        {
            rgb[0] = rgb[1] = rgb[2] = (float)l;
            return;
        }

        // n2 and n1 are the top and bottom channel values. Each channel reads them at its own hue
        // offset in sextants, with red two ahead of green and blue two behind. Example: red at l
        // 0.5 and s 1 gives n2 1 and n1 0, and hues 2, 0 and -2 (wrapped to 4) give (1,0,0).
        double n2 = l <= 0.5 ? l * (1.0 + s) : l + s - l * s, n1 = 2.0 * l - n2;
        rgb[0] = (float)HslValue(n1, n2, h * 6.0 + 2.0);
        rgb[1] = (float)HslValue(n1, n2, h * 6.0);
        rgb[2] = (float)HslValue(n1, n2, h * 6.0 - 2.0);
    }

    private static double HslValue(double n1, double n2, double hue)
    {
        // For hues between 0 and 1, the offsets keep the value within -2 to 8, so one wrap is
        // enough.
        if (hue > 6.0)
        {
            hue -= 6.0;
        }
        else if (hue < 0.0)
        {
            hue += 6.0;
        }

        // The value rises over sextants 0 to 1, stays at the top from 1 to 3, falls from 3 to 4,
        // and stays at the bottom after that.
        return hue < 1d ? n1 + (n2 - n1) * hue : hue < 3d ? n2 :
            hue < 4d ? n1 + (n2 - n1) * (4.0 - hue) : n1;
    }

    /// <summary>
    /// Behind: the layer is drawn under the backdrop. Clipped to the backdrop,
    /// only pixels the backdrop leaves empty take the layer's colour.
    /// </summary>
    private static void DrawBehind(Composite how, float[] row, float[] layer, float opacity,
        ReadOnlySpan<float> mask, int from, int to)
    {
        for (int x = from; x < to; x++)
        {
            int i = x * 4;
            float a = row[i + 3];
            // The clipped branch copies the layer's colour into empty backdrop pixels without
            // reading the layer's alpha, opacity or mask. Their alpha stays 0.
            if (how == Composite.ClipToBackdrop)
            {
                if (a == 0f)
                {
                    Set(row, i, layer[i], layer[i + 1], layer[i + 2]);
                }
            }
            else
            {
                float alpha = layer[i + 3] * opacity * MaskAt(mask, x - from);
                // This places the backdrop over the layer, with ratio a/t as the backdrop's share.
                // Example: a 0.5 and full layer coverage give t 1 and a half-and-half mix.
                float t = alpha + (1f - alpha) * a;
                if (t != 0f)
                {
                    float ratio = a / t;
                    for (int k = 0; k < 3; k++)
                    {
                        row[i + k] = row[i + k] * ratio + layer[i + k] * (1f - ratio);
                    }
                }
                else
                {
                    // With no alpha on either side the mix would divide zero by
                    // zero; the layer's colour is stored instead.
                    Set(row, i, layer[i], layer[i + 1], layer[i + 2]);
                }

                row[i + 3] = t;
            }
        }
    }

    /// <summary>
    /// Erase removes the layer's coverage from the backdrop.
    /// </summary>
    private static void DrawErase(Composite how, float[] row, float[] layer, float opacity,
        ReadOnlySpan<float> mask, int from, int to)
    {
        for (int x = from; x < to; x++)
        {
            int i = x * 4;
            float b = row[i + 3];
            float alpha = layer[i + 3] * opacity * MaskAt(mask, x - from);
            // Any composite but Union scales the backdrop alpha by 1 - coverage. Example: b 1 and
            // coverage 0.25 leave 0.75.
            if (how != Composite.Union)
            {
                row[i + 3] = (1f - alpha) * b;
                continue;
            }

            // Union keeps what exactly one side covers. Example: b 1 and coverage 1 give 0, while
            // b 0 and coverage 1 give 1 with the layer's colour.
            float t = b + alpha - 2f * b * alpha;
            if (t != 0f)
            {
                float ratio = (1f - b) * alpha / t;
                for (int k = 0; k < 3; k++)
                {
                    row[i + k] = ratio * layer[i + k] + (1f - ratio) * row[i + k];
                }
            }

            row[i + 3] = t;
        }
    }

    /// <summary>
    /// Merge lets the layer fill in the alpha the backdrop lacks.
    /// </summary>
    private static void DrawMerge(Composite how, float[] row, float[] layer, float opacity,
        ReadOnlySpan<float> mask, int from, int to)
    {
        for (int x = from; x < to; x++)
        {
            int i = x * 4;
            float b = row[i + 3];
            float alpha = layer[i + 3] * opacity * MaskAt(mask, x - from);
            if (how == Composite.ClipToBackdrop)
            {
                // When clipped, only the coverage beyond what the backdrop lacks replaces backdrop
                // colour, and the alpha is kept. Example: b 0.8 and coverage 0.5 give 0.5 - 0.2 =
                // 0.3 and ratio 0.3/0.8 = 0.375.
                alpha -= 1f - b;
                if (alpha > 0f)
                {
                    float ratio = alpha / b;
                    for (int k = 0; k < 3; k++)
                    {
                        row[i + k] += (layer[i + k] - row[i + k]) * ratio;
                    }
                }

                continue;
            }

            // Union caps the backdrop at what the layer leaves, so t stays at or below 1 for
            // coverage between 0 and 1. Example: b 0.8 and coverage 0.5 make b 0.5, t 1 and ratio
            // 0.5.
            b = Math.Min(b, 1f - alpha);
            float t = b + alpha;
            if (t != 0f)
            {
                float ratio = alpha / t;
                for (int k = 0; k < 3; k++)
                {
                    row[i + k] += (layer[i + k] - row[i + k]) * ratio;
                }
            }

            row[i + 3] = t;
        }
    }

    /// <summary>
    /// Split subtracts the layer's coverage from the backdrop's alpha.
    /// </summary>
    private static void DrawSplit(Composite how, float[] row, float[] layer, float opacity,
        ReadOnlySpan<float> mask, int from, int to)
    {
        for (int x = from; x < to; x++)
        {
            int i = x * 4;
            float b = row[i + 3];
            float alpha = layer[i + 3] * opacity * MaskAt(mask, x - from);
            if (how != Composite.Union)
            {
                // Composites other than Union floor the alpha at zero and keep the backdrop's
                // colour.
                row[i + 3] = Math.Max(b - alpha, 0f);
            }
            else if (alpha <= b)
            {
                row[i + 3] = b - alpha;
            }
            else
            {
                // The layer's alpha exceeds the backdrop's: the remainder keeps
                // the layer's colour.
                Set(row, i, layer[i], layer[i + 1], layer[i + 2]);
                // Example: b 0.3 and coverage 0.8 leave alpha 0.5.
                row[i + 3] = alpha - b;
            }
        }
    }

    // sRGB's transfer function, both ways.
    public static float ToPerceptual(float linear) =>
        linear <= 0.0031308f ? 12.92f * linear : 1.055f * MathF.Pow(linear, 1f / 2.4f) - 0.055f;

    /// <summary>
    /// This is the inverse of the curve above. Example: 0.5 gives about 0.214.
    /// </summary>
    public static float ToLinear(float perceptual) =>
        perceptual <= 0.04045f ? perceptual / 12.92f : MathF.Pow((perceptual + 0.055f) / 1.055f, 2.4f);

    /// <summary>
    /// Converts in place, through the RGB/XYZ matrix pair for Lab or the
    /// transfer function above.
    /// </summary>
    public static void Convert(Span<float> pixels, Space from, Space to)
    {
        // Equal spaces do nothing, which Draw relies on when a buffer is already in the composite
        // space.
        if (from == to)
        {
            return;
        }

        // Every route passes through linear: Lab is decoded first, perceptual is linearised, and
        // then the target encoding is applied. Only the first three floats of each pixel change,
        // and alpha is left alone.
        if (from == Space.Lab)
        {
            // The span is walked in steps of four, so it must hold whole pixels for Slice to stay
            // in range.
            for (int i = 0; i < pixels.Length; i += 4)
            {
                LabToLinear(pixels.Slice(i, 3));
            }

            from = Space.Linear;

            // The XYZ->RGB matrix already produces linear RGB.
            if (to == Space.Linear)
            {
                return;
            }
        }

        if (from == Space.Perceptual)
        {
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = ToLinear(pixels[i]);
                pixels[i + 1] = ToLinear(pixels[i + 1]);
                pixels[i + 2] = ToLinear(pixels[i + 2]);
            }

            if (to == Space.Linear)
            {
                return;
            }
        }

        if (to == Space.Perceptual)
        {
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = ToPerceptual(pixels[i]);
                pixels[i + 1] = ToPerceptual(pixels[i + 1]);
                pixels[i + 2] = ToPerceptual(pixels[i + 2]);
            }

            return;
        }

        // Only a Lab target reaches this point, starting from linear or from perceptual after it
        // was linearised.
        for (int i = 0; i < pixels.Length; i += 4)
        {
            LinearToLab(pixels.Slice(i, 3));
        }
    }

    // Linear RGB to CIE Lab through XYZ, against a D50 white.
    private static void LinearToLab(Span<float> c)
    {
        // F is the cube root above LabEpsilon and a straight line at or below it.
        static float F(float t) => t > LabEpsilon ? MathF.Cbrt(t) : (LabKappa * t + 16f) / 116f;

        float r = c[0], g = c[1], b = c[2];
        float fX = F(((0.43603516f * r) + (0.38511658f * g) + (0.14305115f * b)) / WhiteX);
        // No white division is needed for Y, and its row is the luma weights.
        float fY = F((LumaR * r) + (LumaG * g) + (LumaB * b));
        float fZ = F(((0.01391602f * r) + (0.09706116f * g) + (0.7139282f * b)) / WhiteZ);
        // Lightness comes from Y, a from X against Y, and b from Y against Z.
        c[0] = (116f * fY) - 16f;
        c[1] = 500f * (fX - fY);
        c[2] = 200f * (fY - fZ);
    }

    private static void LabToLinear(Span<float> c)
    {
        // Cubed back up, or linear below the cube root's cutoff.
        static float Inverse(float h) => h * h * h > LabEpsilon ? h * h * h : (116f * h - 16f) / LabKappa;
        // s recovers the lightness term, and adding or subtracting the a and b terms recovers the
        // other two.
        float s = (c[0] + 16f) / 116f;
        float y = s + (c[1] / 500f), z = s - (c[2] / 200f);
        float x = Inverse(y) * WhiteX;
        // Y tests lightness against its own cutoff instead of cubing and comparing, and uses L/κ
        // below that cutoff.
        float Y = c[0] > 8.000001f ? s * s * s : c[0] / LabKappa;
        float Z = Inverse(z) * WhiteZ;
        // Converts XYZ back to linear RGB.
        c[0] = (3.1340513f * x) - (1.6170278f * Y) - (0.4906522f * Z);
        c[1] = (-0.97876275f * x) + (1.9161422f * Y) + (0.03344963f * Z);
        c[2] = (0.07194258f * x) - (0.22897118f * Y) + (1.4052184f * Z);
    }

    /// <summary>
    /// SpaceOf maps stored 1 and 3 to these same numbers, while stored 2 and 4 both give
    /// Perceptual.
    /// </summary>
    internal enum Space
    {
        Linear = 1,
        Perceptual,
        Lab
    }

    /// <summary>
    /// How the layer's alpha and the backdrop's combine after blending.
    /// </summary>
    internal enum Composite
    {
        /// <summary>
        /// Numbered 1 to 4 so that Resolve can cast a stored magnitude directly.
        /// </summary>
        Union = 1,
        ClipToBackdrop,
        ClipToLayer,
        Intersection
    }

    /// <summary>
    /// A resolved mode: its id, the spaces it blends and composites in, and how
    /// it composites.
    /// </summary>
    internal readonly record struct Mode(int Id, Space BlendSpace, Space CompositeSpace, Composite Composite);

    /// <summary>
    /// Per-render buffers for the converted inputs and the blend result, owned by
    /// a single-threaded render rather than allocated per line.
    /// </summary>
    internal sealed class Scratch
    {
        /// <summary>
        /// Each buffer holds width pixels of four floats, indexed by absolute pixel position. width
        /// must therefore cover every to value passed to Draw.
        /// </summary>
        public Scratch(int width)
        {
            In = new float[width * 4];
            Layer = new float[width * 4];
            Comp = new float[width * 4];
        }

        public float[] In { get; }

        public float[] Layer { get; }

        public float[] Comp { get; }
    }
}
