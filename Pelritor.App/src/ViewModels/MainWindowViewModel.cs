/*
 * The main window's state: its pages in navigation order, the page shown, and whether the window
 * is wide enough for two-column layouts (IsWide, which pages bind through the window). A page is
 * created the first time it is shown and kept; a page whose view or view model cannot be built is
 * shown as an ErrorPage with its title.
 */
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.App.ViewModels.Pages;
using Pelritor.App.Views.Pages;
using Pelritor.Core.Localization;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.ViewModels;

/// <summary>One entry of the navigation: its title key, icon and how to build its page.</summary>
public sealed class MainPageItem(string key, string titleKey, string iconKey, Func<Control>? create)
{
    public string Key { get; } = key;
    public string TitleKey { get; } = titleKey;
    public string IconKey { get; } = iconKey;
    /// <summary>Null while the page is not part of this build.</summary>
    internal Func<Control>? Create { get; } = create;
    internal Control? Page { get; set; }
}

public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>Wider than this, pages lay out in two columns.</summary>
    public const double WideWidth = 1100;

    private readonly ILocalizer _loc;
    private readonly ILogger _log;

    public MainWindowViewModel(ILocalizer loc, ILogger<MainWindowViewModel> log, IReadOnlyList<MainPageItem> pages)
    {
        _loc = loc;
        _log = log;
        Pages = pages;
        SelectedPage = pages[0];
    }

    public IReadOnlyList<MainPageItem> Pages { get; }

    [ObservableProperty] public partial MainPageItem SelectedPage { get; set; }

    [ObservableProperty] public partial Control? CurrentPage { get; private set; }

    [ObservableProperty] public partial bool IsWide { get; set; }

    partial void OnSelectedPageChanged(MainPageItem value) => CurrentPage = Load(value);

    private Control Load(MainPageItem item)
    {
        if (item.Page is { } built)
            return built;
        try
        {
            if (item.Create is null)
                throw new NotSupportedException($"The {item.Key} page is not part of this build.");
            return item.Page = item.Create();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.LogError(ex, "The {Page} page could not be loaded", item.Key);
            return item.Page = new ErrorPage { DataContext = new ErrorPageViewModel(_loc[item.TitleKey]) };
        }
    }
}
