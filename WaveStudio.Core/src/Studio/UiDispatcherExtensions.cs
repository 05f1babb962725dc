using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace WaveStudio.Core.Studio;

/// <summary>
/// Awaitable UI hop: <c>await dispatcher.Ui();</c> posts the continuation onto the UI thread
/// (via the existing <see cref="IUiDispatcher.Post"/> channel), unless already there.
/// </summary>
public readonly struct UiHop : INotifyCompletion
{
    private readonly IUiDispatcher dispatcher;
    public UiHop(IUiDispatcher dispatcher) { this.dispatcher = dispatcher; }
    public UiHop GetAwaiter() => this;
    /// <summary>
    /// When already on the UI thread the await completes synchronously and nothing is posted.
    /// </summary>
    public bool IsCompleted => dispatcher.CheckAccess();
    public void OnCompleted(System.Action continuation) => dispatcher.Post(continuation);
    public void GetResult() { }
}

/// <summary>
/// Structured off-UI/on-UI composition over the existing <see cref="IUiDispatcher"/> contract
/// (no WPF/Avalonia types referenced here). Exceptions never vanish into void.
/// </summary>
public static class UiDispatcherExtensions
{
    /// <summary>Hop to the UI thread.</summary>
    public static UiHop Ui(this IUiDispatcher dispatcher) => new(dispatcher);

    /// <summary>Async-friendly off-UI work: <c>await dispatcher.Background(() => CompileScript(text));</c>.</summary>
    public static async Task<T> Background<T>(
        this IUiDispatcher dispatcher, Func<T> work)
    {
        T result = default!;
        ExceptionDispatchInfo? error = null;
        try
        {
            // ConfigureAwait(false) keeps the catch off the UI thread; the hop below is the single
            // return point, so success and failure both resume on the UI thread.
            result = await Task.Run(work).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // Capturing keeps the original stack trace for when it is rethrown after the hop.
            error = ExceptionDispatchInfo.Capture(e);
        }

        // Runs before the rethrow so callers observe the exception on the UI thread, not a pool
        // thread.
        await dispatcher.Ui();
        error?.Throw();
        return result;
    }

    /// <summary>
    /// Wraps the action as a dummy result so errors follow the same capture-and-rethrow path.
    /// </summary>
    public static Task Background(
        this IUiDispatcher dispatcher, Action work) =>
        dispatcher.Background(() => { work(); return true; });

    /// <summary>Non-blocking delay that still resumes on the UI thread: <c>await dispatcher.Delay(...)</c>.</summary>
    public static async Task Delay(
        this IUiDispatcher dispatcher, TimeSpan delay, CancellationToken token)
    {
        try
        {
            await Task.Delay(delay, token).ConfigureAwait(false);
        }
        finally
        {
            // In finally so a cancelled delay also resumes on the UI thread before the
            // cancellation exception propagates.
            await dispatcher.Ui();
        }
    }
}
