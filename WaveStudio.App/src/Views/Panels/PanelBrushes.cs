using Avalonia.Media;
using Avalonia.Media.Immutable;
using WaveStudio.App.Theme;

namespace WaveStudio.App.Views.Panels;

/// <summary>
/// Shared brush palettes for the editor panels. Centralising them here
/// keeps the look consistent and reduces per-panel XAML boilerplate.
/// </summary>
public static class PanelBrushes
{
    /// <summary>Brush for a track lane; maps directly to Palette.Track(int).</summary>
    public static IBrush Track(int index) => new ImmutableSolidColorBrush(Palette.Track(index));

    /// <summary>Webview background.</summary>
    public static readonly IBrush Background = new ImmutableSolidColorBrush(Palette.Background);
    /// <summary>Panel surface.</summary>
    public static readonly IBrush Panel      = new ImmutableSolidColorBrush(Palette.Panel);
    /// <summary>Dimmed panel surface (#1A1B1E).</summary>
    public static readonly IBrush PanelDim   = new ImmutableSolidColorBrush(Color.FromRgb(0x1A, 0x1B, 0x1E));
    /// <summary>Raised control surface.</summary>
    public static readonly IBrush Raised     = new ImmutableSolidColorBrush(Palette.Raised);
    /// <summary>Borders, dividers.</summary>
    public static readonly IBrush Line       = new ImmutableSolidColorBrush(Palette.Line);
    /// <summary>Accent colour.</summary>
    public static readonly IBrush Accent     = new ImmutableSolidColorBrush(Palette.Accent);
    /// <summary>Primary text.</summary>
    public static readonly IBrush Text       = new ImmutableSolidColorBrush(Color.FromRgb(0xE6, 0xE7, 0xE8));
    /// <summary>Secondary text / icons.</summary>
    public static readonly IBrush Secondary  = new ImmutableSolidColorBrush(Color.FromRgb(0x8C, 0x90, 0x96));
    /// <summary>Tertiary disabled text.</summary>
    public static readonly IBrush Tertiary   = new ImmutableSolidColorBrush(Color.FromRgb(0x62, 0x66, 0x6C));
    /// <summary>Warning / safety.</summary>
    public static readonly IBrush Orange     = new ImmutableSolidColorBrush(Paint.OrangeColor);
    /// <summary>Armed / record.</summary>
    public static readonly IBrush Red        = new ImmutableSolidColorBrush(Color.FromRgb(0xFF, 0x45, 0x3A));
    /// <summary>Disabled accent.</summary>
    public static readonly IBrush Gray       = new ImmutableSolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93));
    /// <summary>Extremely subtle white tint for hover fills (#07FFFFFF).</summary>
    public static readonly IBrush Tint       = new ImmutableSolidColorBrush(Color.FromArgb(0x07, 0xFF, 0xFF, 0xFF));
    /// <summary>Fully transparent brush.</summary>
    public static readonly IBrush Transparent = Brushes.Transparent;
}
