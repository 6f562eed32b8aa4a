/*
 * The entry point. Portable mode is resolved first (a data folder that cannot be written ends in
 * PortableStartupFailure), then --uninstall-cleanup runs without any UI. One Pelritor runs per
 * data folder: the first process holds a lock file in it and listens on a pipe; a later process
 * hands its command line over that pipe and exits. The first process starts Avalonia with the
 * parsed options; command lines that arrive later are applied on the UI thread.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Pelritor.App.Services;
using Pelritor.Core.Settings;
using Pelritor.Platform.Windows;

namespace Pelritor.App;

/// <summary>The command line the setup, the platforms and the user pass.</summary>
internal sealed record StartOptions(
    bool Quit,
    bool UninstallCleanup,
    bool Background,
    IReadOnlyList<string> Convert,
    bool WhatsNew,
    string? WhatsNewFrom,
    IReadOnlyList<string>? InstallEngines,
    bool? StartWithSystem,
    bool? ContextMenu,
    string? Language)
{
    public static StartOptions Parse(IReadOnlyList<string> args)
    {
        bool quit = false, cleanup = false, background = false, whatsNew = false, converting = false;
        string? whatsNewFrom = null, language = null;
        IReadOnlyList<string>? engines = null;
        bool? startWithSystem = null, contextMenu = null;
        var files = new List<string>();
        foreach (var arg in args)
        {
            var (name, value) = arg.IndexOf('=') is var at and > 0 ? (arg[..at], arg[(at + 1)..]) : (arg, null);
            switch (name)
            {
                case "--quit": quit = true; break;
                case "--uninstall-cleanup": cleanup = true; break;
                case "--background": background = true; break;
                case "--convert": converting = true; break;
                case "--whats-new": whatsNew = true; whatsNewFrom = value; break;
                case "--install-engines":
                    engines = (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    break;
                case "--start-with-windows": startWithSystem = OnOff(value); break;
                case "--context-menu": contextMenu = OnOff(value); break;
                case "--language": language = value; break;
                default:
                    // Files follow --convert; a bare path (a file opened with Pelritor) counts too.
                    if (converting || !arg.StartsWith("--", StringComparison.Ordinal))
                        files.Add(Path.GetFullPath(arg));
                    break;
            }
        }
        return new StartOptions(quit, cleanup, background, files, whatsNew, whatsNewFrom, engines,
            startWithSystem, contextMenu, language);
    }

    private static bool? OnOff(string? value) => value?.ToLowerInvariant() switch
    {
        "on" or "1" or "true" => true,
        "off" or "0" or "false" => false,
        _ => null,
    };
}

public static class Program
{
    private static FileStream? _instanceLock;
    private static string? _lockPath;
    private static string? _pipeName;
    private static CancellationTokenSource? _listening;

    /// <summary>Whether this process runs elevated (Windows); Unknown elsewhere.</summary>
    internal static ElevationState Elevation { get; private set; } = ElevationState.Unknown;

    /// <summary>What this process was started with.</summary>
    internal static StartOptions Options { get; private set; } = StartOptions.Parse([]);

    /// <summary>Command lines handed over by later launches, raised on the UI thread.</summary>
    internal static event Action<StartOptions>? Arrived;

    [STAThread]
    public static int Main(string[] args)
    {
        IDisposable? portable;
        try { portable = PortableMode.Initialize(); }
        catch (PortableStorageException ex)
        {
            return PortableStartupFailure.Show(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                LocalizationService.EarlyText("portable.storage_failed"), ex.DataDirectory, ex.InnerException?.Message ?? ex.Message));
        }

        using (portable)
        {
            Options = StartOptions.Parse(args);
            if (Options.UninstallCleanup)
                return UninstallCleanup.Run() ? 0 : 1;

            var dataDir = UserDataStore.DefaultDirectory;
            if (!AcquireInstance(dataDir))
                return HandOver(args) ? 0 : 1;
            // Nothing was running, so there is nothing to quit.
            if (Options.Quit)
            {
                ReleaseInstance();
                return 0;
            }

            Elevation = Pelritor.Platform.Windows.Elevation.Probe();
            StartListening();
            try
            {
                return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
            }
            finally
            {
                _listening?.Cancel();
                ReleaseInstance();
            }
        }
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFontCollection(new PelritorFontCollection());
                fonts.AddFontCollection(new SystemUiFontCollection());
            })
            .With(new FontManagerOptions { DefaultFamilyName = "fonts:Pelritor#Noto Sans" })
            .LogToTrace();
        if (OperatingSystem.IsWindows())
            builder = builder.With(WindowsRendering.Options(WindowsRendering.Choose(
                Environment.GetEnvironmentVariable(WindowsRendering.Variable), RuntimeInformation.ProcessArchitecture), null));
        return builder;
    }

    /// <summary>Gives up the single-instance guard, so a relaunched Pelritor can take it.</summary>
    internal static void ReleaseInstance()
    {
        _instanceLock?.Dispose();
        _instanceLock = null;
    }

    /// <summary>Takes the single-instance guard back after a relaunch failed.</summary>
    internal static void ReacquireInstance()
    {
        if (_instanceLock is null && _lockPath is not null)
            TryLock(_lockPath);
    }

    private static bool AcquireInstance(string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        _lockPath = Path.Combine(dataDir, ".instance.lock");
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(dataDir).ToLowerInvariant())))[..16];
        _pipeName = "pelritor-" + hash;
        return TryLock(_lockPath);
    }

    private static bool TryLock(string path)
    {
        try
        {
            _instanceLock = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>Sends this command line to the running Pelritor, one argument per line.</summary>
    private static bool HandOver(string[] args)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", _pipeName!, PipeDirection.Out);
            pipe.Connect(5000);
            using var writer = new StreamWriter(pipe, new UTF8Encoding(false));
            // Relative paths are resolved here, where the folder they were given in is known.
            foreach (var arg in args)
                writer.WriteLine(arg.StartsWith("--", StringComparison.Ordinal) ? arg : Path.GetFullPath(arg));
            writer.WriteLine();
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(ex.Message);
            return false;
        }
    }

    private static void StartListening()
    {
        _listening = new CancellationTokenSource();
        var token = _listening.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await using var pipe = new NamedPipeServerStream(_pipeName!, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await pipe.WaitForConnectionAsync(token);
                    using var reader = new StreamReader(pipe, Encoding.UTF8);
                    var lines = new List<string>();
                    while (await reader.ReadLineAsync(token) is { Length: > 0 } line)
                        lines.Add(line);
                    var options = StartOptions.Parse(lines);
                    Dispatcher.UIThread.Post(() => Arrived?.Invoke(options));
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException)
                {
                }
            }
        }, token);
    }
}
