/*
 * The converters the engines registered, as the app sees them: in the order the user ranked them
 * (Settings.EnginePriority), with each one's status checked once and kept until Refresh.
 */
using System.Collections.Concurrent;
using Pelritor.Core.Conversion;
using Pelritor.Core.Settings;

namespace Pelritor.App.Services;

public sealed class ConverterCatalog
{
    private readonly UserDataStore? _store;
    private readonly ConcurrentDictionary<string, EngineStatus> _status = new();

    public ConverterCatalog(IReadOnlyList<IConverter> converters, UserDataStore? store = null)
    {
        All = converters;
        _store = store;
    }

    public IReadOnlyList<IConverter> All { get; }

    /// <summary>Raised when the statuses were checked again.</summary>
    public event EventHandler? Changed;

    /// <summary>The converters, those the user ranked first in their order, the rest as registered.</summary>
    public IReadOnlyList<IConverter> Ordered => All.OrderBy(Rank).ToList();

    /// <summary>How far down the user's ranking a converter stands; unranked ones come last.</summary>
    public int Rank(IConverter converter)
    {
        var index = _store?.Settings.EnginePriority.IndexOf(converter.Id) ?? -1;
        return index < 0 ? int.MaxValue : index;
    }

    /// <summary>A planner over the converters, a lower-ranked one costing a little more.</summary>
    public RoutePlanner Planner()
    {
        var ranked = _store?.Settings.EnginePriority ?? [];
        return new RoutePlanner(All, c => ranked.IndexOf(c.Id) is var i and >= 0 ? i : ranked.Count);
    }

    public EngineStatus StatusOf(IConverter converter) => _status.GetOrAdd(converter.Id, _ => Check(converter));

    /// <summary>Forgets the statuses, so they are checked again.</summary>
    public void Refresh()
    {
        _status.Clear();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Checks every converter off the UI thread, then tells listeners.</summary>
    public Task CheckInBackgroundAsync() => Task.Run(() =>
    {
        foreach (var converter in All)
            _status[converter.Id] = Check(converter);
        Changed?.Invoke(this, EventArgs.Empty);
    });

    private static EngineStatus Check(IConverter converter) => converter.GetStatus();
}
