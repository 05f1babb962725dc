using Avalonia.Threading;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Services;

/// <summary>The controller's UI thread: Avalonia's dispatcher.</summary>
public sealed class AvaloniaUiDispatcher : IUiDispatcher
{
    public bool CheckAccess() => Dispatcher.UIThread.CheckAccess();

    /// <summary>
    /// Post queues the action on the UI thread and returns without waiting for it to run.
    /// </summary>
    public void Post(Action action) => Dispatcher.UIThread.Post(action);
}
