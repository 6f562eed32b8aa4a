using Avalonia;
using Avalonia.Headless;
using Avalonia.Media;

[assembly: AvaloniaTestApplication(typeof(Pelritor.App.Tests.TestApp))]

namespace Pelritor.App.Tests;

/// <summary>The program's own App on the headless platform, drawing with Skia and the program's fonts,
/// so windows can be shown and bitmaps hold pixels.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .ConfigureFonts(fonts => fonts.AddFontCollection(new PelritorFontCollection()))
            .With(new FontManagerOptions { DefaultFamilyName = "fonts:Pelritor#Noto Sans" });
}
