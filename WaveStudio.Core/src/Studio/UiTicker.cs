using System;
using System.Threading;

namespace WaveStudio.Core.Studio;

/// <summary>
/// Timer with <c>DispatcherTimer</c>-like semantics:
/// fires <c>tick</c> on the UI thread at a coarse interval with one-in-flight coalescing
/// (a tick is posted only if the previous one was consumed). Ticks arriving after
/// dispose are dropped.
/// </summary>
public sealed class UiTicker : IDisposable
{
    private readonly Timer timer;
    private int pending;
    private volatile bool disposed;

    public UiTicker(IUiDispatcher dispatcher, TimeSpan interval, Action tick)
    {
        timer = new Timer(_ =>
        {
            // Exchange both tests and claims the slot, so overlapping timer callbacks post at most
            // one tick.
            if (disposed || Interlocked.Exchange(ref pending, 1) == 1) return;
            dispatcher.Post(() =>
            {
                // Cleared before tick runs, so a slow tick lets the next interval queue exactly
                // one follow-up.
                Volatile.Write(ref pending, 0);
                // A tick posted before dispose may still arrive afterwards; this check drops it.
                if (!disposed) tick();
            });
        }, null, interval, interval);
    }

    public void Dispose()
    {
        disposed = true;
        timer.Dispose();
    }
}
