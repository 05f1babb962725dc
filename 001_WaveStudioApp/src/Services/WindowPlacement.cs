// SCAFFOLD: replaced by the real placement store (issue "The start").
using Avalonia.Controls;

namespace WaveStudio.App.Services;

public static class WindowPlacement
{
    public static void Restore(Window window) => throw new NotImplementedException("SCAFFOLD");
}
