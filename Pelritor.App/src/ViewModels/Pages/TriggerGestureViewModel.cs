/*
 * Edits one trigger gesture in place within the settings. Every setter goes through Set, which
 * applies the change, calls the save callback handed in by the owning page, and then re-notifies
 * every property, so the mouse and keyboard flags and the summary are re-read. To record a key,
 * the page turns IsRecording on and passes key presses to Record. Record skips modifier keys,
 * stores the key's hook name with the held modifiers, and then ends recording.
 */
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelritor.App.Services;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;
using ModifierKeys = Pelritor.Core.Settings.ModifierKeys;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>One trigger on the triggers page. Each change is written into its gesture in the
/// settings and saved at once.</summary>
public sealed partial class TriggerGestureViewModel : ObservableObject
{
    private readonly ILocalizer _loc;
    private readonly Action _save;

    public TriggerGestureViewModel(TriggerGesture gesture, ILocalizer loc, Action save)
    {
        Gesture = gesture;
        _loc = loc;
        _save = save;
    }

    public TriggerGesture Gesture { get; }

    public static IReadOnlyList<TriggerKind> Kinds { get; } = Enum.GetValues<TriggerKind>();
    public static IReadOnlyList<TriggerScope> Scopes { get; } = Enum.GetValues<TriggerScope>();
    /// <summary>
    /// The None button is not offered in the picker.
    /// </summary>
    public static IReadOnlyList<TriggerMouseButton> Buttons { get; } = Enum.GetValues<TriggerMouseButton>().Where(b => b != TriggerMouseButton.None).ToList();
    public static IReadOnlyList<DonutFace> Faces { get; } = Enum.GetValues<DonutFace>();

    /// <summary>Pelritor Connect's triggers have their own section; none are listed here.</summary>
    public bool IsConnect => false;

    public bool ShowClipboard => true;

    public string Summary => GestureText.Describe(Gesture);

    /// <summary>
    /// The meta key is labelled ⌘ on macOS and Win on other systems.
    /// </summary>
    public string MetaLabel => OperatingSystem.IsMacOS() ? "⌘" : "Win";

    public bool IsMouse => Kind == TriggerKind.MouseButton;
    public bool IsKeyboard => Kind == TriggerKind.KeyChord;
    /// <summary>
    /// Threshold and hold time are shown only for mouse-button triggers.
    /// </summary>
    public bool HasThreshold => IsMouse;
    public bool HasHold => IsMouse;
    public string ThresholdDisplay => $"{Threshold} px";

    /// <summary>
    /// While recording, a prompt is shown. Otherwise it shows the key's display name, or a dash
    /// when no key is set.
    /// </summary>
    public string KeyDisplay => IsRecording ? _loc["triggers.recording_key"] : Gesture.Key is { } key ? KeyNames.Display(key) : "—";
    public string RecordLabel => _loc["triggers.record"];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KeyDisplay))]
    private bool _isRecording;

    public bool IsEnabled { get => Gesture.IsEnabled; set => Set(() => Gesture.IsEnabled = value); }

    public TriggerKind Kind
    {
        get => Gesture.Kind;
        set => Set(() => Gesture.Kind = value);
    }

    public TriggerScope Scope { get => Gesture.Scope; set => Set(() => Gesture.Scope = value); }

    public TriggerMouseButton Button { get => Gesture.Button; set => Set(() => Gesture.Button = value); }

    public DonutFace Face { get => Gesture.Face; set => Set(() => Gesture.Face = value); }

    public bool ShareClipboard { get => Gesture.ShareClipboard; set => Set(() => Gesture.ShareClipboard = value); }

    public int Threshold { get => Gesture.Threshold; set => Set(() => Gesture.Threshold = value); }

    public int HoldMs { get => Gesture.HoldMs; set => Set(() => Gesture.HoldMs = value); }

    public bool Ctrl { get => Has(ModifierKeys.Control); set => SetModifier(ModifierKeys.Control, value); }
    public bool Alt { get => Has(ModifierKeys.Alt); set => SetModifier(ModifierKeys.Alt, value); }
    public bool Shift { get => Has(ModifierKeys.Shift); set => SetModifier(ModifierKeys.Shift, value); }
    public bool Meta { get => Has(ModifierKeys.Meta); set => SetModifier(ModifierKeys.Meta, value); }

    [RelayCommand]
    private void ClearKey()
    {
        IsRecording = false;
        // Recording stops before the key is cleared. Set's refresh of every property updates
        // KeyDisplay.
        Set(() => Gesture.Key = null);
    }

    /// <summary>Takes a pressed key while recording, with the modifiers held; modifier keys alone
    /// and keys the hook can't report are left to wait for the next one.</summary>
    public bool Record(Key key, KeyModifiers modifiers)
    {
        // Returns false, so the press is not handled here, when not recording or when the key is a
        // Windows key or one of Avalonia's left and right Shift, Ctrl and Alt keys.
        if (!IsRecording || key is Key.LWin or Key.RWin or >= Key.LeftShift and <= Key.RightAlt)
            return false;
        // A key with no hook name is handled (true) but not stored, and recording goes on waiting.
        if (KeyNames.ToHookName(key) is not { } name)
            return true;
        IsRecording = false;
        // The held modifiers replace the stored ones flag by flag. Pressing K with Ctrl and Shift
        // held stores Control | Shift and K's hook name.
        Gesture.Modifiers = (modifiers.HasFlag(KeyModifiers.Control) ? ModifierKeys.Control : 0)
            | (modifiers.HasFlag(KeyModifiers.Alt) ? ModifierKeys.Alt : 0)
            | (modifiers.HasFlag(KeyModifiers.Shift) ? ModifierKeys.Shift : 0)
            | (modifiers.HasFlag(KeyModifiers.Meta) ? ModifierKeys.Meta : 0);
        Set(() => Gesture.Key = name);
        return true;
    }

    private bool Has(ModifierKeys key) => Gesture.Modifiers.HasFlag(key);

    private void SetModifier(ModifierKeys key, bool on) =>
        Set(() => Gesture.Modifiers = on ? Gesture.Modifiers | key : Gesture.Modifiers & ~key);

    // A change may show or hide other fields and renames the summary: everything is read anew.
    private void Set(Action change)
    {
        change();
        // The save runs before the refresh, so any reads triggered by the notification see
        // settings that are already saved.
        _save();
        OnPropertyChanged(string.Empty);
    }
}
