/*
 * Builds the mixer channel strip for one lane: a title button, mute and solo toggles, a pan
 * slider, a gain fader and an effects button. A strip is built once around a controller, and
 * `Update` later binds it to a `Lane` and refreshes every control from that lane's state. Each
 * control callback reads the lane stored by the last `Update` and forwards its `Id` to the
 * controller, so controls do nothing before the first `Update`. Pan and gain call `c.Stop` when a
 * drag starts and report the value again when it is committed. `MixerFader` pairs a vertical dB
 * slider with a scale, a value readout and a reset button.
 */
namespace WaveStudio.App.Views;

using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using WaveStudio.App.Controls;
using WaveStudio.App.Theme;
using WaveStudio.Core;
using WaveStudio.Core.Model;
using WaveStudio.Core.Studio;

public sealed class MixerStrip : Border
{
    private readonly StudioController c;

    private readonly TextBlock name = UI.Label("", 11, weight: FontWeight.SemiBold);

    private readonly ToolButton mute;

    private readonly ToolButton solo;

    private readonly TextBlock panText = UI.Label("", 10, Paint.Secondary, center: true);

    private readonly MiniSlider pan = new() { Minimum = -1, Maximum = 1, ThumbSize = 12 };

    private readonly MixerFader fader;

    private readonly Button fx;

    private readonly TextBlock fxText = UI.Label("", 11);

    private readonly Border stripe = new() { Height = 3, VerticalAlignment = VerticalAlignment.Top };

    /// <summary>
    /// Stays null until `Update` runs; every handler below checks it before calling the controller.
    /// </summary>
    private Lane? lane;

    public MixerStrip(StudioController c)
    {
        this.c = c;

        Width = 135;

        // This button only selects the lane when its title is clicked.
        Button titleButton = UI.Flat(
        name,
        () =>
            {
                if (lane is not null)
                {
                    c.SelectLane(lane.Id);
                }
            });
        name.TextWrapping = TextWrapping.Wrap;
        name.MaxLines = 2;
        name.TextAlignment = TextAlignment.Center;
        name.HorizontalAlignment = HorizontalAlignment.Center;
        titleButton.Height = 28;
        titleButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        titleButton.HorizontalContentAlignment = HorizontalAlignment.Center;

        mute = UI.Tool(
            "speaker.slash.fill",
        Loc.L("Выключить дорожку"),
        () =>
            {
                if (lane is not null)
                {
                    c.ToggleLaneMute(lane.Id);
                }
            },
        Paint.Orange);

        solo = UI.Tool(
            "headphones",
        Loc.L("Соло"),
        () =>
            {
                if (lane is not null)
                {
                    c.ToggleLaneSolo(lane.Id);
                }
            },
        Paint.Accent);
        StackPanel flags = UI.Row(8, mute, solo);
        flags.HorizontalAlignment = HorizontalAlignment.Center;
        panText.HorizontalAlignment = HorizontalAlignment.Center;

        // The controller's `Stop` runs at the start of a pan drag, before any value reaches it
        // through `Committed`.
        pan.DragStarted += c.Stop;
        pan.Committed += value =>
        {
            if (lane is not null)
            {
                c.SetLanePan(lane.Id, value);
            }
        };
        // The label follows every change of `ValueProperty`, including changes mid-drag, while the
        // controller only hears about committed values.
        pan.PropertyChanged += (_, e) =>
        {
            if (ReferenceEquals(e.Property, MiniSlider.ValueProperty))
            {
                panText.Text = StudioController.PanText(pan.Value);
            }
        };

        // The accent brush is only the starting fill; `Update` swaps it for the lane colour
        // through `Tint`.
        fader = new(Paint.Accent, c.Stop, value =>
        {
            if (lane is not null)
            {
                c.SetLaneGain(lane.Id, value);
            }
        });

        fx = UI.Button(
            "",
        () =>
            {
                if (lane is not null)
                {
                    c.ShowLaneEffects(lane.Id);
                }
            },
            "slider.horizontal.3",
            false,
            11);
        // The content built by `UI.Button` is replaced with an icon-and-text row, so `fxText` can
        // be rewritten on its own as the clip count changes.
        fx.Content = UI.Row(
            6,
            new IconView
            {
                Icon = "slider.horizontal.3",
                Width = 12,
                Height = 12,
                Foreground = Paint.Primary
            },
            fxText);
        fx.HorizontalAlignment = HorizontalAlignment.Center;
        ToolTip.SetTip(fx, Loc.L("Эффекты применяются к клипам: откроет цепочку эффектов первого клипа дорожки"));

        TextBlock info = UI.Label("48 kHz / Stereo", 9, Paint.Tertiary, center: true);
        info.HorizontalAlignment = HorizontalAlignment.Center;

        StackPanel content = UI.Column(
            14,
            titleButton,
            flags,
            panText,
            pan,
            fader,
            fx,
            info);
        content.Margin = new(13);
        Panel body = new();
        body.Children.Add(content);
        // The stripe is added after the content, so it draws over it as a 3-pixel lane-coloured
        // band along the top edge.
        body.Children.Add(stripe);
        Child = body;
    }

