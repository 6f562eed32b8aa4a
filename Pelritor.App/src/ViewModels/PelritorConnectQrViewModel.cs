/*
 * What the connect QR window shows of the running session: the code QRCoder drew for the phone's
 * address, the address to type instead, and the rotating PIN with the seconds it has left.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.App.Services.Connect;
using Pelritor.Core.Localization;

namespace Pelritor.App.ViewModels;

public sealed partial class PelritorConnectQrViewModel : ObservableObject, IDisposable
{
    private readonly PelritorConnectService _connect;
    private readonly ILocalizer _loc;

    [ObservableProperty] private string _pin = "";
    [ObservableProperty] private string _pinHint = "";

    public Bitmap? QrImage => _connect.QrBitmap;
    public string ManualUrl => _connect.ManualUrl;
    public string FooterNote => _loc[OperatingSystem.IsWindows() ? "connect.firewall_hint" : "connect.firewall_hint_generic"];
    public IBrush StatusBrush { get; } = new SolidColorBrush(Color.Parse("#EAB308"));

    public PelritorConnectQrViewModel(PelritorConnectService connect, ILocalizer loc)
    {
        _connect = connect;
        _loc = loc;
        _connect.PinRefreshed += ShowPin;
        _connect.PinTicked += ShowPin;
        ShowPin();
    }

    private void ShowPin()
    {
        var raw = _connect.CurrentPin ?? "";
        Pin = raw.Length == 6 ? $"{raw[..3]} {raw[3..]}" : raw;
        PinHint = _loc.Format("connect.pin_refresh_hint", _connect.PinSecondsRemaining);
    }

    public void Dispose()
    {
        _connect.PinRefreshed -= ShowPin;
        _connect.PinTicked -= ShowPin;
    }
}
