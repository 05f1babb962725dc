namespace WaveStudio.Core.Studio;

/// <summary>
/// The UI platform's main thread — the studio's only path onto it.
/// </summary>
public interface IUiDispatcher
{
    /// <summary>True when called on the thread that drives the UI.</summary>
    bool CheckAccess();

    /// <summary>Runs the action on the UI thread, asynchronously.</summary>
    void Post(Action action);
}
