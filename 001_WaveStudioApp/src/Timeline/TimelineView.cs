// SCAFFOLD: replaced by the real timeline host (issue "The start").
using Avalonia.Controls;
using WaveStudio.App.Views;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Timeline;

public sealed class TimelineView(StudioController controller) : Grid, IWorkspace
{
    public StudioController Controller { get; } = controller;
    public void Detach() => throw new NotImplementedException("SCAFFOLD");
}
