/*
 * Covers app start-up and services it relies on. A headless start shows the main window on the
 * home page and logs under the given data folder. The built program runs as a child process with
 * the uninstall-cleanup flag. String keys are looked up through localization, and the fields
 * page's display names are checked. TempFolder gives each test a new directory of its own.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using Pelritor.App.Services;
using Pelritor.App.ViewModels.Pages;
using Pelritor.App.Views.Pages;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;
using Microsoft.Extensions.Logging.Abstractions;

namespace Pelritor.App.Tests;

public class StartTests
{
    private static string TempFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pelritor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [AvaloniaFact]
    public async Task Starts_with_the_main_window_on_the_home_page()
    {
        var data = TempFolder();
        // The headless application set up by TestApp is configured with App, so the current
        // application can be cast to it and started directly.
        var app = (App)Avalonia.Application.Current!;

        await app.StartAsync(new ClassicDesktopStyleApplicationLifetime(), StartOptions.Parse([]), data);

        var main = AppHost.Get<WindowService>().Main;
        Assert.NotNull(main);
        Assert.True(main.IsVisible);
        Assert.IsType<HomePage>(main.ViewModel!.CurrentPage);
        // The services log into the temporary data folder.
        Assert.Contains(Directory.GetFiles(Path.Combine(data, "logs")), f => File.ReadAllText(f).Contains("Started"));
    }

    [Fact]
    public void Uninstall_cleanup_exits_zero_without_a_window()
    {
        var data = TempFolder();
        var program = Path.Combine(AppContext.BaseDirectory, "Pelritor.dll");
        // Standard error is redirected so its text can serve as the failure message when the exit
        // code isn't zero.
        var start = new ProcessStartInfo("dotnet", [program, "--uninstall-cleanup"]) { RedirectStandardError = true };
        // Every data and config location points into the temporary folder, and DISPLAY is removed
        // so there is no X display to open a window on.
        start.Environment["PELRITOR_DATA_DIR"] = data;
        start.Environment["HOME"] = data;
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(data, "config");
        start.Environment["XDG_DATA_HOME"] = Path.Combine(data, "share");
        start.Environment.Remove("DISPLAY");

        using var process = Process.Start(start)!;
        // Reading all of standard error before waiting keeps the child from blocking on a full
        // pipe; a false WaitForExit after sixty seconds fails the test.
        var errors = process.StandardError.ReadToEnd();
        Assert.True(process.WaitForExit(60_000));
        Assert.True(process.ExitCode == 0, errors);
    }

    [Fact]
    public void A_string_key_resolves_through_the_localization_service()
    {
        var store = new UserDataStore(TempFolder(), NullLogger<UserDataStore>.Instance);
        var loc = new LocalizationService(store);
        var resources = new ResourceDictionary();

        loc.Publish(resources);

        Assert.Equal("Drop files here", loc["home.drop_title"]);
        Assert.Equal("Remove photo.png", loc.Format("home.queue_remove_file", "photo.png"));
        Assert.Equal("Drop files here", resources["home.drop_title"]);
        // An unknown key comes back unchanged rather than throwing.
        Assert.Equal("no.such_key", loc["no.such_key"]);
    }

    [Fact]
    public void The_fields_page_names_each_field_in_words()
    {
        var services = AppHost.Build(TempFolder());
        var page = new FieldsPageViewModel(services.GetRequiredService<UserDataStore>(), services.GetRequiredService<ILocalizer>());

        Assert.NotEmpty(page.Fields);
        // A name still holding the raw fields.name. prefix would mean its key found no text, since
        // unknown keys come back as themselves.
        Assert.All(page.Fields, field => Assert.DoesNotContain("fields.name.", field.Name));
    }
}
