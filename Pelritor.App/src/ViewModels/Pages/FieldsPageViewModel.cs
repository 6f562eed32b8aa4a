/*
 * Builds one switch per field that can be turned off, reading and writing the turned-off field ids
 * in the user settings. It also builds a single localized line naming the fields that always stay
 * on.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pelritor.Core.Formats;
using Pelritor.Core.Localization;
using Pelritor.Core.Settings;

namespace Pelritor.App.ViewModels.Pages;

/// <summary>One switch per field that may be turned off. Turned-off fields are kept in the user settings.</summary>
public sealed partial class FieldSwitchViewModel : ObservableObject {
    private readonly UserDataStore _store;

    public string Id { get; }
    public string Name { get; }
    public string Formats { get; }

    [ObservableProperty] private bool _isOn;

    public FieldSwitchViewModel(FormatField field, UserDataStore store, ILocalizer loc) {
        _store = store;
        Id = field.Id;
        Name = loc["fields.name." + Id];
        // A format is listed only if it is writable, uses this field, and has no field that must
        // stay on.
        var fmts = FormatRegistry.Known.Where(f => f.Writable && FormatFields.Of(f).Contains(field) && FormatFields.Of(f).All(x => x.CanTurnOff))
            .Select(f => f.DisplayName).ToList();
        // With eight matching formats, the first six names are shown followed by "…"; with none,
        // the text stays empty.
        Formats = fmts.Count == 0 ? "" : loc.Format("fields.formats", string.Join(", ", fmts.Take(6)) + (fmts.Count > 6 ? "…" : ""));
        // Ids match regardless of case; assigning the field directly skips the change handler, so
        // nothing is saved here.
        _isOn = !store.Settings.TurnedOffFields.Contains(Id, StringComparer.OrdinalIgnoreCase);
    }

    partial void OnIsOnChanged(bool value) {
        var list = _store.Settings.TurnedOffFields;
        // Turning on removes every case-variant of the id, and turning off adds it only when
        // absent, so the list holds no duplicates.
        if (value) list.RemoveAll(id => string.Equals(id, Id, StringComparison.OrdinalIgnoreCase));
        else if (!list.Contains(Id, StringComparer.OrdinalIgnoreCase)) list.Add(Id);
        _store.SaveSettings();
    }
}

/// <summary>Settings → Fields: the turn-off switches plus a static line about the fields that can't be turned off.</summary>
public sealed class FieldsPageViewModel : ObservableObject {
    public IReadOnlyList<FieldSwitchViewModel> Fields { get; }
    public string AlwaysShown { get; }

    public FieldsPageViewModel(UserDataStore store, ILocalizer loc) {
        Fields = FormatFields.All.Where(f => f.CanTurnOff).Select(f => new FieldSwitchViewModel(f, store, loc)).ToList();
        AlwaysShown = loc.Format("fields.always_shown",
            string.Join(", ", FormatFields.All.Where(f => !f.CanTurnOff)
                .Select(f => Enum.TryParse<FormatCategory>(f.Id, true, out var c) ? loc["format.category." + c] : loc["fields.name." + f.Id])));
    }
}
