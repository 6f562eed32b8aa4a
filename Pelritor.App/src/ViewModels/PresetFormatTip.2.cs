using System.Collections.Generic;

namespace Pelritor.App.ViewModels;

/// <summary>One symbol row in a format hover.</summary>
public sealed class PresetFormatTipRow
{
    public string Kind { get; set; } = "";
    public string Names { get; set; } = "";
}

/// <summary>The format hover: a short line and what understands it.</summary>
public sealed class PresetFormatTip
{
    public string AnyFile { get; set; } = "";
    public string WorksWith { get; set; } = "";
    public IReadOnlyList<PresetFormatTipRow> Rows { get; init; }
        = System.Array.Empty<PresetFormatTipRow>();
    public string Footer { get; set; } = "";
    public bool ShowFooter => !string.IsNullOrEmpty(Footer);
}
