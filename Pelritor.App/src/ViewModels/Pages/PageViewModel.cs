using CommunityToolkit.Mvvm.ComponentModel;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>A page of the main window, with its title.</summary>
public abstract class PageViewModel : ObservableObject
{
    public abstract string Title { get; }
}
