/*
 * Holds an error page's fixed title; HasTitle is false when it is null or empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelritor.App.ViewModels.Pages;

public sealed class ErrorPageViewModel : ObservableObject
{
    public string Title { get; }
    public bool HasTitle => !string.IsNullOrEmpty(Title);

    public ErrorPageViewModel(string title) => Title = title;
}
