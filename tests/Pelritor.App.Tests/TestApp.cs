using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Pelritor.App.Tests.TestApp))]

namespace Pelritor.App.Tests;

/// <summary>The program's own App on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
