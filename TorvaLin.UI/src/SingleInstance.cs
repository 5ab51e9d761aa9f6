using System.Threading;

namespace TorvaLin.UI;

/// <summary>
/// One running copy per user session: a named mutex says who is first, and a named event lets a
/// later copy ask the first one to show its window.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle? _show;
    private RegisteredWaitHandle? _wait;
    private bool _disposed;

    /// <summary>True when this process holds the instance.</summary>
    public bool IsFirst { get; }

    private SingleInstance(Mutex mutex, bool isFirst, EventWaitHandle? show)
    {
        _mutex = mutex;
        IsFirst = isFirst;
        _show = show;
    }

    private static string MutexName(string name) => @"Local\" + name;
    private static string EventName(string name) => @"Local\" + name + ".show";

    /// <summary>
    /// Takes the instance, waiting up to <paramref name="wait"/> for a copy that is closing.
    /// Call <see cref="Dispose"/> on the same thread to let it go.
    /// </summary>
    public static SingleInstance Acquire(string name, TimeSpan wait)
    {
        var mutex = new Mutex(false, MutexName(name));
        bool owned;
        try { owned = mutex.WaitOne(wait); }
        catch (AbandonedMutexException) { owned = true; }   // the previous owner died: it is ours now
        var show = owned ? new EventWaitHandle(false, EventResetMode.AutoReset, EventName(name)) : null;
        return new SingleInstance(mutex, owned, show);
    }

    /// <summary>Asks the running copy to show itself; false when there is none to ask.</summary>
    public static bool ShowExisting(string name)
    {
        if (!EventWaitHandle.TryOpenExisting(EventName(name), out var ev)) return false;
        using (ev) return ev.Set();
    }

    /// <summary>
    /// Runs <paramref name="callback"/> each time another copy calls <see cref="ShowExisting"/>;
    /// it runs on a pool thread.
    /// </summary>
    public void OnShowRequested(Action callback)
    {
        if (_show is null || _disposed) return;
        _wait?.Unregister(null);
        _wait = ThreadPool.RegisterWaitForSingleObject(_show, (_, _) => callback(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _wait?.Unregister(null);
        _show?.Dispose();
        if (IsFirst)
        {
            try { _mutex.ReleaseMutex(); } catch (ApplicationException) { }   // released from another thread
        }
        _mutex.Dispose();
    }
}
