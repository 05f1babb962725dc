// SCAFFOLD: replaced by the real main menu and key map (issue "The start").
using Avalonia.Controls;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Views;

public static class MainMenu
{
    public static Menu Build(StudioController controller, Window window) => throw new NotImplementedException("SCAFFOLD");
}
