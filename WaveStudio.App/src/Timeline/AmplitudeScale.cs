using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using WaveStudio.App.Controls;
using WaveStudio.App.Theme;
using WaveStudio.Core.Navigation;

namespace WaveStudio.App.Timeline;

/// <summary>The vertical amplitude axis of a track row (Studio One shows it to the left of the row's waveforms): the L channel in the upper
/// part, the R channel in the lower, each with dB marks mirrored above and below its centre line and spaced by the display zoom.</summary>
public sealed class AmplitudeScale : Control
{
    /// <summary>Display zoom of the waveforms in the row.</summary>
    public static readonly StyledProperty<double> ZoomProperty = AvaloniaProperty.Register<AmplitudeScale, double>(nameof(Zoom), 1d);
    /// <summary>Height of the track row.</summary>
    public static readonly StyledProperty<double> RowHeightProperty = AvaloniaProperty.Register<AmplitudeScale, double>(nameof(RowHeight), 150d);

    private static readonly IBrush back = Paint.Brush(Palette.Background, 0.78);
    private static readonly IPen tickPen = new Pen(Paint.White(0.35), 1);
    private static readonly IPen edgePen = new Pen(Paint.Line, 1);

    static AmplitudeScale()
    {
        AffectsRender<AmplitudeScale>(ZoomProperty, RowHeightProperty);
    }

    public AmplitudeScale()
    {
        Width = 34;
        // The scale draws over the row and must not catch pointer input meant for the waveforms.
        IsHitTestVisible = false;
    }

    /// <summary>Display zoom of the waveforms in the row.</summary>
    public double Zoom { get => GetValue(ZoomProperty); set => SetValue(ZoomProperty, value); }
    /// <summary>Height of the track row.</summary>
    public double RowHeight { get => GetValue(RowHeightProperty); set => SetValue(RowHeightProperty, value); }

    public override void Render(DrawingContext context)
    {
        var w = Bounds.Width;
        var rowHeight = RowHeight;
        context.FillRectangle(back, new Rect(0, 0, w, rowHeight));
        // Height of a full amplitude on each side of a channel's centre line; L above, R below.
        var half = rowHeight * 0.2;
        for (var channel = 0; channel < 2; channel++)
        {
            // Centres sit at 28% and 76% of the row, 42 px and 114 px for 150 px, so each
            // channel's ±20% band, 12–72 and 84–144, stays inside the row.
            var center = rowHeight * (channel == 0 ? 0.28d : 0.76d);
            var label = Text.Format(channel == 0 ? "L" : "R", 10, Paint.Gray, false, FontWeight.SemiBold);
            // The channel letter sits 10 px above the top of its channel's full-scale band.
            context.DrawText(label, new Point(4, center - half - 10 - label.Height / 2));
            // Rounding and adding half a pixel puts a 1 px line on a single pixel row instead of
            // blurring it across two.
            var centerLine = Math.Round(center) + 0.5;
            context.DrawLine(tickPen, new Point(w - 6, centerLine), new Point(w, centerLine));
            // Marks come from the zoom and the half height, passed with 13, so their spacing
            // follows the waveform zoom.
            foreach (var (db, fraction) in NavigationMath.AmplitudeMarks(Zoom, half, 13))
            {
                // Marks below 0 dB are written with a true minus sign; db is taken as not
                // positive.
                var mark = Text.Format(db == 0 ? "0" : $"−{-db}", 8, Paint.Gray, true, FontWeight.Normal);
                // Each mark is drawn at the same distance above and below the centre line,
                // mirroring the waveform.
                foreach (var sign in new[] { -1, 1 })
                {
                    var y = center + sign * fraction * half;
                    var tickY = Math.Round(y) + 0.5;
                    context.DrawLine(tickPen, new Point(w - 5, tickY), new Point(w, tickY));
                    context.DrawText(mark, new Point(w - 7 - mark.Width, y - mark.Height / 2));
                }
            }
        }
        // The edge sits half a pixel inside the right bound so the whole 1 px line falls within
        // the control.
        context.DrawLine(edgePen, new Point(w - 0.5, 0), new Point(w - 0.5, rowHeight));
    }
}
