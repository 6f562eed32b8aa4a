/*
 * Builds the application's dependency-injection container once and keeps it in a static field, so
 * the rest of the app can resolve services through Services or Get. Build must run before either
 * is used; until then they throw InvalidOperationException. One data directory feeds the log
 * folder, the user data store and the engine environment. Every registration is a singleton, and
 * those given as factories run only when the service is first resolved.
 */
using Pelritor.Core.Conversion;
using Pelritor.Core.Localization;
using Pelritor.Core.Platform;
using Pelritor.Core.Settings;
using Pelritor.Core.Web;
using Pelritor.Engines;
using Pelritor.Engines.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.Services;

/// <summary>
/// Composition root. Wires platform services, engines, and view models.
/// </summary>
public static class AppHost
{
    private static IServiceProvider? _services;

    /// <summary>
    /// Throws instead of returning null, so a call made before Build fails at once.
    /// </summary>
    public static IServiceProvider Services => _services ?? throw new InvalidOperationException("AppHost not built.");

    public static T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Wires platform services, engines, and view models.
    ///
    /// A store already loaded before the services are composed can be handed
    /// over and is then used instead of a new one.
    /// </summary>
    public static IServiceProvider Build(string? dataDirectory = null, UserDataStore? preloadedStore = null)
    {
        // One directory serves the logs, the store and the engines, so passing it here moves all
        // three together.
        var dataDir = dataDirectory ?? UserDataStore.DefaultDirectory;

        var services = new ServiceCollection();

        services.AddLogging(b => b.AddProvider(new FileLoggerProvider(Path.Combine(dataDir, "logs"))).SetMinimumLevel(LogLevel.Information));

        // A store handed to Build is reused as it is. Otherwise a new one is created on first
        // resolve, using the same data directory.
        services.AddSingleton(sp => preloadedStore
            ?? new UserDataStore(dataDir, sp.GetRequiredService<ILogger<UserDataStore>>()));

        services.AddSingleton<IPlatformServices>(_ =>
        {
            // The operating system is checked when the service is first resolved. Any other system
            // gets NullPlatformServices.
            if (OperatingSystem.IsWindows()) return new Platform.Windows.WindowsPlatformServices();
            if (OperatingSystem.IsMacOS()) return new Platform.MacOS.MacOSPlatformServices();
            if (OperatingSystem.IsLinux()) return new Platform.Linux.LinuxPlatformServices();
            return new NullPlatformServices();
        });

        services.AddSingleton<LocalizationService>();
        // Forwards ILocalizer to the same LocalizationService singleton, so both types share one
        // instance and its state.
        services.AddSingleton<ILocalizer>(sp => sp.GetRequiredService<LocalizationService>());
        services.AddSingleton<ThemeService>();
        services.AddSingleton<SystemIntegrationService>();
        services.AddSingleton<ElevationService>();

        services.AddSingleton<EngineEnvironment>(_ => new EngineEnvironment(dataDir));
        services.AddSingleton<IReadOnlyList<IConverter>>(sp =>
        {
            var env = sp.GetRequiredService<EngineEnvironment>();
            var loggerFactory = sp.GetRequiredService<ILoggerFactory>();
            return EngineRegistry.CreateAll(env, loggerFactory);
        });
        services.AddSingleton(sp => new ConverterCatalog(sp.GetRequiredService<IReadOnlyList<IConverter>>(), sp.GetRequiredService<UserDataStore>()));
        // The queue allows no more parallel jobs than ConversionJobExecutor.MaxConcurrency.
        services.AddSingleton(sp => new JobQueue(
            sp.GetRequiredService<ConverterCatalog>(),
            ConversionJobExecutor.MaxConcurrency));

        services.AddSingleton(_ => new WebDownloader(
            userAgent: $"Pelritor/{typeof(AppHost).Assembly.GetName().Version?.ToString(3)}"));

        services.AddSingleton<EngineDownloadService>();
        services.AddSingleton<PresetAvailability>();
        services.AddSingleton<ViewModels.RadialViewModel>();
        services.AddSingleton<ConversionService>();
        services.AddSingleton<SpreadsheetPrintService>();
        services.AddSingleton<WatchFolderService>();
        services.AddSingleton<Connect.SharedFolderManager>();
        services.AddSingleton<Connect.PelritorConnectService>();
        services.AddSingleton<Triggers.TriggerService>();
        services.AddSingleton<RadialController>();
        services.AddSingleton<StagedFiles>();
        services.AddSingleton<TrayService>();
        services.AddSingleton<UpdateService>();
        services.AddSingleton<MemoryTrimmer>();
        services.AddSingleton<WindowService>();
        services.AddSingleton<WhatsNewService>();

        // A later call to Build replaces the stored provider.
        _services = services.BuildServiceProvider();
        return _services;
    }
}
