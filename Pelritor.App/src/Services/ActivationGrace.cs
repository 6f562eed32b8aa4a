namespace Pelritor.App.Services;

/// <summary>
/// Remembers when the window was last opened and decides whether a click falls
/// within a short grace after that opening.
/// </summary>
internal sealed class ActivationGrace
{
    /// <summary>How close to the opening is close enough.</summary>
    public static readonly TimeSpan Default = TimeSpan.FromSeconds(1);

    private readonly TimeSpan _length;

    /// <summary>Returns the current time as UTC. Fixed in tests.</summary>
    private readonly Func<DateTime> _now;

    /// <summary>Last opening of the window, or null when none is open.</summary>
    private DateTime? _openedAt;

    public ActivationGrace(TimeSpan length, Func<DateTime> now)
    {
        _length = length;
        _now = now;
    }

    public ActivationGrace() : this(Default, () => DateTime.UtcNow) { }

    /// <summary>
    /// Records an opening of the window.
    /// </summary>
    public void Start() => _openedAt = _now();

    /// <summary>
    /// Forgets the last opening, so that no later click is forgiven by it.
    /// </summary>
    public void Cancel() => _openedAt = null;

    /// <summary>
    /// Decides this press and closes the grace in any case.
    /// </summary>
    /// <returns>
    /// Whether this one click falls within the grace length of the last
    /// opening of the window.
    /// </returns>
    public bool Forgives()
    {
        if (_openedAt is not { } openedAt) return false;

        _openedAt = null;

        return _now() - openedAt <= _length;
    }
}
