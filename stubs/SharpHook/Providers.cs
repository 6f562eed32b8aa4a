// Stand-in for SharpHook (not served): the event source a hook runs on.
using System.Collections.Concurrent;
using SharpHook.Data;

namespace SharpHook.Providers;

public delegate void DispatchProc(ref UioHookEvent e);

/// <summary>Where a hook's events come from.</summary>
public interface IGlobalHookProvider
{
    /// <summary>Delivers events to <paramref name="dispatch"/> until <see cref="Stop"/>.</summary>
    void Run(DispatchProc dispatch);

    void Stop();
}

/// <summary>A provider that delivers the events it is fed, after a HookEnabled event, and a
/// HookDisabled event when stopped.</summary>
public sealed class FedHookProvider : IGlobalHookProvider
{
    private readonly BlockingCollection<UioHookEvent> _events = new();

    public void Feed(UioHookEvent e)
    {
        try { _events.Add(e); }
        catch (InvalidOperationException) { }
    }

    public void Run(DispatchProc dispatch)
    {
        var enabled = new UioHookEvent { Type = EventType.HookEnabled };
        dispatch(ref enabled);
        foreach (var e in _events.GetConsumingEnumerable())
        {
            var item = e;
            dispatch(ref item);
        }
        var disabled = new UioHookEvent { Type = EventType.HookDisabled };
        dispatch(ref disabled);
    }

    public void Stop() => _events.CompleteAdding();
}
