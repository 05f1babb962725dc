using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace WaveStudio.App.Views.Panels;

/// <summary>The glyphs of the panels and sheets (see <see cref="PanelIcons"/>).</summary>
public enum PanelIcon
{
    Sliders, Wand, Stethoscope, Sparkles, Power, Star, Checkmark, Trash, ChevronUp, ChevronDown,
    Warning, Headphones, WaveMagnifier, Bandage, Eraser, SpeakerWave, Normalize, Reverse, FadeIn, FadeOut,
}

/// <summary>
/// Vector glyphs for the panels, drawn as lines on a 16 by 16 grid in one brush. The line weight
/// is in grid units, so it scales with the glyph.
/// </summary>
public static class PanelIcons
{
    /// <summary>Outline path and, for a few glyphs, a solid part, on the 16-unit grid.</summary>
    private static readonly Dictionary<PanelIcon, (string Stroke, string? Fill)> paths = new()
    {
        [PanelIcon.Sliders] = ("M1.8 3.5H14.2 M1.8 8H14.2 M1.8 12.5H14.2", "M9.4 1.8V5.2H11.8V1.8Z M4.2 6.3V9.7H6.6V6.3Z M7.2 10.8V14.2H9.6V10.8Z"),
        [PanelIcon.Wand] = ("M2.2 13.8L10.4 5.6 M9.2 4.4L11.6 6.8 M12.8 1.4V4.2 M11.4 2.8H14.2 M5.6 1.8V3.4 M4.8 2.6H6.4 M13.4 9V10.6 M12.6 9.8H14.2", null),
        [PanelIcon.Stethoscope] = ("M3.4 1.8H2.6V6A3.4 3.4 0 0 0 9.4 6V1.8H8.6 M6 9.4V10.8A3.2 3.2 0 0 0 12.4 10.8V9.6 M11.2 8.4A1.2 1.2 0 1 0 13.6 8.4A1.2 1.2 0 1 0 11.2 8.4Z", null),
        [PanelIcon.Sparkles] = ("M6.5 2.5L7.8 6.7L12 8L7.8 9.3L6.5 13.5L5.2 9.3L1 8L5.2 6.7Z M12.5 1.2V4.4 M10.9 2.8H14.1 M12.5 11.4V14.2 M11.1 12.8H13.9", null),
        [PanelIcon.Power] = ("M8 1.6V7.6 M4.6 3.6A5.6 5.6 0 1 0 11.4 3.6", null),
        [PanelIcon.Star] = ("M8 1.7L9.9 5.6L14.2 6.2L11.1 9.2L11.8 13.5L8 11.5L4.2 13.5L4.9 9.2L1.8 6.2L6.1 5.6Z", null),
        [PanelIcon.Checkmark] = ("M2.6 8.6L6.1 12L13.4 4.2", null),
        [PanelIcon.Trash] = ("M2.2 3.8H13.8 M6 3.8V2.4A0.7 0.7 0 0 1 6.7 1.7H9.3A0.7 0.7 0 0 1 10 2.4V3.8 M3.6 3.8L4.4 13.6A1 1 0 0 0 5.4 14.5H10.6A1 1 0 0 0 11.6 13.6L12.4 3.8 M6.6 6.4V11.8 M9.4 6.4V11.8", null),
        [PanelIcon.ChevronUp] = ("M3.5 10.2L8 5.7L12.5 10.2", null),
        [PanelIcon.ChevronDown] = ("M3.5 5.8L8 10.3L12.5 5.8", null),
        [PanelIcon.Warning] = ("M8 1.8L14.8 13.8H1.2Z M8 6V9.4 M8 11.6V11.8", null),
        [PanelIcon.Headphones] = ("M2.6 10.5V8.2A5.4 5.4 0 0 1 13.4 8.2V10.5", "M1.6 9.6H4.6V14.2H2.6A1 1 0 0 1 1.6 13.2Z M11.4 9.6H14.4V13.2A1 1 0 0 1 13.4 14.2H11.4Z"),
        [PanelIcon.WaveMagnifier] = ("M1.8 6.7A4.9 4.9 0 1 0 11.6 6.7A4.9 4.9 0 1 0 1.8 6.7Z M10.3 10.3L14.5 14.5 M3.9 6.7H5.1L6 4.6L7.4 8.8L8.3 6.7H9.5", null),
        [PanelIcon.Bandage] = ("M2.9 9.9L9.9 2.9A2.3 2.3 0 0 1 13.1 6.1L6.1 13.1A2.3 2.3 0 0 1 2.9 9.9Z M6.8 8H6.9 M8 6.8H8.1 M8 9.2H8.1 M9.2 8H9.3", null),
        [PanelIcon.Eraser] = ("M9.4 2.4L13.6 6.6L7.2 13H4.2L2.4 11.2A1 1 0 0 1 2.4 9.8Z M5.6 6.2L9.8 10.4 M7.2 13H14", null),
        [PanelIcon.SpeakerWave] = ("M1.8 5.8H4.4L8.4 2.4V13.6L4.4 10.2H1.8V5.8Z M10.7 5.6A3.4 3.4 0 0 1 10.7 10.4 M12.6 3.6A6.2 6.2 0 0 1 12.6 12.4", null),
        [PanelIcon.Normalize] = ("M1.8 2.2H14.2 M1.8 13.8H14.2 M4.4 10.6V5.4 M8 12V4 M11.6 9.8V6.2", null),
        [PanelIcon.Reverse] = ("M13.6 5H2.8 M5.4 2.4L2.8 5L5.4 7.6 M2.4 11H13.2 M10.6 8.4L13.2 11L10.6 13.6", null),
        [PanelIcon.FadeIn] = ("M1.6 13.6C6 13.2 10 8 14.4 2.4 M1.6 13.6H14.4", null),
        [PanelIcon.FadeOut] = ("M1.6 2.4C6 8 10 13.2 14.4 13.6 M1.6 13.6H14.4", null),
    };

