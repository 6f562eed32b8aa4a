/*
 * Holds one chat message with a paired phone for display, fixing its sender label and local time
 * text at construction. The Copy command passes the text to an injected copy action, then shows a
 * copied state that a delayed continuation resets two seconds later on the UI thread.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services.Connect;
using Pelritor.Core.Localization;
using QRCoder;
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Pelritor.App.ViewModels;

public sealed partial class ConnectMessageItemViewModel : ObservableObject
{
    private readonly Action<string> _copyAction;
    private readonly ILocalizer _loc;

    public string Id { get; }
    public string Text { get; }
    public string From { get; }
    public long Timestamp { get; }
    public string TimeText { get; }
    public bool IsFromPc { get; }
    public string SenderLabel { get; }

    [ObservableProperty]
    private bool _isCopied;

    [ObservableProperty]
    private string _copyButtonText;

    public ConnectMessageItemViewModel(ConnectMessage message, Action<string> copyAction, string? mobileDeviceName, ILocalizer loc)
    {
        _copyAction = copyAction;
        _loc = loc;
        Id = message.Id;
        Text = message.Text;
        From = message.From;
        Timestamp = message.Timestamp;
        // The sender match is case-insensitive; any sender other than "pc" is treated as the
        // phone.
        IsFromPc = message.From.Equals("pc", StringComparison.OrdinalIgnoreCase);
        // Phone messages use the device name when one is known, otherwise the localized phone
        // label.
        SenderLabel = !IsFromPc ? (mobileDeviceName ?? loc["connect.sender_phone"]) : loc["connect.sender_pc"];
        // Timestamp is Unix milliseconds, converted to local time and shown with the current
        // culture's short time pattern.
        TimeText = DateTimeOffset.FromUnixTimeMilliseconds(message.Timestamp).LocalDateTime.ToString("t");
        _copyButtonText = loc["connect.copy"];
    }

    [RelayCommand]
    private void Copy()
    {
        _copyAction(Text);
        IsCopied = true;
        CopyButtonText = _loc["connect.copied"];
        // The delay continuation runs off the UI thread, so the reset is posted to the dispatcher
        // before it touches bound properties.
        _ = Task.Delay(2000).ContinueWith(_ => Dispatcher.UIThread.Post(() =>
        {
            IsCopied = false;
            CopyButtonText = _loc["connect.copy"];
        }));
    }
}
