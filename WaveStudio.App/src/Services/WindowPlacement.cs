using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using WaveStudio.App.Views;

namespace WaveStudio.App.Services;

/// <summary>
/// The main window's place and size between runs, kept in <c>Window.json</c> in the settings
/// folder of the window's controller.
/// </summary>
public static class WindowPlacement
{
    private sealed record Placement(int X, int Y, double Width, double Height, bool Maximized);

    private static string FileOf(MainWindow window) => Path.Combine(window.Controller.Paths.Directory, "Window.json");

    /// <summary>Puts the window where it was last closed; without a saved placement it keeps its defaults.</summary>
    public static void Restore(MainWindow window)
    {
        if (Read(FileOf(window)) is not { } p) return;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Position = new PixelPoint(p.X, p.Y);
        window.Width = p.Width;
        window.Height = p.Height;
        if (p.Maximized) window.WindowState = WindowState.Maximized;
    }

    /// <summary>Keeps the window's place; a maximized window keeps the normal bounds saved before.</summary>
    public static void Save(MainWindow window)
    {
        var file = FileOf(window);
        var maximized = window.WindowState == WindowState.Maximized;
        var p = maximized && Read(file) is { } before
            ? before with { Maximized = true }
            : new Placement(window.Position.X, window.Position.Y, window.ClientSize.Width, window.ClientSize.Height, maximized);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(p));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The placement is a convenience: a read-only settings folder doesn't stop the close.
        }
    }

    private static Placement? Read(string file)
    {
        try
        {
            return File.Exists(file) ? JsonSerializer.Deserialize<Placement>(File.ReadAllText(file)) : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
