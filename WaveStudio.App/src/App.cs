/*
 * Starts the desktop app: picks an audio platform, builds the main window around a studio
 * controller, then hooks window and lifetime events so startup files open once the window shows,
 * recovery data is saved when shutdown is requested, and the controller is disposed on exit.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using WaveStudio.App.Services;
using WaveStudio.App.Views;
using WaveStudio.Core.Audio;
using WaveStudio.Core.Studio;
using WaveStudio.Platform.Windows;

namespace WaveStudio.App;

public class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>The host audio platform: the Windows audio backend on Windows,
    /// a silent fallback elsewhere.</summary>
    public static IAudioPlatform CreatePlatform() =>
        OperatingSystem.IsWindows()
            ? WindowsAudioPlatform.Install()
            : new NullAudioPlatform();

    /// <summary>Builds the main window around a live studio, with the
    /// manager's UI services wired in and the sheet presenter attached.</summary>
    public static MainWindow CreateMainWindow(
        IAudioPlatform platform, StudioPaths? paths = null, bool autosave = true)
    {
        // Declared first so the dialog service's lambda can capture it; the lambda runs only when
        // a dialog is needed, after the window is assigned below, and yields null before that.
        MainWindow? window = null;
        var dialogs = new AvaloniaUserInteraction(() => window?.TopWindow);
        var controller = new StudioController(
            platform, new AvaloniaUiDispatcher(), dialogs, paths, autosave);
        window = new MainWindow(controller);
        WaveStudio.App.Dialogs.SheetPresenter.Attach(window, controller);
        return window;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var args = desktop.Args ?? [];
            var window = CreateMainWindow(CreatePlatform());
            WindowPlacement.Restore(window);
            desktop.MainWindow = window;
            // Closing the main window does not end the process by itself; exit needs an explicit
            // shutdown.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            var controller = window.Controller;
            window.Opened += async (_, _) =>
            {
                // Arguments starting with "--" are flags; the rest are kept only if they name an
                // existing file, and are made absolute.
                var paths = args.Where(a => !a.StartsWith("--", StringComparison.Ordinal)
                    && File.Exists(a)).Select(Path.GetFullPath).ToList();
                await controller.Startup(paths, args.Contains("--demo"));
            };
            desktop.ShutdownRequested += (_, _) =>
            {
                // Flush before close re-enters on a sheet-blocked window.
                controller.SaveRecoveryNow();
                window.SessionEnding = true;
            };
            // Disposal waits until Exit, after ShutdownRequested has already saved recovery data.
            desktop.Exit += (_, _) => controller.Dispose();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
