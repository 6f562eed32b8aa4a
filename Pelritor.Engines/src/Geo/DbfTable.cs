namespace Pelritor.Engines.Geo;

/// <summary>
/// One column of a dBASE table.
/// </summary>
internal sealed record DbfField(string Name, char Type, int Length, int Decimals);

/// <summary>
/// A decoded dBASE table.
/// </summary>
internal sealed class DbfTable
{
    public List<DbfField> Fields { get; } = [];

    public List<object?[]> Rows { get; } = [];
}
