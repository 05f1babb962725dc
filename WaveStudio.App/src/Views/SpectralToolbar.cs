using System.Linq;
using Avalonia.Controls;
using WaveStudio.App.Controls;
using WaveStudio.App.Theme;
using WaveStudio.Core;
using WaveStudio.Core.Spectral;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Views;

/// <summary>
/// Toolbar beside the spectrogram. A rectangle, a brush and a free-form lasso select or deselect
/// exactly what the next repair or silence effect may change.
/// </summary>
public sealed class SpectralToolbar : StackPanel
{
    private readonly TextBlock brushText;

    /// <summary>Shows or hides the brush size readout.</summary>
    public bool ShowsBrushSize
    {
        get => brushText.IsVisible;
        set => brushText.IsVisible = value;
    }

    /// <summary>
    /// popupOpen is called with true when the display flyout opens and false when it closes.
    /// </summary>
    public SpectralToolbar(StudioController c, Watch watch, Action<bool> popupOpen)
    {
        Orientation = Avalonia.Layout.Orientation.Horizontal;
        Spacing = 3;
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

        Children.Add(UI.ToolDivider());
        foreach (SpectralTool tool in SpectralScaleInfo.Tools)
        {
            // Any tool not named here, the rectangle included, gets the dashed-rectangle icon.
            string icon = tool switch
            {
                SpectralTool.Brush => "paintbrush.pointed",
                SpectralTool.Lasso => "lasso",
                _ => "rectangle.dashed"
            };
            string tip = tool switch
            {
                SpectralTool.Rectangle => Loc.L("Прямоугольник: время по горизонтали, частоты по вертикали"),
                SpectralTool.Brush => Loc.L("Кисть: закрасьте область спектра; Alt — стереть из маски"),
                _ => Loc.L("Лассо: обведите область произвольной формы; Alt — вычесть из маски")
            };
            var button = UI.Tool(icon, tip, () => c.SpectralTool = tool, Paint.Accent);
            // Each tool button lights only while it is the current tool. It is updated whenever
            // c.SpectralTool changes, whichever view changed it.
            watch.On(() => button.IsActive = c.SpectralTool == tool, nameof(c.SpectralTool));
            Children.Add(button);
        }

        // The brush size belongs only to the brush, so it appears with it rather than
        // cluttering the toolbar while the rectangle or lasso is in use.
        var brush = UI.Tip(new MiniSlider
        {
            Minimum = 4, Maximum = 80, Step = 1, Width = 80, ThumbSize = 12, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        }, Loc.L("Размер кисти, пикселей"));
        brushText = UI.Label("", 10, Paint.Secondary, true);
        brushText.Width = 38;
        // The readout follows every value change. The controller gets the value only while the
        // thumb is dragged, so a value set from code is not written back.
        brush.PropertyChanged += (_, e) =>
        {
            if (e.Property != MiniSlider.ValueProperty) return;
            // The cast truncates, so a value of 12.7 reads as "12 px".
            brushText.Text = $"{(int)brush.Value} px";
            if (brush.IsDragging) c.SpectralBrushSize = brush.Value;
        };
        // Committed hands over the final size once the drag ends.
        brush.Committed += value => c.SpectralBrushSize = value;
        watch.On(() => brush.Show(c.SpectralBrushSize), nameof(c.SpectralBrushSize));
        var brushRow = UI.Row(3, brush, brushText);
        watch.On(() => brushRow.IsVisible = c.SpectralTool == SpectralTool.Brush, nameof(c.SpectralTool));
        Children.Add(brushRow);

        // ── Display: presentation only, never the audio ──
        // Scale and dynamic range live behind one disclosure because they are presentation, not work:
        // choosing them cannot change the audio or the repair mask, so they must not compete for the
        // tools that can.
        var display = UI.Tool("slider.vertical.3", Loc.L("Отображение спектра: шкала и динамический диапазон"),
            () => { }, Paint.Accent);
        var (settings, refresh) = DisplaySettings(c);
        var flyout = new Avalonia.Controls.Flyout { Placement = Avalonia.Controls.PlacementMode.Bottom, Content = settings };
        // Lit while open.
        flyout.Opened += (_, _) => { refresh(); display.IsActive = true; popupOpen(true); };
        flyout.Closed += (_, _) => { display.IsActive = false; popupOpen(false); };
        display.Flyout = flyout;
        Children.Add(display);
    }

    /// <summary>
    /// Scale and dynamic range, in popup form. The returned action brings both controls in line
    /// with the current display settings.
    /// </summary>
    private static (Avalonia.Controls.Control, Action) DisplaySettings(StudioController c)
    {
        var scale = new SegmentedControl { Items = [.. SpectralScaleInfo.All.Select(SpectralScaleInfo.Title)], IsSmall = true };
        // Index 0 means logarithmic and anything else means 1. Picked indexes
        // SpectralScaleInfo.All, so the two agree only while Logarithmic is its first entry.
        scale.SelectedIndex = c.SpectralDisplay.Scale == SpectralScale.Log ? 0 : 1;
        scale.Picked += index =>
        {
            // The display is read, changed and assigned back whole, so the controller sees a new
            // setting.
            c.SpectralDisplay = c.SpectralDisplay with { Scale = SpectralScaleInfo.All[index] };
        };
        // scale now refers to the wrapped control. The refresh action below captures this variable
        // and uses that control.
        scale = UI.Tip(scale, Loc.L("Логарифмическая шкала растягивает низкие частоты, линейная — высокие"));

        var rangeText = UI.Label("", 11, Paint.Secondary);
        var range = UI.Tip(new MiniSlider { Minimum = SpectralDisplay.MinRange, Maximum = SpectralDisplay.MaxRange, Step = 2, ThumbSize = 12, Value = c.SpectralDisplay.DynamicRange },
            Loc.L("Меньший диапазон скрывает тихие составляющие, больший показывает шум и хвосты"));
        // Unlike the brush, the range reaches the controller only on Committed. A drag updates
        // just the label.
        range.PropertyChanged += (_, e) => { if (e.Property == MiniSlider.ValueProperty) rangeText.Text = Loc.L("{0} дБ", (int)range.Value); };
        rangeText.Text = Loc.L("{0} дБ", (int)range.Value);
        range.Committed += value => { c.SpectralDisplay = c.SpectralDisplay with { DynamicRange = value }; };

        var rangeHeader = new DockPanel();
        rangeHeader.Children.Add(UI.Dock(rangeText, Avalonia.Controls.Dock.Right));
        rangeHeader.Children.Add(UI.Label(Loc.L("Динамический диапазон")));
        var reset = UI.Button(Loc.L("По умолчанию"), () =>
        {
            // The controls are set by hand because nothing here watches the controller. Replacing
            // the display would not reach them until the next open.
            range.Value = 66;
            scale.SelectedIndex = 0;
            c.SpectralDisplay = new SpectralDisplay();
        }, size: 11);
        reset.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;

        var panel = UI.Column(12,
            UI.Label(Loc.L("ОТОБРАЖЕНИЕ СПЕКТРА"), 10, Paint.Secondary, weight: Avalonia.Media.FontWeight.SemiBold),
            scale,
            UI.Column(6, rangeHeader, range),
            reset);
        panel.Width = 222;
        return (panel, () =>
        {
            scale.SelectedIndex = c.SpectralDisplay.Scale == SpectralScale.Log ? 0 : 1;
            range.Value = c.SpectralDisplay.DynamicRange;
        });
    }
}
