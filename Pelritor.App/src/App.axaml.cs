/*
 * The main application. Startup runs in the order the services depend on each other: the portable
 * first-start questions, the user's data, the services, logging and the UI watchdog, the language
 * and the look, the services that work on their own, what the setup asked for, then the main
 * window (unless started in the background) and the What's new check. On exit the pending saves
 * are written and the services disposed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Pelritor.App.Services;
using Pelritor.App.Services.Triggers;
using Pelritor.App.ViewModels;
using Pelritor.App.Views;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;
using Microsoft.Extensions.Logging;

namespace Pelritor.App;

public partial class App : Application
{
    private UiWatchdog? _watchdog;
    private SelectionLaunches? _launches;
    private bool _started;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing the main window may only send it to the tray.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            desktop.Exit += (_, _) => OnExit();
            Dispatcher.UIThread.Post(async () =>
            {
                try { await StartAsync(desktop, Program.Options); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // Without its services the program cannot run: say why and end.
                    Console.Error.WriteLine(ex);
                    desktop.Shutdown(1);
                }
            });
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Ends the program from anywhere.</summary>
    public static void Quit() => Dispatcher.UIThread.Post(() =>
        (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown());

    internal async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop, StartOptions options, string? dataDirectory = null)
    {
        await PortableFirstStart.RunAsync();

        var dataDir = dataDirectory ?? UserDataStore.DefaultDirectory;
        using (var early = LoggerFactory.Create(b => b.AddProvider(new FileLoggerProvider(Path.Combine(dataDir, "logs")))))
        {
            var store = new UserDataStore(dataDir, early.CreateLogger<UserDataStore>());
            AppHost.Build(dataDir, store);
        }
        _started = true;

        var log = AppHost.Get<ILogger<App>>();
        log.LogInformation("Pelritor {Version} starting, data in {Folder}",
            typeof(App).Assembly.GetName().Version?.ToString(3), dataDir);
        AvaloniaLogForwarder.Install(AppHost.Get<ILogger<AvaloniaLogForwarder>>());
        _watchdog = new UiWatchdog(action => Dispatcher.UIThread.Post(action), AppHost.Get<ILogger<UiWatchdog>>());
        _watchdog.Start();
        if (OperatingSystem.IsWindows())
            TransparentWindows.Watch(log);

        var settings = AppHost.Get<UserDataStore>();
        var loc = AppHost.Get<LocalizationService>();
        if (options.Language is { } language)
            loc.SetLanguage(language);
        var theme = AppHost.Get<ThemeService>();
        ApplyLanguage();
        loc.LanguageChanged += (_, _) => ApplyLanguage();
        theme.Apply();
        UiZoom.Configure(settings.Settings.UiZoom, scale => { settings.Settings.UiZoom = scale; settings.SaveSettings(); });

        // Nobody else asks for these; each starts its own work when created.
        AppHost.Get<MemoryTrimmer>();
        AppHost.Get<TriggerService>();
        AppHost.Get<WatchFolderService>();
        AppHost.Get<TrayService>();
        var integration = AppHost.Get<SystemIntegrationService>();
        AppHost.Get<UpdateService>();

        Apply(options, integration);
        _launches = new SelectionLaunches(static () => []);
        Program.Arrived += OnArrived;

        if (AppHost.Get<ElevationService>().ShellCannotReachPelritor)
            new ElevationNoticeWindow(AppHost.Get<ElevationService>()).Show();

        var windows = AppHost.Get<WindowService>();
        if (!options.Background)
            windows.ShowMain();
        AppHost.Get<WhatsNewService>().CheckAtStartup(options.Background, options.WhatsNew, options.WhatsNewFrom);
        TakeFiles(options.Convert);
        log.LogInformation("Started");

        void ApplyLanguage()
        {
            loc.Publish(Resources);
            theme.ApplyLanguage(loc.Language);
            AnnotationFonts.Use(loc.Language, settings.Settings.Theme.UseSystemFont);
        }
    }

    /// <summary>What the setup passes after an install, and the language chosen there.</summary>
    private static void Apply(StartOptions options, SystemIntegrationService integration)
    {
        if (options.StartWithSystem is { } start)
            integration.SetStartWithSystem(start);
        if (options.ContextMenu is { } menu)
            integration.SetContextMenu(menu);
        if (options.InstallEngines is { Count: > 0 } engines)
        {
            // The engines picked in the setup download in a window that shows their progress.
            var setup = new EngineSetupViewModel(AppHost.Get<EngineDownloadService>(), AppHost.Get<ILocalizer>(), engines);
            new EngineSetupWindow { DataContext = setup }.Show();
            setup.InstallCommand.Execute(null);
        }
    }

    /// <summary>A command line handed over by a later launch.</summary>
    private void OnArrived(StartOptions options)
    {
        if (options.Quit)
        {
            Quit();
            return;
        }

        if (options.Language is not null || options.StartWithSystem is not null || options.ContextMenu is not null || options.InstallEngines is not null)
        {
            if (options.Language is { } language)
                AppHost.Get<LocalizationService>().SetLanguage(language);
            Apply(options, AppHost.Get<SystemIntegrationService>());
        }

        if (options.WhatsNew)
            AppHost.Get<WhatsNewService>().CheckAtStartup(options.Background, true, options.WhatsNewFrom);
        var files = _launches?.Arrived(options.Convert) ?? options.Convert;
        if (files.Count > 0)
            TakeFiles(files);
        else if (!options.Background && !options.WhatsNew && options.Convert.Count == 0)
            AppHost.Get<WindowService>().ShowMain();
    }

    /// <summary>Files passed with --convert open the donut where the pointer is.</summary>
    private static void TakeFiles(IReadOnlyList<string> files)
    {
        if (files.Count == 0)
            return;
        var at = AppHost.Get<WindowService>().PointerOrCentre();
        AppHost.Get<RadialController>().ShowForFiles(at.X, at.Y, files);
    }

    private void OnExit()
    {
        Program.Arrived -= OnArrived;
        DonutLookSave.Flush();
        UiZoom.Flush();
        _watchdog?.Dispose();
        if (!_started)
            return;
        try { (AppHost.Services as IDisposable)?.Dispose(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { Console.Error.WriteLine(ex.Message); }
    }
}
