// SCAFFOLD: replaced by the real main window (issue "The start").
using Avalonia.Controls;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Views;

public sealed class MainWindow(StudioController controller) : Window
{
    public StudioController Controller { get; } = controller;
    public Window TopWindow => throw new NotImplementedException("SCAFFOLD");
    public bool SessionEnding { get; set; }
}
