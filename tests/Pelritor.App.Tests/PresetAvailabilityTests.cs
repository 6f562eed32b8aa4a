/*
 * Checks which formats can feed a JPEG preset: PNG is kept and MP3 dropped. Check answers null
 * when given PNG with MP3, and gives a sentence naming the target when given only MP3.
 */
using Microsoft.Extensions.DependencyInjection;
using Pelritor.App.Services;
using Pelritor.Core.Formats;
using Pelritor.Core.Presets;

namespace Pelritor.App.Tests;

public class PresetAvailabilityTests
{
    [Fact]
    public void A_format_that_cannot_reach_the_target_is_refused_with_the_reason()
    {
        var services = AppHost.Build(Path.Combine(Path.GetTempPath(), "pelritor-avail-" + Guid.NewGuid().ToString("N")));
        var availability = services.GetRequiredService<PresetAvailability>();
        var preset = new Preset { Name = "JPEG", TargetFormat = "jpg" };
        FileFormat png = FormatRegistry.Get("png"), mp3 = FormatRegistry.Get("mp3");

        Assert.Equal([png], availability.UsableFormats(preset, [png, mp3]));
        Assert.Null(availability.Check(preset, [png, mp3]));
        Assert.Equal("No kind of file can be made into JPEG here.", availability.Check(preset, [mp3]));
    }
}
