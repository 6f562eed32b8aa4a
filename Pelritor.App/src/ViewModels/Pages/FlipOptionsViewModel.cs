/*
 * Holds the donut flip key and the wheel-flip switch, writing each change straight into the shared
 * store's settings and then calling the supplied save action. While recording is on, a pressed key
 * reaches Record, which turns it into a hook name, checks it against the trigger keys, and either
 * stores it through SetKey or shows a localized error and stops recording.
 */
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>
/// Einstellungen zum Umschalten der Donut-Ansicht: Flip-Taste und Flip per Mausrad.
/// </summary>
public sealed partial class FlipOptionsViewModel : ObservableObject
{
    private readonly UserDataStore _store;
    private readonly ILocalizer _loc;
    private readonly Action _save;
    private readonly bool _loading;

    public FlipOptionsViewModel(UserDataStore store, ILocalizer loc, Action save)
    {
        _store = store;
        _loc = loc;
        _save = save;

        // The flag keeps the change handler from saving while the stored value is only being
        // loaded.
        _loading = true;
        FlipWithWheel = store.Settings.Donut.FlipWithWheel;
        _loading = false;
    }

    private DonutSettings Donut => _store.Settings.Donut;

    public string KeyText
    {
        get
        {
            if (IsRecording)
                return _loc["triggers.recording_key"];
            var key = Donut.EffectiveFlipKey(_store.Settings.Triggers);
            return key is null ? "—" : KeyNames.Display(key);
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KeyText))]
    private bool isRecording;

    [ObservableProperty]
    private string? error;

    [ObservableProperty]
    private bool flipWithWheel;

    partial void OnIsRecordingChanged(bool value)
    {
        // Starting a new recording clears the message left by the previous attempt.
        if (value)
            Error = null;
    }

    partial void OnFlipWithWheelChanged(bool value)
    {
        if (_loading)
            return;
        Donut.FlipWithWheel = value;
        _save();
    }

    [RelayCommand]
    private void ResetKey() => SetKey("Tab");

    [RelayCommand]
    private void ClearKey() => SetKey("");

    private void SetKey(string key)
    {
        IsRecording = false;
        Error = null;
        Donut.FlipKey = key;
        _save();
        // KeyText reads the settings directly rather than a generated property, so it needs this
        // manual notification.
        OnPropertyChanged(nameof(KeyText));
    }

    /// <summary>
    /// Nimmt eine Taste auf, solange die Aufnahme läuft, und meldet zurück, ob die
    /// Taste verbraucht wurde.
    /// Modifier-Tasten (Shift, Strg, Alt, Windows) bleiben außen vor.
    /// </summary>
    public bool Record(Key key)
    {
        // Returning false leaves the key unhandled. This happens when no recording is running, and
        // also for Windows and Shift, Ctrl or Alt, whose enum values lie between LeftShift and
        // RightAlt.
        if (!IsRecording || key is Key.LWin or Key.RWin or >= Key.LeftShift and <= Key.RightAlt)
            return false;

        var name = KeyNames.ToHookName(key);
        if (name is null)
        {
            Error = _loc["triggers.flip_key_unknown"];
            IsRecording = false;
            // The key still counts as handled even though it was rejected.
            return true;
        }

        if (!DonutSettings.IsFlipKeyAllowed(name, _store.Settings.Triggers))
        {
            Error = _loc.Format("triggers.flip_key_taken", KeyNames.Display(name));
            IsRecording = false;
            return true;
        }

        SetKey(name);
        return true;
    }
}
