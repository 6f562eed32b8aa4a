/*
 * Exercises engine package downloads against a local server from TestApp.Serve. It checks the
 * checksum gate on installs and the upscale window fetching its model. It also checks the engines
 * page reordering priority and pointing a package at an existing copy. The server address travels
 * through a process-wide environment variable, so each test clears it in a finally block.
 */
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Pelritor.App.Services;
using Pelritor.App.ViewModels;
using Pelritor.App.ViewModels.Pages;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;
using Pelritor.Engines.Infrastructure;
using Pelritor.Engines.Upscale;

namespace Pelritor.App.Tests;

public class EngineDownloadTests
{
    [Fact]
    public async Task A_package_is_installed_only_when_its_checksum_matches_and_its_engine_then_runs_it()
    {
        var data = Path.Combine(Path.GetTempPath(), "pelritor-engines-" + Guid.NewGuid().ToString("N"));
        var stubs = TestApp.Stubs();
        var package = File.ReadAllBytes(Path.Combine(stubs, "engine-server", "packages", "upscayl-bin.zip"));
        var wrong = true;

        var (server, address) = TestApp.Serve(_ =>
        {
            // Makes a copy per request, so flipping the last byte below never alters package
            // itself.
            var body = package.ToArray();
            if (wrong)
                body[^1] ^= 0xFF;
            return body;
        });
        using var _ = server;
        // Set before AppHost.Build, and cleared in finally even when an assert fails.
        Environment.SetEnvironmentVariable(EngineDownloads.ServerSetting, address);
        try
        {
            var services = AppHost.Build(data);
            var downloads = services.GetRequiredService<EngineDownloadService>();
            var catalog = services.GetRequiredService<ConverterCatalog>();
            var upscaler = catalog.All.Single(c => c.Id == "upscaler");
            var state = downloads.Packages.Single(p => p.Package.Id == "upscayl-bin");
            // Where the engine's executable is expected after a good install:
            // engines/upscayl-bin/upscayl-bin under the data folder.
            var installed = Path.Combine(data, "engines", "upscayl-bin", "upscayl-bin");

            await downloads.InstallAsync(state, null);
            Assert.Contains("checksum", state.Error);
            Assert.False(state.IsReady);
            // A bad checksum leaves nothing at the install path and sets an error that mentions
            // the checksum.
            Assert.False(File.Exists(installed));

            wrong = false;
            await downloads.InstallAsync(state, null);
            Assert.Null(state.Error);
            Assert.True(state.IsReady);
            // After a good install, the catalog reports that path as the upscaler engine's detail.
            Assert.Equal(installed, catalog.StatusOf(upscaler).Detail);
        }
        finally
        {
            Environment.SetEnvironmentVariable(EngineDownloads.ServerSetting, null);
        }
    }

    [AvaloniaFact]
    public async Task The_upscale_window_downloads_its_model_from_the_engine_server()
    {
        var (services, files) = TestApp.StartServices();
        // Resolved only for its effect on where the engines look; the returned value is not used.
        services.GetRequiredService<EngineEnvironment>(); // the engines look in this data folder, as in the running program
        var upscayl = Path.Combine(TestApp.Stubs(), "upscayl-bin");
        var store = services.GetRequiredService<UserDataStore>();
        // Points the package at the stub copy and saves the setting, so the window finds the
        // engine without installing it.
        store.Settings.EngineOwnCopies["upscayl-bin"] = upscayl;
        store.SaveSettings();
        Preset? started = null;
        // The size callback returns (8, 6) for any path, and the start callback captures the
        // preset the window would run.
        var window = new UpscaleViewModel([Path.Combine(files, "a.png")], new Preset(), services.GetRequiredService<ILocalizer>(),
            store, _ => (8, 6), (_, conversion) => started = conversion);

        // The server answers each requested name with that file from the stub's models folder.
        var (server, address) = TestApp.Serve(name => File.ReadAllBytes(Path.Combine(upscayl, "models", name)));
        using var _ = server;
        Environment.SetEnvironmentVariable(EngineDownloads.ServerSetting, address);
        try
        {
            await window.StartUpscaleAsync();
        }
        finally
        {
            Environment.SetEnvironmentVariable(EngineDownloads.ServerSetting, null);
        }

        // StatusMessage is the failure message, so a failed download shows why.
        Assert.True(window.IsSelectedModelInstalled, window.StatusMessage);
        Assert.Equal(UpscaleModels.Default, started?.Upscale.Model);
    }

    [AvaloniaFact]
    public async Task The_engines_page_ranks_engines_and_points_one_at_the_users_own_copy()
    {
        var data = Path.Combine(Path.GetTempPath(), "pelritor-engines-" + Guid.NewGuid().ToString("N"));
        var stubs = TestApp.Stubs();
        var services = AppHost.Build(data);
        var catalog = services.GetRequiredService<ConverterCatalog>();
        var page = ActivatorUtilities.CreateInstance<EnginesPageViewModel>(services);
        var second = page.Engines[1];

        // Moving the second engine up puts its id first in the saved priority and its converter
        // first in the catalog's order.
        page.MoveUpCommand.Execute(second);
        Assert.Equal(second.Converter.Id, services.GetRequiredService<UserDataStore>().Settings.EnginePriority[0]);
        Assert.Same(second.Converter, catalog.Ordered[0]);

        var upscayl = page.Packages.Single(p => p.Package.Id == "upscayl-bin");
        // Points the package at the stubs folder; the catalog then reports the executable inside
        // its upscayl-bin subfolder.
        await page.UseOtherCopyAsync(upscayl, stubs);
        Assert.True(upscayl.IsReady);
        Assert.Equal(Path.Combine(stubs, "upscayl-bin", "upscayl-bin"),
            catalog.StatusOf(catalog.All.Single(c => c.Id == "upscaler")).Detail);
    }
}
