/*
 * Draws a phase-correlation gauge with three labels along the top and a 5-pixel track below them
 * that has a centre tick. When a value is set, a bar grows from the centre toward that value and
 * turns red when the value is negative.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace WaveStudio.App.Controls;

/// <summary>Phase-correlation gauge from −1 to +1.</summary>
public class CorrelationMeter : Control
{
    public static readonly StyledProperty<double?> ValueProperty =
        AvaloniaProperty.Register<CorrelationMeter, double?>(nameof(Value));

    private static readonly IBrush empty = WaveStudio.App.Theme.Paint.White(0.05);
    private static readonly IBrush center = WaveStudio.App.Theme.Paint.White(0.25);

    /// <summary>
    /// Any change to Value triggers a redraw.
    /// </summary>
    static CorrelationMeter() => AffectsRender<CorrelationMeter>(ValueProperty);
    public CorrelationMeter()
    {
        // 17 pixels holds the 12-pixel label row plus the 5-pixel track.
        Height = 17;
        ToolTip.SetTip(this, Core.Loc.L("Фазовая корреляция: +1 — моно-совместимо, 0 — широкое стерео, ниже 0 — проблемы с фазой"));
    }

    public double? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        var w = Bounds.Width;
        // A transparent fill makes the whole area respond to the pointer, so the tooltip appears
        // anywhere over it.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        string[] labels = ["−1", "0", "+1"];
        for (var i = 0; i < 3; i++)
        {
            var t = Text.Format(labels[i], 8, WaveStudio.App.Theme.Paint.Secondary);
            // The first label sits flush left, the last flush right and the middle one is centred.
            var x = i switch { 0 => 0, 2 => w - t.Width, _ => (w - t.Width) / 2 };
            context.DrawText(t, new Point(x, 0));
        }
        context.DrawRectangle(empty, null, new Rect(0, 12, w, 5));
        context.DrawRectangle(center, null, new Rect(w / 2, 12, 1, 5));
        if (Value is { } correlation)
        {
            // Maps −1..+1 onto 0..w; for example, w=200 with correlation 0.5 gives mark=150.
            var mark = w * (correlation + 1) / 2;
            // The bar starts at whichever of mark and centre is smaller and is |mark−centre| wide,
            // so 0.5 fills 100..150 and −0.5 fills 50..100.
            context.DrawRectangle(
                correlation < 0 ? WaveStudio.App.Theme.Paint.Red : WaveStudio.App.Theme.Paint.Accent,
                null, new Rect(System.Math.Min(mark, w / 2), 12, System.Math.Abs(mark - w / 2), 5));
        }
    }
}
