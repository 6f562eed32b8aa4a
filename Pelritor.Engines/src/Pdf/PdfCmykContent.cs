/*
 * Decides whether chosen pages of a PDF draw in CMYK and, if they do, fetches a CMYK output-intent
 * ICC profile. Inspect opens the file with PdfPig in lenient mode and checks at most MaxPages
 * valid zero-based page indexes. UsesCmyk tries cheaper checks first: content operators, then
 * letter and path colors, then images, and finally a walk over the resource dictionaries. The
 * helpers Get, Dictionary and Resolve follow indirect references with bounded hops, so broken or
 * cyclic references give null instead of looping. Any failure other than cancellation yields
 * default Findings: no CMYK and no profile.
 */
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Colors;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Graphics.Operations.SpecialGraphicsState;
using UglyToad.PdfPig.Tokens;

namespace Pelritor.Engines.Pdf;

/// <summary>
/// Detects CMYK drawing on a source's pages and finds its CMYK output
/// intent profile.
/// </summary>
internal static class PdfCmykContent
{
    /// <summary>
    /// Caps how many valid pages are inspected per call.
    /// </summary>
    internal const int MaxPages = 20;
    /// <summary>
    /// Caps how many distinct resource dictionaries the walk visits.
    /// </summary>
    private const int MaxResources = 500;

    public readonly record struct Findings(bool UsesCmyk, byte[]? OutputProfile);

    public static Findings Inspect(string path, IReadOnlyList<int> pages)
    {
        try
        {
            using PdfDocument pdf = PdfDocument.Open(path, new ParsingOptions
            {
                UseLenientParsing = true,
                SkipMissingFonts = true,
            });

            // Out-of-range indexes are dropped before Take, so the cap counts only real pages.
            // GetPage is one-based, and Any stops at the first CMYK page.
            bool uses = pages.Where(p => p >= 0 && p < pdf.NumberOfPages)
                .Take(MaxPages)
                .Any(p => UsesCmyk(pdf, pdf.GetPage(p + 1)));

            // The profile is looked up only when CMYK use was found.
            return new Findings(uses, uses ? OutputProfile(pdf) : null);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return default;
        }
    }

    private static bool UsesCmyk(PdfDocument pdf, Page page)
    {
        // Covers the k/K operators and cs/CS operators that select DeviceCMYK by name.
        if (page.Operations.Any(op => op is SetNonStrokeColorDeviceCmyk
                or SetStrokeColorDeviceCmyk ||
            op is SetNonStrokeColorSpace { Name.Data: "DeviceCMYK" } ||
            op is SetStrokeColorSpace { Name.Data: "DeviceCMYK" }))
            return true;
        if (page.Letters.Any(l => IsCmyk(l.FillColor) || IsCmyk(l.StrokeColor)) ||
            page.Paths.Any(p => IsCmyk(p.FillColor) || IsCmyk(p.StrokeColor)))
            return true;
        if (page.GetImages().Any(image => IsCmyk(pdf, image.ColorSpaceDetails)))
            return true;
        return ResourcesUseCmyk(pdf, page.Dictionary);
    }

    private static bool IsCmyk(IColor? color)
        => color?.ColorSpace == ColorSpace.DeviceCMYK;

    /// <summary>
    /// An ICC space counts when it has four components, and an indexed space counts by its base.
    /// Separation and DeviceN count regardless of their alternate space.
    /// </summary>
    private static bool IsCmyk(PdfDocument pdf, ColorSpaceDetails? details)
        => details switch
        {
            ICCBasedColorSpaceDetails icc => icc.NumberOfColorComponents == 4,
            IndexedColorSpaceDetails indexed => IsCmyk(pdf, indexed.BaseColorSpace),
            _ => details?.Type is ColorSpace.DeviceCMYK
                or ColorSpace.Separation or ColorSpace.DeviceN,
        };

