/*
 * Decides at startup whether a release walkthrough deck is due, opens it, and records the version
 * seen in user settings. CheckAtStartup feeds the settings and the loaded decks to the static
 * Decide. It then either opens the deck after a short timer or parks it in Pending until the main
 * window raises MainShown. Both a shown deck and the nothing-due path go through Remember, which
 * only moves the stored version forward before saving settings.
 */
using Avalonia.Threading;
using Pelritor.App.Controls;
using Pelritor.App.Views;
using Pelritor.Core.Settings;
using Microsoft.Extensions.Logging;

namespace Pelritor.App.Services;

/// <summary>When the release walkthrough opens, and the code that belongs to it.</summary>
public sealed class WhatsNewService
{
    /// <summary>The assembly the slide decks are loaded from.</summary>
    internal const string Assembly = "Pelritor";

    readonly UserDataStore _store;
    readonly WindowService _windows;
    readonly ILogger<WhatsNewService> _log;
    IReadOnlyList<SlideDeck>? _decks;

    public WhatsNewService(UserDataStore store, WindowService windows, ILogger<WhatsNewService> log)
    {
        _store = store;
        _windows = windows;
        _log = log;
        // A version string that cannot be parsed falls back to 0.0.0 instead of failing
        // construction.
        CurrentVersion = SlideDeck.TryParseVersion(UpdateService.CurrentVersion) ?? new Version(0, 0, 0);
    }

    /// <summary>
    /// Decks are loaded on first access and then cached. A failure in LoadAll surfaces from this
    /// getter, and CheckAtStartup reads it inside its try.
    /// </summary>
    public IReadOnlyList<SlideDeck> Decks => _decks ??= SlideDeck.LoadAll(Assembly);

    /// <summary>Which version the seen-record is measured against.</summary>
    internal Version CurrentVersion { get; set; }

    /// <summary>The deck waiting for the main window to be shown, if any.</summary>
    public SlideDeck? Pending { get; private set; }

    /// <summary>The newest deck up to the running version, whatever has been seen before.</summary>
    public SlideDeck? Latest => SlideDeck.Newest(Decks, seen: null, CurrentVersion);

    /// <summary>What to show, if anything, and which version to record as seen, if any.</summary>
    internal readonly record struct Decision(SlideDeck? Show, Version? Remember);

    /// <summary>
    /// What a startup should do about the walkthrough, separated from the act of doing it
    /// so that the decision runs without an Avalonia application.
    /// </summary>
    internal static Decision Decide(string? seenSetting, bool firstRunCompleted, Version current, IEnumerable<SlideDeck> decks, bool updated = false, string? updatedFrom = null)
    {
        // A fresh install that has not finished first run shows nothing and records the current
        // version. The next startup then finds current <= seen and also shows nothing.
        if (!firstRunCompleted && !updated)
            return new Decision(null, current);

        // Settings can be left behind, so the installer's memory counts as seen too.
        Version? seen = SlideDeck.TryParseVersion(updatedFrom) ?? SlideDeck.TryParseVersion(seenSetting);
        // Example: with 2.1.0 seen and 2.1.0 or an older build running, there is nothing to show
        // and nothing to record.
        if (seen is not null && current <= seen)
            return new Decision(null, null);

        SlideDeck? due = SlideDeck.Newest(decks, seen, current);
        // When Newest finds no deck, the current version is recorded so that later startups return
        // early at the check above.
        return due is not null
            ? new Decision(due, null)
            : new Decision(null, current);
    }

    /// <summary>
    /// Run once per startup. In the background the due deck waits for the main window
    /// to be shown; otherwise it opens after a short delay. An update counts as a
    /// completed first run, and updatedFrom, the version the update replaced, is taken
    /// as seen before the stored setting.
    /// </summary>
    public void CheckAtStartup(bool background, bool updated = false, string? updatedFrom = null)
    {
        Decision decision;
        try { decision = Decide(_store.Settings.WhatsNewSeenVersion, _store.Settings.FirstRunCompleted,
                                CurrentVersion, Decks, updated, updatedFrom); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.LogWarning(ex, "Could not read the What's new slides");
            return;
        }

        // Recorded here when nothing is due; a shown deck is recorded by Show.
        if (decision.Remember is { } newest)
            Remember(newest);

        if (decision.Show is not { } due)
            return;

        _log.LogInformation("What's new in {Version} is due ({Seen} seen before)",
            due.Version.ToString(3), _store.Settings.WhatsNewSeenVersion ?? "nothing");

        if (background)
        {
            // Waits for the main window, so the walkthrough appears once it is open.
            Pending = due;
            // OnMainShown removes itself on its first call, so only the first MainShown opens the
            // deck.
            _windows.MainShown += OnMainShown;
        }
        else
        {
            // The timer runs on the UI dispatcher, and Show records the version once the deck
            // opens.
            DispatcherTimer.RunOnce(() => Show(due), TimeSpan.FromMilliseconds(600));
        }
    }

    void OnMainShown(object? sender, EventArgs e)
    {
        _windows.MainShown -= OnMainShown;
        // A direct Show call in the meantime clears Pending, and in that case nothing opens here.
        SlideDeck? deck = Pending;
        if (deck is null)
            return;
        Pending = null;

        // Posted at background priority, so the window has finished its first layout
        // before the walkthrough opens.
        Dispatcher.UIThread.Post(() => Show(deck), DispatcherPriority.Background);
    }

    /// <summary>Shows now, wherever the walkthrough lives.</summary>
    public void Show(SlideDeck? deck = null)
    {
        deck ??= Latest;
        if (deck is null)
            return;
        Pending = null;
        _windows.ShowWhatsNew(deck);
        // Whichever version was shown: measured against the newest one possible, or asking again would second-guess this decision.
        Remember(CurrentVersion > deck.Version ? CurrentVersion : deck.Version);
    }

    void Remember(Version version)
    {
        // Never set backwards: a newer version already recorded is kept.
        Version? seen = SlideDeck.TryParseVersion(_store.Settings.WhatsNewSeenVersion);
        // Example: with 2.3.0 stored, a request for 2.2.0 leaves settings untouched and skips the
        // save. An unparsable stored value is always overwritten.
        if (seen is not null && seen >= version)
            return;
        // The version is stored with three components, the form that TryParseVersion reads back
        // here and in Decide.
        _store.Settings.WhatsNewSeenVersion = version.ToString(3);
        _store.SaveSettings();
    }
}