    public void Update(Lane value, int clipCount, bool selected, bool enabled)
    {
        lane = value;
        IImmutableSolidColorBrush tint = Paint.Track(value.Color);
        name.Text = value.Name;
        // The title and the top stripe share one brush derived from the lane colour.
        name.Foreground = stripe.Background = tint;
        mute.IsActive = value.Muted;
        solo.IsActive = value.Solo;
        pan.Show(value.Pan);
        // The label is derived from `pan.Value` after `Show`, not from `value.Pan`, so it matches
        // what the slider actually holds.
        panText.Text = StudioController.PanText(pan.Value);
        fader.Tint = tint;
        fader.Show(value.GainDB);
        // `Loc.LP` picks one of the three pipe-separated forms according to `clipCount`.
        fxText.Text = "FX · " + Loc.LP(clipCount, "{0} клип|{0} клипа|{0} клипов");
        // With zero clips the button is disabled, since the action it offers works on the lane's
        // clips.
        fx.IsEnabled = clipCount > 0;
        // Only the selected strip gets a `Palette.Raised` brush; all others stay transparent.
        Background = selected ? Paint.Brush(Palette.Raised, 0.5) : Brushes.Transparent;
        IsEnabled = enabled;
    }
}

/// <summary>
/// A vertical gain fader whose slider spans -60 to +12 dB. The label under it shows the current
/// level, and a button resets the level to 0 dB.
/// </summary>
public sealed class MixerFader : StackPanel
{
    private readonly MiniSlider slider = new() { Minimum = -60, Maximum = 12, IsVertical = true, ThumbSize = 18, Width = 32, Height = 180 };

    private readonly TextBlock value = UI.Label("", 13, center: true, weight: FontWeight.Medium);

    public MixerFader(IBrush tint, Action begin, Action<double> commit)
    {
        Spacing = 8;
        HorizontalAlignment = HorizontalAlignment.Center;
        slider.Fill = tint;
        slider.DragStarted += begin;
        slider.Committed += commit;
        slider.PropertyChanged += (_, e) =>
        {
            if (ReferenceEquals(e.Property, MiniSlider.ValueProperty))
            {
                value.Text = StudioController.Decibels(slider.Value);
            }
        };
        AutomationProperties.SetName(slider, Loc.L("Фейдер громкости"));

        // Seven equal rows hold the seven marks, 12 dB apart, beside a 180-pixel slider, so each
        // row is about 25.7 pixels tall.
        Grid scale = new()
        {
            Width = 24,
            Height = 180,
            RowDefinitions = new("*,*,*,*,*,*,*")
        };
        int line = 0;
        foreach (int mark in new[] { 12, 0, -12, -24, -36, -48, -60 })
        {
            // Formatting with the invariant culture keeps the scale numbers the same in every UI
            // locale.
            TextBlock text = UI.Label(mark.ToString(System.Globalization.CultureInfo.InvariantCulture), 9, Paint.Secondary, center: true);
            text.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetRow(text, line++);
            scale.Children.Add(text);
        }

        StackPanel row = UI.Row(8, scale, slider);
        row.HorizontalAlignment = HorizontalAlignment.Center;
        value.HorizontalAlignment = HorizontalAlignment.Center;
        // Reset sets the slider and calls `commit(0)` itself, so the controller receives 0 without
        // a drag; `begin` is not invoked on this path.
        Button zero = UI.Flat(UI.Label("0 dB", 10, Paint.Secondary), () =>
        {
            slider.Value = 0;
            commit(0);
        });
        zero.HorizontalAlignment = HorizontalAlignment.Center;
        Children.Add(row);
        Children.Add(value);
        Children.Add(zero);
        // Sets the readout before any `Show` call, so a new fader shows the 0 dB text.
        this.value.Text = StudioController.Decibels(0);
    }

    public IBrush Tint { set=> slider.Fill = value; }

    public void Show(double db)
    {
        slider.Show(db);
        // The readout uses the slider's value after `Show` rather than `db`.
        value.Text = StudioController.Decibels(slider.Value);
    }
}