    /// <summary>
    /// Walks the page's resources, following Form XObjects and patterns
    /// into their own /Resources, so a CMYK fill invoked by a `Do` is
    /// reachable here.
    /// </summary>
    private static bool ResourcesUseCmyk(PdfDocument pdf, DictionaryToken page)
    {
        // The walk is depth-first over a stack. The seen set compares by reference, so a
        // dictionary reached through several forms or patterns is examined once, and cycles end.
        Stack<DictionaryToken> spaces = new();
        if (Inherited(pdf, page, "Resources") is { } root)
            spaces.Push(root);

        HashSet<DictionaryToken> seen = new(ReferenceEqualityComparer.Instance);
        while (spaces.Count > 0 && seen.Count < MaxResources)
        {
            DictionaryToken resources = spaces.Pop();
            if (!seen.Add(resources)) continue;

            foreach (IToken entry in Entries(pdf, resources, "ColorSpace"))
                if (IsCmykSpace(pdf, entry, 0)) return true;
            // Shading entries may be streams; Dictionary then uses the stream's dictionary.
            foreach (IToken entry in Entries(pdf, resources, "Shading"))
                if (IsCmykSpace(pdf, Get(pdf, Dictionary(pdf, entry), "ColorSpace"), 0))
                    return true;
            foreach (IToken entry in Entries(pdf, resources, "Pattern"))
            {
                DictionaryToken? pattern = Dictionary(pdf, entry);
                if (IsCmykSpace(pdf, Get(pdf, Dictionary(pdf,
                        Get(pdf, pattern, "Shading")), "ColorSpace"), 0)) return true;
                if (Dictionary(pdf, Get(pdf, pattern, "Resources")) is { } nested)
                    spaces.Push(nested);
            }
            foreach (IToken entry in Entries(pdf, resources, "XObject"))
            {
                DictionaryToken? xObject = Dictionary(pdf, entry);
                // Image XObjects are judged by their own color space and not descended into; any
                // other XObject with /Resources is pushed for a later pass.
                if (Get(pdf, xObject, "Subtype") is NameToken { Data: "Image" })
                {
                    if (IsCmykSpace(pdf, Get(pdf, xObject, "ColorSpace"), 0))
                        return true;
                    continue;
                }
                if (Dictionary(pdf, Get(pdf, xObject, "Resources")) is { } nested)
                    spaces.Push(nested);
            }
        }
        return false;
    }

    private static bool IsCmykSpace(PdfDocument pdf, IToken? token, int depth)
    {
        switch (Resolve(pdf, token))
        {
            // The short form CMYK is accepted alongside DeviceCMYK.
            case NameToken { Data: "DeviceCMYK" or "CMYK" }: return true;
            case ArrayToken { Length: > 0 } array
                when Resolve(pdf, array[0]) is NameToken name:
                switch (name.Data)
                {
                    // An ICC space is CMYK when its profile stream's /N is the integer 4.
                    case "ICCBased" when array.Length > 1:
                        return Get(pdf, Dictionary(pdf, array[1]), "N") is NumericToken
                            { Int: 4 };
                    case "Separation" or "DeviceN":
                        return true;
                    case "Indexed" or "I" or "Pattern"
                        when array.Length > 1 && depth < 4:
                        return IsCmykSpace(pdf, array[1], depth + 1);
                    default:
                        return false;
                }
        }
        return false;
    }

    private static byte[]? OutputProfile(PdfDocument pdf)
    {
        if (Get(pdf, pdf.Structure.Catalog.CatalogDictionary, "OutputIntents")
            is not ArrayToken intents) return null;

        foreach (IToken entry in intents.Data)
        {
            if (Get(pdf, Dictionary(pdf, entry), "DestOutputProfile")
                is not StreamToken stream) continue;
            byte[] profile = stream.Decode(pdf.Structure.FilterProvider,
                pdf.Structure.TokenScanner).ToArray();
            // An ICC header is 128 bytes, and bytes 16–19 hold the data color space signature. The
            // first intent whose profile reads CMYK there is returned.
            if (profile.Length >= 128 && profile.AsSpan(16, 4).SequenceEqual("CMYK"u8))
                return profile;
        }
        return null;
    }

    /// <summary>
    /// Resources may sit on a page-tree ancestor, so the /Parent chain is climbed until one is
    /// found, for at most 32 levels.
    /// </summary>
    private static DictionaryToken? Inherited(PdfDocument pdf, DictionaryToken? page,
        string key)
    {
        DictionaryToken? node = page;
        for (int guard = 0; node is not null && guard < 32;
             node = Dictionary(pdf, Get(pdf, node, "Parent")), guard++)
            if (Dictionary(pdf, Get(pdf, node, key)) is { } value)
                return value;
        return null;
    }

    /// <summary>
    /// Returns the values of the sub-dictionary under key, or an empty sequence when it is absent
    /// or not a dictionary.
    /// </summary>
    private static IEnumerable<IToken> Entries(PdfDocument pdf, DictionaryToken? dictionary,
        string key)
        => Dictionary(pdf, Get(pdf, dictionary, key))?.Data.Values ?? [];

    private static IToken? Get(PdfDocument pdf, DictionaryToken? dictionary, string key)
        => dictionary is not null && dictionary.Data.TryGetValue(key, out IToken? value)
            ? Resolve(pdf, value) : null;

    private static DictionaryToken? Dictionary(PdfDocument pdf, IToken? token)
        => Resolve(pdf, token) switch
        {
            DictionaryToken dictionary => dictionary,
            StreamToken stream => stream.StreamDictionary,
            _ => null,
        };

    /// <summary>
    /// Follows at most eight reference hops. A token that is still a reference after that, or an
    /// object that cannot be found, gives null.
    /// </summary>
    private static IToken? Resolve(PdfDocument pdf, IToken? token)
    {
        for (int guard = 0; token is IndirectReferenceToken reference && guard < 8;
             guard++)
            token = pdf.Structure.GetObject(reference.Data)?.Data;
        return token is IndirectReferenceToken ? null : token;
    }
}
