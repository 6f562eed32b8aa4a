/*
 * The converters the engines registered, as the app sees them.
 */
using Pelritor.Core.Conversion;

namespace Pelritor.App.Services;

public sealed class ConverterCatalog
{
    public ConverterCatalog(IReadOnlyList<IConverter> converters) => All = converters;

    public IReadOnlyList<IConverter> All { get; }
}
