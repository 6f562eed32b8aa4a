namespace Pelritor.Engines.Infrastructure;

internal static partial class ComplexScripts
{
    /// <summary>
    /// The first letter the classifier names in a document: a zip package is searched part by part, any
    /// other file as text.
    /// </summary>
    private static string? FindInFile(string path, string format, Classifier classifier, int skipBelow)
        => IsZip(path)
            ? FindInPackage(path, format, classifier, skipBelow)
            : FindInText(path, classifier, skipBelow);
}
