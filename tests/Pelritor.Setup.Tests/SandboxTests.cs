/*
 * Tests the shipped setup program end to end: Pack uses pack-setup.py to put a tiny fake
 * application onto the setup, and the result runs silently against a sandbox folder. The tests
 * cover install, update and uninstall; an install with an empty folder choice run in-process; and
 * a package with one damaged byte. Packed files are deleted in finally blocks, and the work folder
 * in Dispose.
 */
using System.Diagnostics;
using Pelritor.Setup.Installation;
using Pelritor.Setup.Payload;
using Pelritor.Setup.Platform;

namespace Pelritor.Setup.Tests;

/// <summary>
/// The setup program as it ships: a folder packed onto it by pack-setup.py, run in its sandbox.
/// </summary>
public sealed class SandboxTests : IDisposable
{
    private readonly string _work = Directory.CreateTempSubdirectory("pelritor-setup-").FullName;

    private static string Setup => Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Pelritor.Setup.exe" : "Pelritor.Setup");

    private string Sandbox => Path.Combine(_work, "sandbox");

    private string InstallFolder => Path.Combine(Sandbox, "LocalAppData", "Programs", "BellarenConverter");

    public void Dispose() => Directory.Delete(_work, recursive: true);

    /// <summary>Packs a small Pelritor onto the setup, beside the setup's own assemblies.</summary>
    private string Pack(string version)
    {
        var app = Path.Combine(_work, "app");
        Directory.CreateDirectory(Path.Combine(app, "cli"));
        File.WriteAllText(Path.Combine(app, "Pelritor.exe"), "program " + version);
        File.WriteAllText(Path.Combine(app, "cli", "pelritor.cmd"), "@echo off");
        // The packed file goes beside the setup's own assemblies under a unique name, and the
        // caller deletes it.
        var output = Path.Combine(AppContext.BaseDirectory, $"PelritorSetup-{Guid.NewGuid():N}");
        Assert.Equal(0, Run("python3", [Path.Combine(AppContext.BaseDirectory, "pack-setup.py"), Setup, app, output, "--version", version]));
        return output;
    }

    private static int Run(string program, IEnumerable<string> args)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Both redirected streams are read to the end and discarded before waiting for exit; only
        // the exit code is returned.
        process.StandardOutput.ReadToEnd();
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode;
    }

    [Fact]
    public void InstallUpdateAndUninstallLeaveTheSandboxEmpty()
    {
        var first = Pack("1.0.0");
        try
        {
            Assert.Equal(0, Run(first, ["/SANDBOX=" + Sandbox, "/VERYSILENT"]));
            Assert.Equal("program 1.0.0", File.ReadAllText(Path.Combine(InstallFolder, "Pelritor.exe")));
            Assert.Contains("1.0.0", File.ReadAllText(Path.Combine(Sandbox, "registry.json")));

            var second = Pack("1.1.0");
            try
            {
                // The second package runs over the first installation, after which the install
                // folder must hold the 1.1.0 program.
                Assert.Equal(0, Run(second, ["/SANDBOX=" + Sandbox, "/VERYSILENT"]));
            }
            finally
            {
                File.Delete(second);
            }
            Assert.Equal("program 1.1.0", File.ReadAllText(Path.Combine(InstallFolder, "Pelritor.exe")));

            // Uninstall runs from the unpacked setup program, with the install folder passed by
            // /DIR.
            Assert.Equal(0, Run(Setup, ["/SANDBOX=" + Sandbox, "/UNINSTALL", "/DIR=" + InstallFolder, "/VERYSILENT"]));
            Assert.False(Directory.Exists(InstallFolder));
            // No value is left: at most the keys the install found there, now empty.
            Assert.DoesNotMatch("\"(sz|expand_sz|dword)\"", File.ReadAllText(Path.Combine(Sandbox, "registry.json")));
        }
        finally
        {
            File.Delete(first);
        }
    }

    [Fact]
    public void AnEmptiedFolderComesBackAsAFailedInstall()
    {
        var packed = Pack("1.0.0");
        try
        {
            using var payload = SetupPayload.Open(packed);
            var log = new SetupLog(Path.Combine(_work, "setup.log"));
            var paths = SetupPaths.Sandbox(Sandbox);
            // The runner is built in-process on sandbox paths, with its registry kept in the
            // sandbox's registry.json.
            var context = new SetupContext(new MemoryRegistry(Path.Combine(Sandbox, "registry.json")),
                new SandboxSetupSystem(log, paths.SettingsFolder), paths, log, Sandbox: true);
            // The wizard's runner, with the install folder field cleared.
            var result = new SetupRunner(context, payload, null).Install(
                new InstallChoices("", InstallScope.User, SetupTasks.Defaults, [], "en"), null);
            // An empty install folder must come back as an ArgumentException in the result rather
            // than a throw, and must leave even the sandbox folder uncreated.
            Assert.IsType<ArgumentException>(result.Error);
            Assert.False(Directory.Exists(Sandbox));
        }
        finally
        {
            File.Delete(packed);
        }
    }

    [Fact]
    public void DamagedPayloadIsRefused()
    {
        var packed = Pack("1.0.0");
        try
        {
            // One byte of the archive flipped.
            using (var file = File.Open(packed, FileMode.Open))
            {
                // The setup's own length marks where the packed data starts, so this is its
                // eleventh byte; after ReadByte moves on, Position steps back to overwrite that
                // byte with all its bits inverted.
                file.Position = new FileInfo(Setup).Length + 10;
                var value = file.ReadByte();
                file.Position--;
                file.WriteByte((byte)(value ^ 0xFF));
            }
            // The damaged package must exit with a non-zero code before creating the install
            // folder or registry.json.
            Assert.NotEqual(0, Run(packed, ["/SANDBOX=" + Sandbox, "/VERYSILENT", "/SUPPRESSMSGBOXES"]));
            Assert.False(Directory.Exists(InstallFolder));
            Assert.False(File.Exists(Path.Combine(Sandbox, "registry.json")));
        }
        finally
        {
            File.Delete(packed);
        }
    }
}
