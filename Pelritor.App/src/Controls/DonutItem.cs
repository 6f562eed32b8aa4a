/*
 * Immutable menu entry holding its label, caption, enabled state, notices, optional child entries
 * and label display settings.
 */
using Pelritor.Core.Presets;

namespace Pelritor.App.Controls;

public sealed class DonutItem
{
    public required string Id { get; init; }
    public required string Label { get; init; }
    public string? Caption { get; init; }
    public bool KeepsCaption { get; init; }
    public bool IsEnabled { get; init; } = true;
    public string? DisabledReason { get; init; }
    public string? OrdinaryConversionNotice { get; init; }
    public IReadOnlyList<DonutItem>? Children { get; init; }

    // Preset-driven label data
    public string? FullName { get; init; }
    public string? IconKey { get; init; }
    public LabelShow? Show { get; init; }
    public LabelDirection? Direction { get; init; }

    public bool IsGroup => Children is not null;
    /// <summary>
    /// An empty child list still counts as a group but cannot expand, while null children mean a
    /// plain entry.
    /// </summary>
    public bool CanExpand => Children is { Count: > 0 };
}
