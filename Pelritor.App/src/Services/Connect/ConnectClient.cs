/*
 * One open WebSocket of a paired device. Sends are queued one after another, as a WebSocket
 * takes only one send at a time.
 */
using System.Net.WebSockets;
using System.Text;

namespace Pelritor.App.Services.Connect;

public sealed class ConnectClient(string id, string deviceId, string role, string deviceName, WebSocket socket) : IAsyncDisposable
{
    private readonly SemaphoreSlim _sending = new(1, 1);

    public string Id => id;
    public string DeviceId => deviceId;
    public string Role => role;
    public string DeviceName => deviceName;
    public WebSocket Socket => socket;

    public async Task SendAsync(string payload)
    {
        await _sending.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(Encoding.UTF8.GetBytes(payload), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sending.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
