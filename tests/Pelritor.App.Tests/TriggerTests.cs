/*
 * Tests three trigger parts. A gesture added on the triggers page is written to settings straight
 * away. The gesture detector fires only when a button is held past its hold time. The GNOME
 * pointer bridge reads a JSON line from a Unix socket and accepts it only at the version it
 * expects.
 */
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Pelritor.App.Services;
using Pelritor.App.Services.Triggers;
using Pelritor.App.ViewModels.Pages;
using Pelritor.Core.Settings;

namespace Pelritor.App.Tests;

public class TriggerTests
{
    [Fact]
    public void A_trigger_added_on_the_page_is_saved()
    {
        var data = Path.Combine(Path.GetTempPath(), "pelritor-triggers-" + Guid.NewGuid().ToString("N"));
        var services = AppHost.Build(data);
        var page = ActivatorUtilities.CreateInstance<TriggersPageViewModel>(services);

        page.AddTriggerCommand.Execute(null);
        // No explicit save follows: changing Ctrl must write the trigger, which a new store reads
        // back as a middle button with Control.
        page.Gestures[0].Ctrl = true;

        var saved = Assert.Single(new UserDataStore(data, NullLogger<UserDataStore>.Instance).Settings.Triggers);
        Assert.Equal((TriggerKind.MouseButton, TriggerMouseButton.Middle, ModifierKeys.Control), (saved.Kind, saved.Button, saved.Modifiers));
    }

    [Fact]
    public async Task A_held_button_opens_and_a_short_click_does_not()
    {
        var fired = new List<(int X, int Y)>();
        // The callback may run on another thread, so the list is locked when written and read.
        var detector = new GestureDetector((_, x, y) => { lock (fired) fired.Add((x, y)); });
        detector.SetGestures([new TriggerGesture { Kind = TriggerKind.MouseButton, Button = TriggerMouseButton.Middle, Modifiers = ModifierKeys.Control, HoldMs = 150 }]);

        detector.MouseDown(TriggerMouseButton.Middle, 10, 20, ModifierKeys.Control);
        // Released well before the 150 ms hold, so nothing may fire even after 400 ms.
        detector.MouseUp(TriggerMouseButton.Middle, 10, 20);
        await Task.Delay(400);
        lock (fired) Assert.Empty(fired);

        detector.MouseDown(TriggerMouseButton.Middle, 30, 40, ModifierKeys.Control);
        // A two-pixel move with the button down doesn't cancel the hold; the gesture reports the
        // press position 30, 40.
        detector.MouseMove(32, 41, ModifierKeys.Control, TriggerMouseButton.Middle);
        await Task.Delay(400);
        detector.MouseUp(TriggerMouseButton.Middle, 32, 41);
        lock (fired) Assert.Equal([(30, 40)], fired);
    }

    [Fact]
    public async Task The_GNOME_bridge_takes_a_line_of_its_version_and_refuses_another()
    {
        var (state, status) = await ServeLineAsync(1);
        Assert.Equal((10, 20, ModifierKeys.Control, 2, "nautilus", GnomeBridgeStatus.Connected),
            (state!.X, state.Y, (ModifierKeys)state.Modifiers, state.Buttons, state.Process, status));

        (state, status) = await ServeLineAsync(2);
        Assert.Equal((null, GnomeBridgeStatus.VersionMismatch), (state, status));
    }

    // Serves one line on a socket of the extension's kind; answers the first state the bridge hands
    // on, or none when it gave up on the line, and the status it reported first.
    private static async Task<(GnomePointerState? State, GnomeBridgeStatus Status)> ServeLineAsync(int version)
    {
        // A unique socket path, deleted after the exchange, keeps runs from sharing a socket.
        var path = Path.Combine(Path.GetTempPath(), "pelritor-gnome-" + Guid.NewGuid().ToString("N") + ".sock");
        using var server = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        server.Bind(new UnixDomainSocketEndPoint(path));
        server.Listen();
        var first = new TaskCompletionSource<GnomeBridgeStatus>();
        var done = new TaskCompletionSource<GnomePointerState?>();
        // The state callback completes done, and a version mismatch completes it with null, so the
        // wait below ends either way.
        using (new GnomePointerBridge(path, s => done.TrySetResult(s),
            status => { first.TrySetResult(status); if (status == GnomeBridgeStatus.VersionMismatch) done.TrySetResult(null); }))
        {
            using var peer = await server.AcceptAsync();
            await peer.SendAsync(Encoding.UTF8.GetBytes(
                $"{{\"Version\":{version},\"X\":10,\"Y\":20,\"Modifiers\":1,\"Buttons\":2,\"Process\":\"nautilus\",\"Desktop\":false,\"Blocked\":false}}\n"));
            // The wait is bounded at ten seconds, so a bridge that never answers fails the test
            // instead of hanging.
            var state = await done.Task.WaitAsync(TimeSpan.FromSeconds(10));
            File.Delete(path);
            return (state, await first.Task);
        }
    }
}
