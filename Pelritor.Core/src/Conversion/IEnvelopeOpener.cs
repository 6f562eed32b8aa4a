namespace Pelritor.Core.Conversion;

// A container format that can be read through as another format.
public interface IEnvelopeOpener
{
    // Whether the format is a container of this kind at all.
    bool Opens(string format);

    // The format inside, identified by reading the file; null leaves the file
    // to the format it was received as.
    string? InnerFormat(string path, string format);
}
