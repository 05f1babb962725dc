using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace WaveStudio.App.Views.Panels;

/// <summary>
/// A titled <see cref="CommitSlider"/> with its value read out: the title and reading on a line
/// above the slider, or — compact — the slider with the reading beside it and the title only as
/// the accessible name. The reading follows a drag; the value is reported once, on commit.
/// </summary>
public sealed class ValueSlider : UserControl
{
    private readonly CommitSlider slider;
    private readonly TextBlock reading;
    private readonly Func<double, string> display;

    public ValueSlider(string title, double minimum, double maximum, Func<double, string> display,
        bool compact, double step = 0)
    {
        this.display = display;
        slider = new CommitSlider(minimum, maximum, step);
        Ui.AutomationHelp(slider, title);
        reading = Ui.Text("", 11, PanelBrushes.Secondary, FontWeight.Normal, true);
        reading.TextAlignment = TextAlignment.Right;
        slider.Began += () => Began?.Invoke();
        slider.Dragged += v => reading.Text = display(v);
        slider.Committed += v =>
        {
            reading.Text = display(v);
            Committed?.Invoke(v);
        };
        if (compact)
        {
            reading.MinWidth = 40;
            Content = Ui.Row(slider, reading);
        }
        else
        {
            Content = Ui.VStack(2, Ui.Row(Ui.Text(title, 11, null, FontWeight.Normal, false, false, true), reading), slider);
        }
    }

    /// <summary>A drag begins.</summary>
    public event Action? Began;

    /// <summary>A new value from a drag's end, a click on the track or a key.</summary>
    public event Action<double>? Committed;

    /// <summary>The value shown. Setting it reports nothing, and is ignored while a drag holds the thumb.</summary>
    public double Value
    {
        get => slider.Value;
        set
        {
            if (slider.Dragging) return;
            slider.Show(value);
            reading.Text = display(slider.Value);
        }
    }
}
