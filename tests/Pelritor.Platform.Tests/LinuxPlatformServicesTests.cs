/*
 * Tests the Linux desktop integration by pointing XDG_CONFIG_HOME and XDG_DATA_HOME at a temporary
 * root. It checks the autostart entry, file manager context menu entries and Thunar shortcut
 * written and removed there. The previous variable values are captured before the constructor
 * changes them and are restored in Dispose.
 */
using Pelritor.Platform.Linux;

namespace Pelritor.Platform.Tests;

/// <summary>The Linux integration, written into a temporary XDG config and data home.</summary>
public sealed class LinuxPlatformServicesTests : IDisposable
{
    /// <summary>
    /// The space in the path checks quoting: desktop entries must wrap it in double quotes, the
    /// shell script in single quotes.
    /// </summary>
    private const string Executable = "/opt/hex file/hexfile";
    private readonly string _root = Directory.CreateTempSubdirectory("pelritor-xdg-").FullName;
    /// <summary>
    /// Field initialisers run before the constructor body, so these hold the values from before the
    /// test changed them.
    /// </summary>
    private readonly string? _config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly LinuxPlatformServices _services = new();

    public LinuxPlatformServicesTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_root, "data"));
    }

    private string Autostart => Path.Combine(_root, "config", "autostart", "hexfile.desktop");
    private string ServiceMenu => Path.Combine(_root, "data", "kio", "servicemenus", "hexfile.desktop");
    private string Script => Path.Combine(_root, "data", "nautilus", "scripts", "Convert it");
    private string ThunarActions => Path.Combine(_root, "config", "Thunar", "uca.xml");

    [Fact]
    public void StartWithSystemWritesAndRemovesTheAutostartEntry()
    {
        _services.SetStartWithSystem(true, Executable);
        Assert.Contains("Exec=\"/opt/hex file/hexfile\" --background", File.ReadAllText(Autostart));

        // Disabling passes an empty executable path, so removal must not depend on it.
        _services.SetStartWithSystem(false, "");
        Assert.False(File.Exists(Autostart));
    }

    [Fact]
    public void ContextMenuWritesAndRemovesTheFileManagerActions()
    {
        _services.SetContextMenu(true, Executable, "Convert it");
        Assert.Contains("Exec=\"/opt/hex file/hexfile\" --convert %F", File.ReadAllText(ServiceMenu));
        Assert.Contains("exec '/opt/hex file/hexfile' --convert \"$@\"", File.ReadAllText(Script));
        Assert.True(File.GetUnixFileMode(Script).HasFlag(UnixFileMode.UserExecute));
        Assert.Contains("<unique-id>hexfile-convert</unique-id>", File.ReadAllText(ThunarActions));

        _services.SetContextMenu(false, "", "");
        Assert.False(File.Exists(ServiceMenu));
        Assert.False(File.Exists(Script));
        // Removal drops the Thunar action but keeps uca.xml itself, since ReadAllText would throw
        // if the file were gone.
        Assert.DoesNotContain("hexfile-convert", File.ReadAllText(ThunarActions));
    }

    [Fact]
    public void AnEntryTheUserWroteIsNeitherReplacedNorRemoved()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Autostart)!);
        File.WriteAllText(Autostart, "[Desktop Entry]\nExec=mine\n");

        // An autostart file not written by the service makes enabling throw IOException, and
        // disabling leaves its content untouched.
        Assert.Throws<IOException>(() => _services.SetStartWithSystem(true, Executable));
        _services.SetStartWithSystem(false, "");
        Assert.Equal("[Desktop Entry]\nExec=mine\n", File.ReadAllText(Autostart));
    }

    [Fact]
    public void PortableCleanupRemovesOnlyTheEntriesOfItsExecutable()
    {
        // Autostart points at a different executable, so cleanup for Executable must remove only
        // the context menu entries and leave autostart in place.
        _services.SetStartWithSystem(true, "/elsewhere/hexfile");
        _services.SetContextMenu(true, Executable, "Convert it");
        var portable = LinuxPortableIntegration.Current;
        Assert.True(portable.HasOwnedEntries(Executable));

        portable.RemoveOwnedEntries(Executable);

        Assert.False(portable.HasOwnedEntries(Executable));
        Assert.False(File.Exists(ServiceMenu));
        Assert.DoesNotContain("hexfile-convert", File.ReadAllText(ThunarActions));
        Assert.True(File.Exists(Autostart));
    }

    [Fact]
    public void ThunarShortcutIsSetAndRemoved()
    {
        var accels = Path.Combine(_root, "config", "Thunar", "accels.scm");
        _services.SetThunarShortcut("<Primary><Alt>c");
        Assert.Contains("(gtk_accel_path \"<Actions>/ThunarActions/uca-action-hexfile-convert\" \"<Primary><Alt>c\")", File.ReadAllText(accels));

        _services.SetThunarShortcut(null);
        // Clearing the shortcut with null removes its line but keeps accels.scm, as ReadAllText
        // still succeeds.
        Assert.DoesNotContain("hexfile-convert", File.ReadAllText(accels));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        Directory.Delete(_root, true);
    }
}
