using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace WaveStudio.App.Theme;

/// <summary>
/// Brushes and fonts of the editor views, made from <see cref="Palette"/>. The text shades match
/// the panels' (<c>PanelBrushes</c>).
/// </summary>
public static class Paint
{
    /// <summary>Primary text (#E6E7E8).</summary>
    public static readonly IBrush Primary = new ImmutableSolidColorBrush(Color.FromRgb(0xE6, 0xE7, 0xE8));
    /// <summary>Secondary text and icons (#8C9096).</summary>
    public static readonly IBrush Secondary = new ImmutableSolidColorBrush(Color.FromRgb(0x8C, 0x90, 0x96));
    /// <summary>Tertiary, dimmed text (#62666C).</summary>
    public static readonly IBrush Tertiary = new ImmutableSolidColorBrush(Color.FromRgb(0x62, 0x66, 0x6C));
    /// <summary>The faintest text, such as separators between labels (#46494E).</summary>
    public static readonly IBrush Quaternary = new ImmutableSolidColorBrush(Color.FromRgb(0x46, 0x49, 0x4E));

    /// <summary>Warning orange, also the colour of markers.</summary>
    public static readonly Color OrangeColor = Color.FromRgb(0xFF, 0x9F, 0x0A);
    /// <summary>The volume envelope's colour.</summary>
    public static readonly Color VolumeColor = Color.FromRgb(0xFF, 0xD6, 0x0A);
    /// <summary>The pan envelope's colour.</summary>
    public static readonly Color PanColor = Color.FromRgb(0x64, 0xD2, 0xFF);

    public static readonly IBrush Accent = new ImmutableSolidColorBrush(Palette.Accent);
    /// <summary>Recording and clipping.</summary>
    public static readonly IBrush Red = new ImmutableSolidColorBrush(Color.FromRgb(0xFF, 0x45, 0x3A));
    public static readonly IBrush Orange = new ImmutableSolidColorBrush(OrangeColor);
    /// <summary>Scale labels and disabled marks.</summary>
    public static readonly IBrush Gray = new ImmutableSolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93));
    public static readonly IBrush Line = new ImmutableSolidColorBrush(Palette.Line);
    public static readonly IBrush Panel = new ImmutableSolidColorBrush(Palette.Panel);
    public static readonly IBrush Raised = new ImmutableSolidColorBrush(Palette.Raised);
    public static readonly IBrush Background = new ImmutableSolidColorBrush(Palette.Background);

    /// <summary>Tabular figures for times and levels.</summary>
    public static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Menlo, Courier New");

    /// <summary>White at the given opacity, from 0 to 1.</summary>
    public static IBrush White(double opacity) => Brush(Colors.White, opacity);

    /// <summary>Black at the given opacity, from 0 to 1.</summary>
    public static IBrush Black(double opacity) => Brush(Colors.Black, opacity);

    /// <summary>A colour at the given opacity, from 0 to 1.</summary>
    public static IBrush Brush(Color color, double opacity) => new ImmutableSolidColorBrush(color, opacity);

    /// <summary>The solid brush of a lane or clip colour (see <see cref="Palette.Track"/>).</summary>
    public static IImmutableSolidColorBrush Track(int index) => new ImmutableSolidColorBrush(Palette.Track(index));
}
