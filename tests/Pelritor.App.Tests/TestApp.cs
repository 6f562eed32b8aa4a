using System.Net;
using System.Net.Sockets;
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

    /// <summary>The repository's stubs/ folder, found above the tests' output folder.</summary>
    public static string Stubs()
    {
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder is not null; folder = folder.Parent)
            if (Directory.Exists(Path.Combine(folder.FullName, "stubs")))
                return Path.Combine(folder.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs");
    }

    /// <summary>The program's services on a fresh data folder, and a folder for the files a test makes.</summary>
    public static (IServiceProvider Services, string Files) StartServices()
    {
        var root = Path.Combine(Path.GetTempPath(), "pelritor-tools-" + Guid.NewGuid().ToString("N"));
        var files = Directory.CreateDirectory(Path.Combine(root, "files")).FullName;
        return (Pelritor.App.Services.AppHost.Build(Path.Combine(root, "data")), files);
    }

    /// <summary>A web server on a free loopback port answering each request with what <paramref name="body"/>
    /// gives for the file name asked, and its address (http://127.0.0.1:port).</summary>
    public static (HttpListener Server, string Address) Serve(Func<string, byte[]> body)
    {
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(body(Path.GetFileName(context.Request.Url!.LocalPath)));
                context.Response.Close();
            }
        });
        return (server, $"http://127.0.0.1:{port}");
    }
}
