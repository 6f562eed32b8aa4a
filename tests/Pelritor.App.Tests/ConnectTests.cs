/*
 * Drives the local pairing server end to end. Each test starts a session on loopback with a fresh
 * temporary shared folder. It then talks to the session through an HttpClient that plays the
 * phone. The first test checks the PIN gate and the cookie a successful pairing hands out. The
 * second uploads a file as a multipart form and reads it back both from disk and over the download
 * route.
 */
using System.Net;
using System.Net.Http.Json;
using Avalonia.Headless.XUnit;
using Pelritor.App.Services.Connect;
using Microsoft.Extensions.Logging.Abstractions;

namespace Pelritor.App.Tests;

public class ConnectTests
{
    /// <summary>A session on loopback (the address setting), its shared folder in a temporary folder.</summary>
    private static async Task<(PelritorConnectService Connect, HttpClient Phone)> StartAsync()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pelritor-test-" + Guid.NewGuid().ToString("N"));
        // The address setting is an environment variable, so it is set before the service is
        // created; nothing here clears it, so it stays set for later tests in the same process.
        Environment.SetEnvironmentVariable(PelritorConnectService.AddressSetting, IPAddress.Loopback.ToString());
        var shared = new SharedFolderManager(NullLogger<SharedFolderManager>.Instance, Path.Combine(folder, "shared"), Path.Combine(folder, "upload"));
        var connect = new PelritorConnectService(NullLogger<PelritorConnectService>.Instance, shared);
        await connect.StartSessionAsync();
        // The client's base address is the session's manual URL, so relative paths such as
        // /api/pair/pin go to this session.
        return (connect, new HttpClient { BaseAddress = new Uri(connect.ManualUrl) });
    }

    [AvaloniaFact]
    public async Task A_phone_pairs_with_the_PIN_and_a_wrong_PIN_is_refused()
    {
        var (connect, phone) = await StartAsync();
        await using var _ = connect;
        var pin = connect.CurrentPin!;
        // Worked: a PIN of "123456" gives "123457", and "999999" wraps through % 1_000_000 to 0,
        // which D6 pads to "000000"; either way wrong never equals the PIN.
        var wrong = ((int.Parse(pin) + 1) % 1_000_000).ToString("D6");

        var refused = await phone.PostAsJsonAsync("/api/pair/pin", new PinPairRequest(wrong, "Android"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Empty(connect.PairedDevices);
        // A refused pairing leaves no device and grants no access, so the file list also answers
        // Unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone.GetAsync("/api/files")).StatusCode);

        var paired = await phone.PostAsJsonAsync("/api/pair/pin", new PinPairRequest(pin, "Android"));
        Assert.Equal(HttpStatusCode.OK, paired.StatusCode);
        Assert.Single(connect.PairedDevices);
        // The cookie the page gets lets it in.
        Assert.Equal(HttpStatusCode.OK, (await phone.GetAsync("/api/auth/check")).StatusCode);
    }

    [AvaloniaFact]
    public async Task A_file_the_phone_uploads_lands_in_the_shared_folder()
    {
        var (connect, phone) = await StartAsync();
        await using var _ = connect;
        await phone.PostAsJsonAsync("/api/pair/pin", new PinPairRequest(connect.CurrentPin!, "Android"));

        var data = "shared from the phone"u8.ToArray();
        // relativePath is a separate form field. The asserts below expect it kept as the file's
        // relative path, while the stored copy is named by its Id plus the original extension.
        using var form = new MultipartFormDataContent { { new ByteArrayContent(data), "file", "notes.txt" }, { new StringContent("trip/notes.txt"), "relativePath" } };
        var upload = await phone.PostAsync("/api/upload", form);

        Assert.Equal(HttpStatusCode.OK, upload.StatusCode);
        var file = Assert.Single(connect.FolderManager.GetFiles());
        Assert.Equal("trip/notes.txt", file.RelativePath);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(connect.FolderManager.StorageDirectory, file.Id + ".txt")));
        Assert.Equal(data, await phone.GetByteArrayAsync("/download/" + file.Id));
    }
}
