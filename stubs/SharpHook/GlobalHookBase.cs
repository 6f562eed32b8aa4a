// Stand-in for SharpHook (not served): the pieces Pelritor's QueuedGlobalHook builds on. A global
// input hook is a device; this one reads no system input. It raises the events its provider is
// fed (see FedHookProvider), so the program's own code runs from event to handler.
using SharpHook.Data;
using SharpHook.Providers;

namespace SharpHook;

/// <summary>The arguments of a dispatched hook event.</summary>
public sealed class HookEventArgs(UioHookEvent data) : EventArgs
{
    public UioHookEvent Data { get; } = data;
}

/// <summary>Runs a hook provider and hands each of its events to <see cref="HandleHookEvent"/>.</summary>
public abstract class GlobalHookBase : IDisposable
{
    private readonly IGlobalHookProvider _provider;
    private int _running;
    private bool _disposed;

    protected GlobalHookBase(IGlobalHookProvider? provider = null) =>
        _provider = provider ?? new FedHookProvider();

    /// <summary>Every dispatched event.</summary>
    public event EventHandler<HookEventArgs>? HookEvent;

    public bool IsRunning => Volatile.Read(ref _running) == 1;

    public bool IsDisposed => _disposed;

    /// <summary>Runs the hook on the calling thread until it is stopped or disposed.</summary>
    public void Run()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (Interlocked.Exchange(ref _running, 1) == 1)
            throw new InvalidOperationException("The hook is already running.");
        try
        {
            BeforeRun();
            _provider.Run(Handle);
        }
        finally
        {
            Volatile.Write(ref _running, 0);
        }
    }

    /// <summary>Runs the hook on its own thread.</summary>
    public Task RunAsync()
    {
        var done = new TaskCompletionSource();
        new Thread(() =>
        {
            try { Run(); done.SetResult(); }
            catch (Exception ex) { done.SetException(ex); }
        }) { IsBackground = true, Name = "SharpHook" }.Start();
        return done.Task;
    }

    private void Handle(ref UioHookEvent e) => HandleHookEvent(ref e);

    protected virtual void BeforeRun() { }

    protected abstract void HandleHookEvent(ref UioHookEvent e);

    /// <summary>Whether anyone is listening for the event.</summary>
    protected bool ShouldDispatchEvent(ref UioHookEvent e) => HookEvent is not null;

    protected void DispatchEvent(ref UioHookEvent e) => HookEvent?.Invoke(this, new HookEventArgs(e));

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed) return;
        _disposed = true;
        _provider.Stop();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