    /// <summary>Parsed once per glyph, on first use.</summary>
    private static readonly Dictionary<PanelIcon, (Geometry Stroke, Geometry? Fill)> parsed = [];

    /// <summary>A glyph control of the given size; <paramref name="weight"/> is the line width in grid units.</summary>
    public static Control Make(PanelIcon icon, IBrush brush, double size = 14, double weight = 1.3)
    {
        if (!parsed.TryGetValue(icon, out var geometry))
        {
            var (stroke, fill) = paths[icon];
            parsed[icon] = geometry = (Geometry.Parse(stroke), fill is null ? null : Geometry.Parse(fill));
        }
        return new Glyph(geometry.Stroke, geometry.Fill, weight)
        {
            Brush = brush,
            Width = size,
            Height = size,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
        };
    }

    /// <summary>Gives a glyph made by <see cref="Make"/> another brush; other controls are left alone.</summary>
    public static void Recolor(Control icon, IBrush brush)
    {
        if (icon is Glyph glyph) glyph.Brush = brush;
    }

    private sealed class Glyph(Geometry stroke, Geometry? fill, double weight) : Control
    {
        private IBrush brush = Brushes.White;

        public IBrush Brush
        {
            get => brush;
            set { brush = value; InvalidateVisual(); }
        }

        static Glyph() => IsHitTestVisibleProperty.OverrideDefaultValue<Glyph>(false);

        public override void Render(DrawingContext context)
        {
            var size = Math.Min(Bounds.Width, Bounds.Height);
            if (size <= 0) return;
            var scale = size / 16.0;
            // Scaled first, then centred in pixels on the longer side.
            using (context.PushTransform(Matrix.CreateScale(scale, scale)
                * Matrix.CreateTranslation((Bounds.Width - size) / 2, (Bounds.Height - size) / 2)))
            {
                if (fill is not null) context.DrawGeometry(brush, null, fill);
                context.DrawGeometry(null, new Pen(brush, weight, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), stroke);
            }
        }
    }
}
