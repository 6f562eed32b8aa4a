namespace Pelritor.Core.Conversion;

// Image-to-image format rules.
public interface IImageTransformer
{
    // Whether the transformer carries this pair.
    bool Transforms(string from, string to);
}
