/*
 * The main window: the navigation on the side and the page shown beside it. Its DataContext is a
 * MainWindowViewModel whose IsWide follows the window's width. Closing asks through CloseAskWindow
 * whether to go to the tray or quit, unless Settings.CloseAction already says; going to the tray
 * needs a tray icon, otherwise closing quits.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;
using Pelritor.App.ViewModels.Pages;
using Pelritor.App.Views.Pages;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// True while the close-choice dialog is open, so further close clicks are cancelled without
    /// opening a second dialog.
    /// </summary>
    private bool _asking;

    public MainWindow()
    {
        InitializeComponent();
        // Icon and title use dynamic resource keys from each page item, so they update when
        // resources change. A null item gets an empty icon and title.
        Navigation.ItemTemplate = new FuncDataTemplate<MainPageItem>((item, _) =>
        {
            var icon = new PathIcon { Width = 16, Height = 16 };
            var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            if (item is not null)
            {
                icon.Bind(PathIcon.DataProperty, new DynamicResourceExtension(item.IconKey));
                title.Bind(TextBlock.TextProperty, new DynamicResourceExtension(item.TitleKey));
            }
            return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { icon, title } };
        });

        // The page list is passed as factories; each one builds a page view with its view model
        // created from the app's service provider.
        var model = new MainWindowViewModel(AppHost.Get<ILocalizer>(), AppHost.Get<ILogger<MainWindowViewModel>>(), CreatePages());
        DataContext = model;
        // IsWide is recomputed on every resize by comparing the new width with
        // MainWindowViewModel.WideWidth.
        SizeChanged += (_, e) => model.IsWide = e.NewSize.Width >= MainWindowViewModel.WideWidth;
        Closing += OnClosing;
        UiZoom.Track(this);
    }

    public MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;

    /// <summary>The pages in navigation order. A page whose view is not part of this build has no
    /// factory and shows as an error page.</summary>
    private static IReadOnlyList<MainPageItem> CreatePages() =>
    [
        new("home", "nav.home", "Icon.Home", () => new HomePage { DataContext = ActivatorUtilities.CreateInstance<HomePageViewModel>(AppHost.Services) }),
        new("presets", "nav.presets", "Icon.Presets", () => new PresetsPage { DataContext = ActivatorUtilities.CreateInstance<PresetsPageViewModel>(AppHost.Services) }),
        new("toolbar", "nav.toolbar", "Icon.Donut", () => new ToolbarPage { DataContext = ActivatorUtilities.CreateInstance<ToolbarPageViewModel>(AppHost.Services) }),
        new("triggers", "nav.triggers", "Icon.Trigger", () => new TriggersPage { DataContext = ActivatorUtilities.CreateInstance<TriggersPageViewModel>(AppHost.Services) }),
        new("watch", "nav.watch_folders", "Icon.Watch", () => new WatchFoldersPage { DataContext = ActivatorUtilities.CreateInstance<WatchFoldersViewModel>(AppHost.Services) }),
        new("fields", "nav.fields", "Icon.Fields", () => new FieldsPage { DataContext = ActivatorUtilities.CreateInstance<FieldsPageViewModel>(AppHost.Services) }),
        new("theme", "nav.theme", "Icon.Theme", () => new ThemePage { DataContext = ActivatorUtilities.CreateInstance<ThemePageViewModel>(AppHost.Services) }),
        new("engines", "nav.engines", "Icon.Engine", () => new EnginesPage { DataContext = ActivatorUtilities.CreateInstance<EnginesPageViewModel>(AppHost.Services) }),
    ];

    /// <summary>
    /// The handler is async void because it is an event handler. e.Cancel must be set before the
    /// first await, since the event has already returned by the time the dialog finishes.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Closing from the program (quit, shutdown) goes through.
        if (e.IsProgrammatic || e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)
            return;
        // Every user-initiated close is cancelled here; the window then hides or quits the app
        // itself at the end.
        e.Cancel = true;
        if (_asking)
            return;

        var store = AppHost.Get<UserDataStore>();
        var action = store.Settings.CloseAction;
        if (action is null)
        {
            _asking = true;
            try
            {
                var ask = new CloseAskWindow();
                // A null result means the dialog was dismissed without a choice, so the window
                // stays open.
                action = await ask.ShowDialog<CloseAction?>(this);
                if (action is null)
                    return;
                // The choice is saved only when the user ticked "don't ask again"; otherwise it
                // applies to this close only.
                if (ask.DontAskAgain)
                {
                    store.Settings.CloseAction = action;
                    store.SaveSettings();
                }
            }
            finally
            {
                // Reset in finally so an exception from the dialog cannot leave further closes
                // ignored.
                _asking = false;
            }
        }

        // Tray is honoured only when the tray service reports an icon is available; otherwise a
        // Tray choice also quits.
        if (action == CloseAction.Tray && AppHost.Get<TrayService>().IsAvailable)
            Hide();
        else
            App.Quit();
    }
}
