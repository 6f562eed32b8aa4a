using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Pelritor.App.Services;
using Pelritor.App.ViewModels.Pages;
using Pelritor.Core.Localization;
using Pelritor.Core.Presets;
using Pelritor.Core.Settings;

namespace Pelritor.App.Tests;

public class PresetsTests
{
    [Fact]
    public void Editor_save_refuses_an_empty_name_and_stores_the_edits()
    {
        var data = Path.Combine(Path.GetTempPath(), "pelritor-presets-" + Guid.NewGuid().ToString("N"));
        var services = AppHost.Build(data);
        var store = services.GetRequiredService<UserDataStore>();
        var page = new PresetsPageViewModel(store, services.GetRequiredService<ILocalizer>());
        var failed = 0;
        page.ValidationFailed += (_, _) => failed++;

        page.AddPresetCommand.Execute(null);
        var editor = page.Editor!;
        editor.Name = " ";
        page.SaveCommand.Execute(null);
        Assert.Equal(1, failed);
        Assert.False(page.SaveResult);

        editor.Name = "Small JPEG";
        editor.TargetFormat = editor.Formats.First(f => f.Id == "jpg");
        editor.Quality = 60;
        editor.OutputFolder = Path.Combine(data, "out");
        page.SaveCommand.Execute(null);
        Assert.True(page.SaveResult);

        var saved = Assert.Single(new UserDataStore(data, NullLogger<UserDataStore>.Instance).Presets);
        Assert.Equal(("Small JPEG", "jpg", 60, OutputLocation.CustomFolder, Path.Combine(data, "out")),
            (saved.Name, saved.TargetFormat, saved.Image.Quality, saved.Output.Location, saved.Output.CustomFolder));
    }
}
