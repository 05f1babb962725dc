/*
 * Draws a two-channel level meter. Four scale labels run across the top, followed by a left bar
 * and a right bar. Each bar's filled length comes from TimelineMath.MeterFraction of that
 * channel's level, and the fill turns red once the level reaches 1.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using WaveStudio.App.Theme;
using WaveStudio.App.Timeline;

namespace WaveStudio.App.Controls;

public class MeterView : Control
{
    public static readonly StyledProperty<float> LeftProperty =
        AvaloniaProperty.Register<MeterView, float>(nameof(Left));

    public static readonly StyledProperty<float> RightProperty =
        AvaloniaProperty.Register<MeterView, float>(nameof(Right));

    private static readonly IBrush empty = Paint.White(0.05);
    private static readonly string[] labels = { "−48", "−24", "−6", "0" };

    static MeterView() => AffectsRender<MeterView>(LeftProperty, RightProperty);

    public MeterView() => Height = 26;

    public float Left { get => GetValue(LeftProperty); set => SetValue(LeftProperty, value); }
    public float Right { get => GetValue(RightProperty); set => SetValue(RightProperty, value); }

    public override void Render(DrawingContext context)
    {
        double width = Bounds.Width;

        for (int i = 0; i < labels.Length; i++)
        {
            var label = Text.Format(labels[i], 8, Paint.Secondary);
            // The first label sits at the left edge, the last is right-aligned, and the ones
            // between are spaced evenly. For a width of 300 and a 20-wide label, the second label
            // lands at 280 × 1 / 3 ≈ 93.3.
            double x = i == 0 ? 0 : i == labels.Length - 1 ? width - label.Width : (width - label.Width) * i / (labels.Length - 1);
            context.DrawText(label, new Point(x, 0));
        }

        for (int channel = 0; channel < 2; channel++)
        {
            float level = channel == 0 ? Left : Right;
            // The left bar is at y 12 and the right at y 21. Each is 5 tall, so the right bar ends
            // at 26, the default Height.
            double y = 12 + channel * 9;
            context.DrawRectangle(empty, null, new Rect(0, y, width, 5));
            context.DrawRectangle(
                level >= 1f ? Paint.Red : Paint.Accent,
                null,
                new Rect(0, y, width * TimelineMath.MeterFraction(level), 5));
        }
    }
}
