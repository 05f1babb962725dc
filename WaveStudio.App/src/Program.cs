/*
 * Entry point: applies the saved language, then starts the Avalonia desktop app.
 */
using System;
using Avalonia;
using WaveStudio.Core;
using WaveStudio.Core.Settings;

namespace WaveStudio.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Set first, so UI built afterwards already uses the saved language.
        Loc.Use(Loc.Resolve(StudioSettings.Load().Language, null));
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
