/*
 * Holds one model entry for binding: name, size text and cloud flag are fixed at creation, while
 * the action button's text, enabled state and deleting state can change and notify.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.App.Services;
using Pelritor.Core.Localization;

namespace Pelritor.App.ViewModels;

public sealed partial class OllamaModelItem : ObservableObject
{
    public string Name { get; init; } = "";
    public string SizeFormatted { get; init; } = "";
    public bool IsCloud { get; init; }
    [ObservableProperty] private string _actionText = "";
    [ObservableProperty] private bool _isUsing;
    [ObservableProperty] private bool _isActionEnabled = true;
    [ObservableProperty] private bool _isDeleting;
    /// <summary>
    /// Names the delete button after its own model, so each row's button can be told apart by name.
    /// </summary>
    public string DeleteAutomationName => "Delete " + Name;
}
