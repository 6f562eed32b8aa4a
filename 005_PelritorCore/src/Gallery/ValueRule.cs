namespace Pelritor.Core.Gallery;

internal abstract record ValueRule
{
    public bool Nullable { get; init; }
}
