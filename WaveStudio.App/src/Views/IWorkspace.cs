namespace WaveStudio.App.Views;

/// <summary>A view that fills the centre of the window and listens to the controller while shown.</summary>
public interface IWorkspace
{
    /// <summary>Stops listening, once the view is replaced.</summary>
    void Detach();
}
