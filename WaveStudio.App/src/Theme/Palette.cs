using Avalonia.Media;

namespace WaveStudio.App.Theme;

/// <summary>
/// The studio's colours. <see cref="Paint"/> and <c>PanelBrushes</c> make brushes from them, and
/// App.axaml's dark palette uses the same background, region and accent.
/// </summary>
public static class Palette
{
    /// <summary>Window background, the darkest surface (#131417).</summary>
    public static readonly Color Background = Color.FromRgb(0x13, 0x14, 0x17);
    /// <summary>Panel surface (#1D1F21).</summary>
    public static readonly Color Panel = Color.FromRgb(0x1D, 0x1F, 0x21);
    /// <summary>Raised control surface, such as a selected row (#2A2C30).</summary>
    public static readonly Color Raised = Color.FromRgb(0x2A, 0x2C, 0x30);
    /// <summary>Borders and dividers (#2E3034).</summary>
    public static readonly Color Line = Color.FromRgb(0x2E, 0x30, 0x34);
    /// <summary>Accent green (#66DB9E).</summary>
    public static readonly Color Accent = Color.FromRgb(0x66, 0xDB, 0x9E);

    /// <summary>
    /// The eight lane colours, in the order Lane.Color counts them and StudioController.LaneColorNames
    /// names them; the first is the accent.
    /// </summary>
    private static readonly Color[] tracks =
    [
        Accent,
        Color.FromRgb(0x0A, 0x84, 0xFF),
        Color.FromRgb(0xFF, 0x9F, 0x0A),
        Color.FromRgb(0xFF, 0x37, 0x5F),
        Color.FromRgb(0xBF, 0x5A, 0xF2),
        Color.FromRgb(0xFF, 0xD6, 0x0A),
        Color.FromRgb(0x64, 0xD2, 0xFF),
        Color.FromRgb(0x5E, 0x5C, 0xE6),
    ];

    /// <summary>
    /// The colour of a lane or clip. Indexes wrap around the eight colours, negative ones too, so
    /// 9 gives the same colour as 1 and -1 the same as 7.
    /// </summary>
    public static Color Track(int index) => tracks[(index % tracks.Length + tracks.Length) % tracks.Length];
}
